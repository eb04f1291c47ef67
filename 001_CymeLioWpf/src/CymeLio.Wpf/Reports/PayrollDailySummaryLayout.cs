/*
 * Builds a report document with one page per printed worker, each page holding a daily pay table
 * on the left and a column of totals and grouped additions and deductions on the right. Create
 * calls Worker for each selected worker, then adds footers once the final page count is known.
 * Worker sets _page, and every drawing helper appends to that page, so no helper may run before
 * it. Measure and Fit share one measuring context, and content that cannot fit throws
 * InvalidDataException instead of spilling off the page.
 */
using System.IO;
using PdfSharp.Drawing;
using CymeLio.Presentation;

namespace CymeLio.Wpf.Reports;

internal sealed class PayrollDailySummaryLayout : IDisposable
{
    private const double Margin = 19.0;
    private const double Bottom = 557.0;
    private const string Ink = "#172331", Muted = "#52606C", Blue = "#243C58", Pale = "#EDF2F7";
    private readonly A5ReportDocument _document;
    /// <summary>
    /// Used only to measure text widths; Dispose releases it, which the using in Create guarantees.
    /// </summary>
    private readonly XGraphics _measure = XGraphics.CreateMeasureContext(new(1000, 1000), XGraphicsUnit.Point, XPageDirection.Downwards);
    /// <summary>
    /// Stays null until Worker assigns a page, so a drawing helper called earlier would throw.
    /// </summary>
    private ReportPage _page = null!;
    private double Inner => A5ReportDocument.Width - 2 * Margin;

    private PayrollDailySummaryLayout(PayrollSelection selection) => _document = new("Lương tổng hợp theo ngày · " + selection.Month);

    public static A5ReportDocument Create(PayrollSelection selection)
    {
        using var layout = new PayrollDailySummaryLayout(selection);
        // Pages follow the order of selection.Workers, not of PrintedWorkerIds, and a duplicated
        // id still yields one page.
        var ids = selection.PrintedWorkerIds.ToHashSet();
        foreach (var worker in selection.Workers.Where(w => ids.Contains(w.Id)))
            layout.Worker(selection.ForWorker(worker.Id), worker);
        // Zero pages means no worker matched the printed ids.
        if (layout._document.Pages.Count == 0) throw new InvalidDataException("Không có phiếu chấm công hoặc khoản tháng để in.");
        // Footers are added only after all pages exist so that the total is correct, e.g. the
        // second of three pages reads "2/3".
        for (var i = 0; i < layout._document.Pages.Count; i++) layout._document.Pages[i].Text.Add(new($"Tân Nhiên · Trang {i + 1}/{layout._document.Pages.Count}", Margin, 575.2755905511812, 8, false));
        return layout._document;
    }

    private void Worker(PayrollSelection selection, ReportWorker worker)
    {
        _page = new();
        _document.Pages.Add(_page);
        var days = PayrollAmounts.Days(selection);
        // Accepts at most 31 days, each inside the half-open range [Start, EndExclusive).
        if (days.Length > 31 || days.Any(d => d.Date < selection.Month.Start || d.Date >= selection.Month.EndExclusive)) throw new InvalidDataException("Ngày chấm công không thuộc tháng của phiếu lương.");
        // Grouped monthly amounts apply only without a part filter; otherwise the empty array
        // leaves Summary with no sections, and it prints the filtered-part note.
        var groups = selection.PartId is null ? PayrollAmounts.Groups(selection) : [];

        Text("TÂN NHIÊN", Margin, 20, 9, true, Blue);
        Right($"THÁNG {selection.Month.Month:00} / {selection.Month.Year}", Margin + Inner, 20, 9, true, Blue);
        Text("PHIẾU LƯƠNG TỔNG HỢP", Margin, 38, 15, true);
        var y = Paragraph(worker.Name, Margin, 64, Inner, 11.5, true, 14);
        y = Paragraph($"Mã CN: {worker.Code} · {selection.FactoryName}", Margin, y + 4, Inner, 8.5, false, 11);
        y = Paragraph($"Bộ phận: {selection.Department} · {days.Length} ngày có công", Margin, y + 2, Inner, 8.5, false, 11);
        Rule(Margin, y + 5, Inner);
        Text("Ngày chấm công", Margin, y + 13, 8.5, true);
        Right("Đơn vị: đồng", Margin + Inner, y + 13, 7.5, false, Muted);
        var daily = y + 29;
        // The money column is at least 77 wide and widens to the widest amount at size 8 plus 8
        // padding, e.g. a widest amount of 90 gives 98 and a days table 237 wide; 139 is the sum
        // 17+49+36+37 of the other columns.
        var moneyWidth = Math.Max(77, days.Select(d => Measure(d.Amount, 8, false) + 8).DefaultIfEmpty(77).Max());
        var daysWidth = 139 + moneyWidth;
        var groupX = Margin + daysWidth + 12;
        var groupWidth = Inner - daysWidth - 12;
        // The summary column needs at least 95, and the table header must start by 190.
        if (groupWidth < 95 || daily > 190) throw new InvalidDataException("Thông tin phiếu quá dài cho một mặt A5. Kiểm tra tên và phạm vi in.");
        DailyTable(days, daily, daysWidth, selection.Total);
        Summary(selection, groups, groupX, daily, groupWidth);
    }

