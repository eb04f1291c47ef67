/*
 * Builds the payroll A5 reports from a PayrollSelection: a roster of the selected workers and one
 * pay slip per printed worker listing that worker's receipts day by day. Each public builder opens
 * a Layout, feeds it a header, sections, tables and totals in reading order, and returns
 * Layout.Finish(). PayrollAmounts.Groups supplies the monthly add or deduct items. When a part
 * filter (PartId) is set, those items only get a note and are left out of the earnings and
 * deductions. UniformTotals ends both reports with the same closing totals, optionally preceded by
 * a detail table per group.
 */
namespace CymeLio.Wpf.Reports;

using System.IO;
using CymeLio.Presentation;

public static partial class A5Reports
{
    public static A5ReportDocument PayrollDailySummary(PayrollSelection selection)
        => PayrollDailySummaryLayout.Create(selection);

    /// <summary>
    /// Chooses between two layouts by whether the whole selection has any amount groups: with none,
    /// one compact table of workers; otherwise a section per worker that sets earnings against
    /// deductions. An empty worker list throws InvalidDataException before any layout is created.
    /// </summary>
    public static A5ReportDocument PayrollRoster(PayrollSelection selection)
    {
        if (selection.Workers.Length == 0)
            throw new InvalidDataException("Không có công nhân phù hợp để in tổng hợp.");
        using var layout = new Layout("Bảng tổng hợp lương · " + selection.Month);
        layout.Begin("BẢNG TỔNG HỢP LƯƠNG", [
            selection.Month + " · " + selection.FactoryName,
            "Bộ phận: " + selection.Department,
            "Số công nhân: " + selection.WorkerCount
                + (string.IsNullOrWhiteSpace(selection.Search) ? "" : " · Tìm kiếm: " + selection.Search)]);
        if (PayrollAmounts.Groups(selection).Length == 0)
        {
            layout.Table([
                "STT", "Mã công nhân", "Tên công nhân", "Xưởng", "Tiền lương"],
                [28, 70, 0, 56, 88], [false, false, false, false, true]);
            // The lookup returns an empty sequence for a worker with no receipts, so that worker's
            // row still prints, with a pay of 0 instead of failing.
            var grouped = selection.Receipts.ToLookup(r => r.WorkerId);
            var summaryIndex = 0;
            foreach (var worker in selection.Workers)
                layout.Row([
                    (++summaryIndex).ToString(), Code(worker.Code), worker.Name,
                    PayrollFactoryCodes.Format(grouped[worker.Id]),
                    ReportText.Number(grouped[worker.Id].Sum(r => r.Payable)) + " đ"],
                    0);
            layout.EndTable();
            UniformTotals(layout, selection);
            return layout.Finish();
        }
        var index = 0;
        foreach (var worker in selection.Workers)
        {
            // Groups are recomputed for the single worker, so a worker with no items of their own
            // gets the plain two-column table even when other workers have items.
            var workerSelection = selection.ForWorker(worker.Id);
            var groups = PayrollAmounts.Groups(workerSelection);
            // Factory codes come from the worker's receipts and, when there is no part filter,
            // also from the group rows. They are deduplicated and sorted, and an em dash is
            // printed when there are none.
            var codes = workerSelection.Receipts.Select(r => r.FactoryCode)
                .Concat(workerSelection.PartId.HasValue ? [] : groups.SelectMany(g => g.Rows).Select(r => r.FactoryCode))
                .Distinct().Order().ToArray();
            // The wage total is always the first earnings line. Group totals are sorted into
            // earnings or deductions by their Addition flag, but only when no part filter is set.
            var earnings = new List<(string Label, decimal Amount)> { ("Tiền công", workerSelection.Total) };
            var deductions = new List<(string Label, decimal Amount)>();
            if (!workerSelection.PartId.HasValue)
                foreach (var group in groups)
                    (group.Addition ? earnings : deductions).Add((group.ShortLabel, group.Total));

            // The continuation title is set before any of the worker's content, so a page break
            // inside this worker's block gets the worker's code and name marked "(tiếp)".
            layout.ContinueWith(worker.Code + " · " + worker.Name + " (tiếp)");
            // Reserves 90 plus 18 for each row of the taller side, e.g. 3 earnings and 1 deduction
            // reserve 90 + 3 × 18 = 144.
            layout.Reserve(90 + Math.Max(earnings.Count, deductions.Count) * 18);
            layout.Section(++index + ". " + worker.Code + " · " + worker.Name);
            layout.Paragraph(codes.Length == 0 ? "—" : string.Join(", ", codes), 8);
            if (deductions.Count > 0)
            {
                layout.Table(
                    ["Khoản cộng", "Số tiền", "Khoản trừ", "Số tiền"],
                    [0, 85, 100, 85], [false, true, false, true]);
                // The shorter side is padded with empty cells, so both columns run to the length
                // of the longer list.
                for (var row = 0; row < Math.Max(earnings.Count, deductions.Count); row++)
                    layout.Row([
                        row < earnings.Count ? earnings[row].Label : "",
                        row < earnings.Count ? ReportText.Number(earnings[row].Amount) : "",
                        row < deductions.Count ? deductions[row].Label : "",
                        row < deductions.Count ? ReportText.Number(deductions[row].Amount) : ""],
                        0);
            }
            else
            {
                layout.Table(["Khoản", "Số tiền"], [0, 110], [false, true]);
                foreach (var item in earnings)
                    layout.Row([item.Label, ReportText.Number(item.Amount)], 0);
            }
            layout.EndTable();
            if (workerSelection.PartId.HasValue && groups.Length > 0)
                layout.Paragraph("Khoản tháng chưa cộng/trừ (đang lọc bộ phận).", 8);
            layout.Total("Tiền lương", workerSelection.NetTotal, true, 9);
        }
        // An empty continuation title is set before the totals so they no longer carry the last
        // worker's heading.
        layout.ContinueWith("");
        UniformTotals(layout, selection);
        return layout.Finish();
    }

