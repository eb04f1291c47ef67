/*
 * Holds report content as per-page lists of positioned text runs, horizontal rules and filled
 * rectangles, then turns it into a PDF with PdfSharp. Callers add ReportPage objects to Pages in
 * order and call Save; each page becomes one A5 PDF page, drawn fills first, then rules, then
 * text, so text stays on top of shaded areas.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace CymeLio.Wpf.Reports;

/// <summary>
/// Device-independent A5 report model, rendered to PDF through PdfSharp.
/// </summary>
public sealed record ReportTextRun(string Text, double X, double Y, double Size, bool Bold = false, string? Color = null);
public sealed record ReportRule(double X, double Y, double Width);
public sealed record ReportFill(double X, double Y, double Width, double Height, string Color);

public sealed class ReportPage
{
    public List<ReportTextRun> Text { get; } = [];
    public List<ReportRule> Rules { get; } = [];
    public List<ReportFill> Fills { get; } = [];
}

public sealed class A5ReportDocument(string title)
{
    /// <summary>
    /// These are A5 sizes in points at 72 per inch: 148 mm / 25.4 × 72 ≈ 419.53 wide, and 210 mm
    /// gives ≈ 595.28 high. Record coordinates use the same units, measured from the top-left
    /// corner.
    /// </summary>
    public const double Width = 419.52755905511816;
    public const double Height = 595.2755905511812;
    internal const string HeadingInk = "#243C58";
    internal const string HeaderFill = "#EDF2F7";
    public string Title { get; } = title;
    public List<ReportPage> Pages { get; } = [];

    public void Save(string path)
    {
        using var document = new PdfDocument();
        document.Info.Title = Title;
        document.Info.Creator = "Tân Nhiên · WPF";
        foreach (var source in Pages)
        {
            var page = document.AddPage();
            page.Width = XUnit.FromPoint(Width);
            page.Height = XUnit.FromPoint(Height);
            using var graphics = XGraphics.FromPdfPage(page);
            foreach (var fill in source.Fills)
            {
                // Colours are HTML hex strings parsed through ColorTranslator, which is how a
                // value like HeaderFill can be used as a fill colour.
                graphics.DrawRectangle(new XSolidBrush(XColor.FromArgb(
                    System.Drawing.ColorTranslator.FromHtml(fill.Color).ToArgb())),
                    fill.X, fill.Y, fill.Width, fill.Height);
            }
            foreach (var rule in source.Rules)
            {
                graphics.DrawLine(new XPen(XColors.LightGray, .4), rule.X, rule.Y, rule.X + rule.Width, rule.Y);
            }
            foreach (var run in source.Text)
            {
                // TopLeft makes Y the top of the text box rather than its baseline. A null Color
                // draws black.
                graphics.DrawString(run.Text, Font(run.Size, run.Bold), run.Color == null
                        ? XBrushes.Black
                        : new XSolidBrush(XColor.FromArgb(
                            System.Drawing.ColorTranslator.FromHtml(run.Color).ToArgb())),
                    new XPoint(run.X, run.Y), XStringFormats.TopLeft);
            }
        }
        document.Save(path);
    }

    /// <summary>
    /// Unicode encoding lets characters outside the single-byte PDF encodings render, such as
    /// Vietnamese diacritics. A new font is created for every run.
    /// </summary>
    internal static XFont Font(double size, bool bold = false) =>
        new(
            "Segoe UI", size,
            bold ? XFontStyleEx.Bold : XFontStyleEx.Regular,
            new XPdfFontOptions(PdfFontEncoding.Unicode, PdfFontEmbedding.Default));
}
