/*
 * Builds a paged A5 report by placing text runs, horizontal rules and header fills into an
 * A5ReportDocument while a single vertical cursor moves down each page. Begin must come first,
 * because it creates the first page. The output calls (paragraphs, sections, columns, totals and
 * signatures) measure their text, check the remaining space and start a new page when it runs out.
 * Table, Row and EndTable share column state, so a page break during an open table repeats the
 * heading, the metadata, any continuation text and the table header. Finish numbers the pages once
 * all content is placed, and Dispose releases the measuring context.
 */
namespace CymeLio.Wpf.Reports;

using System.IO;
using PdfSharp.Drawing;
using CymeLio.Presentation;

public static partial class A5Reports
{
    private sealed class Layout : IDisposable
    {
        /// <summary>
        /// Margin is both the left x position and the starting y position of every page; Inner is
        /// the page width less two margins.
        /// </summary>
        private const double Margin = 25;
        /// <summary>
        /// No content block may extend below this y position; Ensure and DrawRow start a new page
        /// to keep to it.
        /// </summary>
        private const double Bottom = 563.2755905511812;
        private const double LineHeight = 12;
        public const double TableEndSpacing = 5;
        public const double SingleLineTotalHeight = 27;
        public const double SignatureBlockHeight = 64;
        /// <summary>
        /// Used only for width measurement in Measure, and released by Dispose.
        /// </summary>
        private readonly XGraphics _measure;
        /// <summary>
        /// Stays null until Begin calls NewPage, so any drawing call made before Begin would fail.
        /// </summary>
        private ReportPage _page = null!;
        private double _y;
        private string _heading = "";
        private string[] _metadata = [];
        private string _continuation = "";
        public A5ReportDocument Document { get; }

        public Layout(string title)
        {
            _measure = XGraphics.CreateMeasureContext(new XSize(1000, 1000), XGraphicsUnit.Point, XPageDirection.Downwards);
            Document = new A5ReportDocument(title);
        }

        private double Inner => A5ReportDocument.Width - 2 * Margin;

        /// <summary>
        /// Clears the table header and continuation text so that a new section does not repeat the
        /// previous section's table on its page breaks.
        /// </summary>
        public void Begin(string heading, string[] metadata)
        {
            _heading = heading;
            _metadata = metadata;
            _headers = null;
            _continuation = "";
            NewPage();
        }

        /// <summary>
        /// Draws the heading at 14 pt and each wrapped metadata line at 9 pt, then a rule 3 points
        /// below. The header throws if it runs past a fixed limit, so the page keeps room for
        /// content.
        /// </summary>
        private void NewPage()
        {
            _page = new ReportPage();
            Document.Pages.Add(_page);
            _y = Margin;
            Text(_heading, Margin, _y, 14, true, A5ReportDocument.HeadingInk);
            _y += 23;
            foreach (var original in _metadata)
            {
                foreach (var row in Wrap(original, Inner, 9, false))
                {
                    Text(row, Margin, _y, 9);
                    _y += 13;
                }
            }
            _page.Rules.Add(new ReportRule(Margin, _y + 3, Inner));
            _y += 13;
            if (_y > 483.27559055118115) throw new InvalidDataException("Thông tin đầu phiếu quá dài cho khổ A5.");
            // like the standard header the repeated context goes underneath it, never over the rule
            if (_headers is not null)
            {
                // Continuation text is drawn above the repeated table header only while a table is
                // open.
                if (_continuation.Length > 0)
                    foreach (var row in Wrap(_continuation, Inner, 8, false))
                    {
                        Text(row, Margin, _y, 8);
                        _y += LineHeight;
                    }
                if (_y > 503.27559055118115)
                    throw new InvalidDataException("Thông tin đầu bảng quá dài cho khổ A5.");
                Header();
            }
        }

        /// <summary>
        /// Stored until the next page break inside a table; only Begin clears it.
        /// </summary>
        public void ContinueWith(string context) => _continuation = context;

        private void Ensure(double height)
        {
            if (_y + height > Bottom) NewPage();
        }

        public void Reserve(double height) => Ensure(height);

        private void Text(string value, double x, double y, double size, bool bold = false, string? color = null)
            => _page.Text.Add(new ReportTextRun(value, x, y, size, bold, color));