    /// <summary>
    /// Prints slips only for workers whose Id is in PrintedWorkerIds, in the order of Workers. Each
    /// slip starts with its own Begin header and ends with the detailed UniformTotals for that
    /// worker alone.
    /// </summary>
    public static A5ReportDocument Payroll(PayrollSelection selection)
    {
        using var layout = new Layout("Bảng lương · " + selection.Month);
        var grouped = selection.Receipts.ToLookup(r => r.WorkerId);
        var printable = selection.PrintedWorkerIds.ToHashSet();
        foreach (var worker in selection.Workers.Where(w => printable.Contains(w.Id)))
        {
            layout.Begin("PHIẾU LƯƠNG", [
                selection.Month + " · " + selection.FactoryName,
                worker.Code + " · " + worker.Name,
                "Bộ phận: " + selection.Department]);
            // The line counter is not reset per day or per receipt, so numbering runs through the
            // whole slip.
            var lineIndex = 0;
            // Sorting happens before GroupBy because GroupBy keeps source order inside each group:
            // receipts within a day stay ordered by RecordedAt, then Id, while the days themselves
            // are ordered by date.
            foreach (var day in grouped[worker.Id]
                .OrderBy(r => r.RecordedAt).ThenBy(r => r.Id)
                .GroupBy(r => r.Day).OrderBy(g => g.Key))
            {
                layout.Section("Ngày " + ReportText.Day(day.Key));
                foreach (var receipt in day)
                {
                    layout.ContinueWith(
                        $"Ngày {ReportText.Day(day.Key)} · {receipt.VietnamTime:HH:mm} · " +
                        $"{receipt.Department} · Phiếu #{receipt.Id} (tiếp)");
                    layout.Paragraph(
                        $"{receipt.VietnamTime:HH:mm} · {receipt.Department} · Phiếu #{receipt.Id}" +
                        (receipt.GroupQuantity ? " · Số lượng nhóm" : ""), 8);
                    layout.Table([
                        "STT", "Xưởng", "Mã SP", "Tên sản phẩm", "Số lượng", "Đơn giá", "Thành tiền"],
                        [22, 44, 38, 0, 42, 48, 60], [false, false, false, false, true, true, true]);
                    foreach (var line in receipt.Lines)
                        layout.Row([
                            (++lineIndex).ToString(), receipt.FactoryCode, Code(line.ProductCode), line.ProductName,
                            ReportText.Number(line.Quantity), ReportText.Number(line.UnitPrice),
                            ReportText.Number(line.Amount)], 0);
                    layout.EndTable();
                    // The gap between the stored receipt amount and its lines is printed only when
                    // it is nonzero.
                    if (receipt.RoundingDifference != 0)
                        layout.Total("Chênh lệch theo tiền phiếu đã lưu", receipt.RoundingDifference, bold: false, size: 9);
                }
                layout.Total("Tổng ngày " + ReportText.Day(day.Key), day.Sum(r => r.Payable), bold: true, size: 9);
            }
            UniformTotals(layout, selection.ForWorker(worker.Id), detail: true);
        }
        // Runs after the loop, so it throws when no page was produced, for instance when no
        // selected worker is in PrintedWorkerIds.
        if (layout.Document.Pages.Count == 0) throw new InvalidDataException("Không có phiếu chấm công để in.");
        return layout.Finish();
    }

    /// <summary>
    /// Writes the closing totals; with detail set, each amount group first gets its own section and
    /// table of rows.
    /// </summary>
    private static void UniformTotals(Layout layout, PayrollSelection selection, bool detail = false)
    {
        var groups = PayrollAmounts.Groups(selection);
        // For format versions below 3 with no groups, a single "TỔNG LƯƠNG" line of the wage total
        // replaces the whole block.
        if (selection.FormatVersion < 3 && groups.Length == 0)
        {
            layout.Total("TỔNG LƯƠNG", selection.Total, size: 11);
            return;
        }
        if (detail)
            foreach (var group in groups)
            {
                layout.Section(group.Label.ToUpper(Display.Vietnam));
                layout.ContinueWith(group.Label + " (tiếp)");
                layout.Table(["STT", group.DateLabel, "Xưởng", "Nội dung", "Số tiền"],
                    [24, 64, 36, 0, 85], [false, false, false, false, true]);
                var index = 0;
                foreach (var row in group.Rows)
                    layout.Row([
                        (++index).ToString(),
                        group.DateLabel == "Tháng" ? row.Date.ToString("MM/yyyy") : ReportText.Day(row.Date),
                        row.FactoryCode, string.IsNullOrWhiteSpace(row.Note) ? "—" : row.Note,
                        ReportText.Number(row.Price)], 0);
                layout.EndTable();
            }
        layout.ContinueWith("");
        // Counts the total lines to keep together: wage total and final pay, plus one per group
        // without a part filter, or one note line with a filter. E.g. 3 groups, no filter: 5 × 27
        // = 135 reserved.
        var groupLines = (selection.PartId.HasValue ? (groups.Length == 0 ? 0 : 1) : groups.Length) + 2;
        layout.Reserve(groupLines * 27);
        layout.Total("Tổng tiền công", selection.Total);
        if (!selection.PartId.HasValue)
            foreach (var group in groups)
                layout.Total(group.Label, group.Total);
        else if (groups.Length > 0)
            layout.Paragraph("Khoản tháng chưa cộng/trừ (đang lọc bộ phận).", 8);
        layout.Total("TIỀN LƯƠNG", selection.NetTotal, size: 11);
    }
}