    private void DailyTable(PayrollDay[] days, double top, double width, decimal total)
    {
        var widths = new[] { 17, 49, 36, 37, width - 139 };
        var headers = new[] { "STT", "Ngày", "Thứ", "Xưởng", "Tiền công" };
        // The header band uses Margin as its height, which is why rows start at top + Margin.
        Fill(Margin, top, width, Margin, Pale);
        var x = Margin;
        for (var i = 0; i < headers.Length; i++)
        {
            if (i == 4) Right(headers[i], x + widths[i] - 4, top + 5, 7.5, true, Muted);
            else Text(headers[i], x + 3, top + 5, 7.4, true, Muted);
            x += widths[i];
        }

        // Row height is capped at 11.6 and otherwise shares the space between the header and
        // Bottom, minus 25 for the total band; e.g. top 150 with 31 days gives 363 / 31 ≈ 11.71,
        // so 11.6. Max(1, …) avoids dividing by zero when there are no days.
        var rowHeight = Math.Min(11.6, (Bottom - top - Margin - 25) / Math.Max(1, days.Length));
        if (rowHeight < 10) throw new InvalidDataException("Thông tin đầu phiếu quá dài cho 31 ngày trên một mặt A5.");
        var rows = top + Margin;

        for (var i = 0; i < days.Length; i++)
        {
            var day = days[i];
            // Shades every second row, starting from the second.
            if (i % 2 == 1) Fill(Margin, rows, width, rowHeight, "#FAFBFC");
            string[] cells = [(i + 1).ToString(), day.DateText, day.Weekday, day.FactoryCode, day.Amount];
            x = Margin;
            for (var c = 0; c < cells.Length; c++)
            {
                // A factory cell listing several codes is drawn bold, and it is fitted using the
                // bold measurement.
                var multi = c == 3 && day.FactoryCode.Contains(',');
                var size = c == 4 ? 8 : 7.7;
                size = Fit(cells[c], widths[c] - 6, size, multi);
                // The offset (rowHeight - 9) / 2 roughly centres the text vertically in the row.
                if (c == 4) Right(cells[c], x + widths[c] - 3, rows + (rowHeight - 9) / 2, size);
                else Text(cells[c], x + 3, rows + (rowHeight - 9) / 2, size, multi, c == 0 ? Muted : Ink);
                x += widths[c];
            }
            rows += rowHeight;
            Rule(Margin, rows, width);
        }
        // With no days, a placeholder line replaces the rows, and the total band goes below it.
        if (days.Length == 0) rows = Paragraph("Chưa có ngày công trong tháng.", 23, rows + 9, width - 8, 8.5, false, 12) + 9;
        Fill(Margin, rows, width, 23, Pale);
        Text($"Tổng {days.Length} ngày", 24, rows + 6, 8, true);
        var moneyText = Display.Money(total);
        // Leaves 75 points on the left for the day-count label.
        Right(moneyText, Margin + width - 4, rows + 6, Fit(moneyText, width - 75, 9, true), true);
    }