        /// <summary>
        /// Space is checked line by line, so a long paragraph can continue on the next page.
        /// </summary>
        public void Paragraph(string value, double size = 9)
        {
            foreach (var original in Wrap(value, Inner, size))
            {
                Ensure(14);
                Text(original, Margin, _y, size);
                _y += 14;
            }
        }

        public void Section(string value)
        {
            // Reserving 48 points keeps a section heading from sitting alone at the bottom of a
            // page.
            Ensure(48);
            _y += 6;
            foreach (var original in Wrap(value, Inner, 9, true))
            {
                Ensure(14);
                Text(original, Margin, _y, 9, true, A5ReportDocument.HeadingInk);
                _y += 14;
            }
            _y += 3;
        }

        public void Columns(string left, string right)
        {
            // The two columns share the inner width with a 12-point gutter between them; for an
            // Inner of 370, each column is 179 wide.
            var width = (Inner - LineHeight) / 2;
            var first = Wrap(left, width, 8);
            var second = Wrap(right, width, 8);
            var height = Math.Max(first.Length, second.Length) * LineHeight + 5;
            Ensure(height);
            for (var i = 0; i < first.Length; i++) Text(first[i], Margin, _y + i * LineHeight, 8);
            for (var i = 0; i < second.Length; i++) Text(second[i], Margin + width + LineHeight, _y + i * LineHeight, 8);
            _y += height;
        }

        public void Table(string[] headers, double[] widths, bool[] right,
            double padding = 3.5, double textSize = 8)
        {
            // A width of 0 takes the space the other columns leave; widths [60, 0, 80] with an
            // Inner of 370 give the middle column 230.
            _widths = widths.Select(w => w == 0 ? Inner - widths.Sum() : w).ToArray();
            _right = right;
            _headers = headers;
            _padding = padding;
            _tableSize = textSize;
            // When less than 42 points remain, NewPage already draws the header because _headers
            // is set, so the method returns to avoid drawing it twice.
            if (_y + 42 > Bottom) { NewPage(); return; }
            Header();
        }

        private string[]? _headers;
        private double[] _widths = [];
        private bool[] _right = [];
        private double _padding = 3.5;
        private double _tableSize = 8;

        private void Header() => DrawRow(_headers!, true);

        // keepAfter reserves a block that must stay with its table
        public void Row(string[] cells, double keepAfter = 0) => DrawRow(cells, false, keepAfter);

        public void EndTable()
        {
            _headers = null;
            _y += TableEndSpacing;
        }

        /// <summary>
        /// Each cell wraps within its column width less padding on both sides, and a chunk of the
        /// row is 12 points per line plus 7.
        /// </summary>
        private void DrawRow(string[] cells, bool bold, double keepAfter = 0)
        {
            var size = bold ? 8.0 : _tableSize;
            var wrapped = cells.Select((cell, i) => Wrap(cell, _widths[i] - 2 * _padding, size, bold)).ToArray();
            var lines = wrapped.Max(w => w.Length);
            var rendered = 0;
            var reservedRetry = false;
            while (rendered < lines)
            {
                // Counts how many whole lines still fit above Bottom, keeping 7 points for the
                // row's padding.
                var available = (int)Math.Floor((Bottom - _y - 7) / LineHeight);
                if (available < 1)
                {
                    NewPage();
                    continue;
                }
                var take = Math.Min(lines - rendered, available);
                // A row of up to 20 lines that would not fit together with keepAfter moves whole
                // to a new page once. reservedRetry stops a second move, and taller rows are split
                // instead.
                if (rendered == 0 && lines <= 20 && !reservedRetry
                    && _y + lines * LineHeight + 7 + keepAfter > Bottom)
                {
                    NewPage();
                    reservedRetry = true;
                    continue;
                }
                var x = Margin;
                if (bold) _page.Fills.Add(new ReportFill(Margin, _y, Inner, take * LineHeight + 7, A5ReportDocument.HeaderFill));
                for (var col = 0; col < cells.Length; col++)
                {
                    for (var row = 0; row < take; row++)
                    {
                        // Cells with fewer wrapped lines than the tallest cell leave their extra
                        // lines blank.
                        if (rendered + row >= wrapped[col].Length) continue;
                        var value = wrapped[col][rendered + row];
                        // Right-aligned text ends at the padding plus 0.5 from the column's right
                        // edge.
                        var tx = _right[col]
                            ? x + _widths[col] - _padding - 0.5 - Measure(value, size, bold)
                            : x + _padding - 0.5;
                        Text(value, tx, _y + 4 + row * LineHeight, size, bold);
                    }
                    x += _widths[col];
                }
                _y += take * LineHeight + 7;
                _page.Rules.Add(new ReportRule(Margin, _y, Inner));
                rendered += take;
                // The rest of the row goes on a fresh page, whose NewPage redraws the header
                // first.
                if (rendered < lines) NewPage();
            }
        }

