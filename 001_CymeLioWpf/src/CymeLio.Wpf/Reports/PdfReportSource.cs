/*
 * Opens a PDF with the Windows PDF API and exposes its pages as a WPF document paginator for
 * printing. OpenAsync loads the file and rejects documents with no pages. Each page request
 * renders that page to a bitmap at the given dpi and draws it scaled onto an A5 page. The instance
 * owns the stream, so it must stay undisposed while the paginator is in use.
 */
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Data.Pdf;
using Windows.Storage.Streams;

namespace CymeLio.Wpf.Reports;

public sealed class PdfReportSource : IDisposable
{
    readonly IRandomAccessStream _stream;
    readonly PdfDocument _pdf;

    PdfReportSource(IRandomAccessStream stream, PdfDocument pdf)
    {
        _stream = stream;
        _pdf = pdf;
    }

    public static Task<PdfReportSource> OpenAsync(string path) =>
        Task.Run(async () =>
        {
            // On success the file and stream stay open for the instance; on any failure both are
            // disposed before rethrowing.
            var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            IRandomAccessStream? stream = null;
            try
            {
                stream = file.AsRandomAccessStream();
                var document = await PdfDocument.LoadFromStreamAsync(stream);
                if (document.PageCount == 0)
                    throw new InvalidDataException("PDF không có trang để in.");
                return new PdfReportSource(stream, document);
            }
            catch
            {
                stream?.Dispose();
                file.Dispose();
                throw;
            }
        });

    /// <summary>
    /// The checked conversion throws OverflowException instead of wrapping if the uint count
    /// exceeds int.MaxValue.
    /// </summary>
    public int PageCount => checked((int)_pdf.PageCount);

    public IDocumentPaginatorSource Pages(int dpi, Action? checkAccess = null) =>
        new Paginator(this, dpi, checkAccess);

    /// <summary>
    /// A5 is 148 x 210 mm; at 96 units per inch that is about 559.37 x 793.70.
    /// </summary>
    internal static Size A5Size { get; } = new(148d * 96 / 25.4, 210d * 96 / 25.4);

    internal Task<BitmapSource> RenderPageAsync(int pageNumber, int dpi, CancellationToken ct = default) =>
        Task.Run(async () =>
        {
            ct.ThrowIfCancellationRequested();
            using var page = _pdf.GetPage((uint)pageNumber);
            using var output = new InMemoryRandomAccessStream();
            // Pixel size is the page size scaled by dpi/96, e.g. a 560-unit-wide page at 192 dpi
            // renders 1120 pixels wide; the opaque white background fills transparent areas.
            var options = new PdfPageRenderOptions
            {
                DestinationWidth = checked((uint)Math.Round(page.Size.Width * dpi / 96d)),
                DestinationHeight = checked((uint)Math.Round(page.Size.Height * dpi / 96d)),
                BackgroundColor = new Windows.UI.Color { A = 0xFF, R = 0xFF, G = 0xFF, B = 0xFF },
            };
            await page.RenderToStreamAsync(output, options).AsTask(ct);
            ct.ThrowIfCancellationRequested();

            using var managed = output.AsStreamForRead();
            managed.Position = 0;
            // Decodes the image fully at load and converts it to Bgra32, so each pixel takes four
            // bytes, e.g. 1120 pixels give a 4480-byte row.
            var frame = new FormatConvertedBitmap(
                BitmapFrame.Create(managed, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad),
                PixelFormats.Bgra32,
                null,
                0);
            int stride = checked(frame.PixelWidth * 4);
            var pixels = new byte[checked(stride * frame.PixelHeight)];
            frame.CopyPixels(pixels, stride, 0);
            var image = BitmapSource.Create(
                frame.PixelWidth,
                frame.PixelHeight,
                dpi,
                dpi,
                PixelFormats.Bgra32,
                null,
                pixels,
                stride);
            // Freezing lets the bitmap be used from the WPF thread even though it was created on a
            // pool thread.
            image.Freeze();
            return image;
        }, ct);

    public void Dispose() => _stream.Dispose();

    sealed class Paginator(PdfReportSource document, int dpi, Action? checkAccess) : DocumentPaginator, IDocumentPaginatorSource
    {
        public DocumentPaginator DocumentPaginator => this;

        public override bool IsPageCountValid => true;

        public override int PageCount => document.PageCount;

        public override Size PageSize { get; set; } = A5Size;

        public override IDocumentPaginatorSource Source => this;

        public override DocumentPage GetPage(int pageNumber)
        {
            // Page numbers out of range yield DocumentPage.Missing instead of throwing.
            if (pageNumber < 0 || pageNumber >= PageCount)
                return DocumentPage.Missing;

            // Access is checked before and after rendering, so a change during the render still
            // aborts the page; the render blocks the calling thread until done.
            checkAccess?.Invoke();
            var image = document.RenderPageAsync(
                    pageNumber,
                    dpi,
                    CancellationToken.None)
                .GetAwaiter()
                .GetResult();
            checkAccess?.Invoke();
            // The bitmap is stretched over the whole page size, which serves as page, bleed and
            // content box.
            var bounds = new Rect(PageSize);
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
                context.DrawImage(image, bounds);
            return new DocumentPage(visual, PageSize, bounds, bounds);
        }
    }
}