    /// <summary>
    /// Draws the summary at normal spacing; on overflow it removes what it drew and retries once in
    /// compact mode, and overflow in compact mode throws.
    /// </summary>
    private void Summary(PayrollSelection s, PayrollAmountGroup[] groups, double x, double top, double width, bool compact = false)
    {
        // Records each list's length so that everything this call adds can be removed before the
        // compact retry.
        var checkpoint = (_page.Text.Count, _page.Rules.Count, _page.Fills.Count);
        // A one-point placeholder fill that is replaced at the end with the real height; adding it
        // first keeps the background beneath the text.
        Fill(x, top, width, 1, Pale);
        var body = x + 8;
        var right = x + width - 8;
        var textWidth = width - 16;
        Text("Tổng tiền công", body, top + 9, 8.5, true, Muted);
        var value = Display.Money(s.Total);
        Text(value, body, top + 25, Fit(value, textWidth, 13, true), true, Blue);
        var y = top + (compact ? 45 : 53);
        // Additions come first, then deductions, and an empty section draws nothing.
        foreach (var addition in new[] { true, false })
        {
            var section = groups.Where(g => g.Addition == addition).ToArray();
            if (section.Length == 0) continue;
            Rule(body, y - 5, textWidth);
            Text(addition ? "+ KHOẢN CỘNG" : "- KHOẢN TRỪ", body, y + 3, 8.3, true, Blue);
            y += compact ? 20 : 24;
            foreach (var group in section)
            {
                value = ReportText.Number(group.Total);
                var size = Fit(value, textWidth, 8.3, false);
                // Label and amount share a line when both fit with 7 points to spare; otherwise
                // the label wraps and the amount goes on the line below it.
                if (Measure(group.Label, 8.1, false) + Measure(value, size, false) + 7 <= textWidth)
                {
                    Text(group.Label, body, y, 8.1);
                    Right(value, right, y, size);
                    y += compact ? 14 : 16.5;
                }
                else { y = Paragraph(group.Label, body, y, textWidth, 8.1, false, 10); Right(value, right, y + 1, size); y += compact ? 13 : 15; }
            }
            Rule(body, y, textWidth);
            value = ReportText.Number(section.Sum(g => g.Total));
            Text(addition ? "Cộng thêm" : "Trừ đi", body, y + 7, 8, true);
            // When the subtotal and its 47-point label do not fit side by side, the subtotal drops
            // 12 points below the label.
            if (Measure(value, 8.3, true) + 47 > textWidth) y += 12;
            Right(value, right, y + 7, Fit(value, textWidth, 8.3, true), true);
            y += compact ? 26 : 30;
        }
        Rule(body, y, textWidth);
        Text("TIỀN LƯƠNG", body, y + 12, 9.5, true, Blue);
        value = Display.Money(s.NetTotal);
        Text(value, body, y + (compact ? 28 : 32), Fit(value, textWidth, 16, true), true, Blue);
        y += compact ? 52 : 61;
        if (s.PartId is not null)
            y = Paragraph("Khoản tháng chưa cộng/trừ (đang lọc bộ phận).", body, y + 3, textWidth, 7.5, false, 10) + 3;
        else if (groups.Any(g => g.Label is "BHXH" or "Công đoàn"))
            y = Paragraph(compact ? "BHXH, Công đoàn: trừ một lần/tháng." : "BHXH, Công đoàn: mức tháng đã chụp từ hồ sơ; trừ một lần/tháng.", body, y + 3, textWidth, 7.2, false, 9.5) + 3;
        // Keeps 8 points of padding above Bottom.
        if (y + 8 > Bottom)
        {
            if (compact) throw new InvalidDataException("Các khoản lương vượt một mặt A5. Kiểm tra độ dài thông tin và số tiền.");
            _page.Text.RemoveRange(checkpoint.Item1, _page.Text.Count - checkpoint.Item1);
            _page.Rules.RemoveRange(checkpoint.Item2, _page.Rules.Count - checkpoint.Item2);
            _page.Fills.RemoveRange(checkpoint.Item3, _page.Fills.Count - checkpoint.Item3);
            Summary(s, groups, x, top, width, true);
            return;
        }
        // Stretches the placeholder fill to cover everything drawn, plus 8 points.
        _page.Fills[checkpoint.Item3] = new(x, top, width, y + 8 - top, Pale);
    }

    private double Measure(string value, double size, bool bold) => _measure.MeasureString(value, A5ReportDocument.Font(size, bold)).Width;
    private double Fit(string value, double width, double size, bool bold)
    {
        while (size > 7 && Measure(value, size, bold) > width) size = Math.Max(7, size - .25);
        if (Measure(value, size, bold) > width) throw new InvalidDataException("Số tiền hoặc nhãn vượt chiều rộng phiếu A5.");
        return size;
    }
    private void Text(string value, double x, double y, double size, bool bold = false, string color = Ink) => _page.Text.Add(new(value, x, y, size, bold, color));
    /// <summary>
    /// Here x is the right edge, and the text starts at x minus its measured width.
    /// </summary>
    private void Right(string value, double x, double y, double size, bool bold = false, string color = Ink) => Text(value, x - Measure(value, size, bold), y, size, bold, color);
    private void Fill(double x, double y, double width, double height, string color) => _page.Fills.Add(new(x, y, width, height, color));
    private void Rule(double x, double y, double width) => _page.Rules.Add(new(x, y, width));
    /// <summary>
    /// Greedy word wrap that returns the y below the last line drawn; empty text returns y
    /// unchanged.
    /// </summary>
    private double Paragraph(string value, double x, double y, double width, double size, bool bold, double lineHeight)
    {
        var line = "";
        foreach (var word in value.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (line.Length > 0 && Measure(line + " " + word, size, bold) > width)
            {
                Text(line, x, y, size, bold);
                y += lineHeight;
                line = "";
            }
            var candidate = (line.Length == 0 ? "" : " ") + word;
            foreach (var c in candidate)
            {
                // Breaks a word character by character when it is wider than the whole line.
                if (Measure(line + c, size, bold) > width && line.Length > 0)
                {
                    Text(line, x, y, size, bold);
                    y += lineHeight;
                    line = "";
                }
                line += c;
            }
        }
        if (line.Length > 0) { Text(line, x, y, size, bold); y += lineHeight; }
        return y;
    }

    public void Dispose() => _measure.Dispose();
}