        /// <summary>
        /// The label wraps in the space left of the amount's width and a 12-point gap. Wrap returns
        /// at least one row, so the height is 27 plus 14 for each extra line.
        /// </summary>
        public void Total(string label, decimal value, bool bold = true, double size = 9, bool money = true)
        {
            var number = ReportText.Number(value) + (money ? " đ" : "");
            var width = Measure(number, size, bold);
            var labels = Wrap(label, Inner - width - LineHeight, size, bold);
            Ensure(SingleLineTotalHeight + (labels.Length - 1) * 14);
            _y += 5;
            foreach (var row in labels)
            {
                Text(row, Margin, _y, size, bold);
                _y += 14;
            }
            // The amount is right-aligned on the baseline of the last label line.
            Text(number, Margin + Inner - width, _y - 14, size, bold);
            _y += 8;
        }

        public void Signatures(string left, string right)
        {
            Ensure(SignatureBlockHeight);
            // The two names are centred at the quarter and three-quarter points of the inner
            // width.
            Text(left, Margin + Inner / 4 - Measure(left, 10, true) / 2, _y + 8, 10, true);
            Text(right, Margin + Inner * 3 / 4 - Measure(right, 10, true) / 2, _y + 8, 10, true);
            _y += SignatureBlockHeight;
        }

        private double Measure(string text, double size, bool bold)
            => _measure.MeasureString(text, A5ReportDocument.Font(size, bold)).Width;

        /// <summary>
        /// The widest code at 8 pt is rounded up, 8 is added, and the result is clamped to 50–108.
        /// A widest code of 73.2 gives 82, and an empty list gives 50.
        /// </summary>
        public double FitCodeColumn(IEnumerable<string> codes)
            => Math.Clamp(
                Math.Ceiling(codes.Select(code => Measure(code, 8, false)).DefaultIfEmpty().Max()) + 8,
                50, 108);

        /// <summary>
        /// Greedy word wrap that treats each newline as a forced break and collapses repeated
        /// spaces. An empty paragraph still yields one empty row, and a width of 5 or less throws.
        /// </summary>
        private string[] Wrap(string value, double width, double size, bool bold = false)
        {
            if (width <= 5) throw new InvalidDataException("Nội dung vượt khổ A5.");
            var rows = new List<string>();
            foreach (var paragraph in value.Replace("\r", "").Split('\n'))
            {
                var current = "";
                foreach (var word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    var next = current.Length == 0 ? word : current + " " + word;
                    if (Measure(next, size, bold) <= width) current = next;
                    else
                    {
                        if (current.Length > 0) rows.Add(current);
                        current = "";
                        // a lone word longer than the cell still breaks by character
                        foreach (var ch in word)
                        {
                            // A character is appended even when it alone is wider than the width,
                            // so every row holds at least one character and the loop moves
                            // forward.
                            if (Measure(current + ch, size, bold) > width && current.Length > 0)
                            {
                                rows.Add(current);
                                current = "";
                            }
                            current += ch;
                        }
                    }
                }
                rows.Add(current);
            }
            return rows.ToArray();
        }

        /// <summary>
        /// Call this only after all content is placed, because each footer shows the final page
        /// count, such as 2/3.
        /// </summary>
        public A5ReportDocument Finish()
        {
            for (var i = 0; i < Document.Pages.Count; i++)
                Document.Pages[i].Text.Add(new ReportTextRun($"Tân Nhiên · Trang {i + 1}/{Document.Pages.Count}", Margin, 575.2755905511812, 8));
            return Document;
        }

        public void Dispose() => _measure.Dispose();
    }
}
