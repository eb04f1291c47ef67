/*
 * Builds the A5 stock-import and reconciliation slips; each method opens a Layout, writes a
 * header, tables and closing lines, and returns Layout.Finish(). Import sizes its code column to
 * the printed codes and accounts for the total and signatures after its last row. Reconciliation
 * splits lines into mismatched and matched sections. Code prints an em dash for blank product
 * codes, here and in the payroll reports.
 */
namespace CymeLio.Wpf.Reports;

using CymeLio.Presentation;

public static partial class A5Reports
{
    public static A5ReportDocument Import(ImportReport report)
    {
        using var layout = new Layout("Phiếu nhập kho #" + report.Id);
        // The factory name is prefixed only when FactoryId is positive.
        layout.Begin("PHIẾU NHẬP KHO",
            [(report.FactoryId > 0 ? report.FactoryName + " · " : "") + "Mã phiếu: #" + report.Id,
             "Ngày nghiệp vụ: " + ReportText.Day(report.BusinessDate)]);
        layout.Paragraph(
            "Người tạo: " + report.Creator + " · " + ReportText.Time(report.CreatedAt));
        // The approval line appears only when ConfirmedAt has a value.
        if (report.ConfirmedAt is { } confirmed)
            layout.Paragraph(
                "Xác nhận: " + report.Approver + " · " + ReportText.Time(confirmed));
        // The column is fitted to the codes as printed, including any em dash placeholders.
        var codeWidth = layout.FitCodeColumn(report.Lines.Select(line => Code(line.Code)));
        layout.Table(
            ["STT", "Mã SP", "Tên sản phẩm", "Số lượng"],
            [24, codeWidth, 0, 68], [false, false, false, true]);
        var index = 0;
        // Arguments are evaluated left to right, so index has already been incremented when it is
        // compared, and only the final row passes the combined height of table spacing, total line
        // and signature block; other rows pass 0.
        foreach (var line in report.Lines)
            layout.Row([
                (++index).ToString(), Code(line.Code), line.Name, ReportText.Number(line.Quantity)],
                index == report.Lines.Length
                    ? Layout.TableEndSpacing + Layout.SingleLineTotalHeight + Layout.SignatureBlockHeight
                    : 0);
        layout.EndTable();
        layout.Reserve(Layout.SingleLineTotalHeight + Layout.SignatureBlockHeight);
        // money is false because this total counts quantities, not an amount.
        layout.Total("Tổng số lượng", report.Total, bold: true, size: 10, money: false);
        layout.Signatures("Người nhận", "Người lập");
        return layout.Finish();
    }

    public static A5ReportDocument Reconciliation(ReconciliationReport report)
    {
        using var layout = new Layout("Phiếu đối soát " + report.Code);
        layout.Begin("PHIẾU ĐỐI SOÁT", report.FactoryId > 0 ? [report.FactoryName] : []);
        layout.Columns("Mã đối soát: " + report.Code,
            "Ngày nghiệp vụ: " + ReportText.Day(report.BusinessDate));
        layout.Columns("Người chốt: " + report.ClosedBy,
            "Chốt lúc: " + ReportText.Time(report.ClosedAt));
        // Ordering by Matches puts false first, so the mismatched section prints before the
        // matched one, and a section appears only for a key that has lines.
        foreach (var group in report.Lines
            .OrderBy(line => line.Matches).ThenBy(line => line.Id)
            .GroupBy(line => line.Matches))
        {
            layout.Section((group.Key ? "Khớp" : "Không khớp") + " · " + group.Count() + " sản phẩm");
            layout.Table(
                ["STT", "Mã / tên sản phẩm", "Đã chấm", "Đã nhập", "Chênh"],
                [24, 0, 58, 58, 52],
                [false, false, true, true, true]);
            var index = 0;
            foreach (var line in group)
                layout.Row([
                    (++index).ToString(), Code(line.Code) + " · " + line.Name,
                    ReportText.Number(line.Produced), ReportText.Number(line.Imported),
                    ReportText.Number(line.Difference)], 0);
            layout.EndTable();
        }
        // The result counts come from the report's own fields, not from recounting the lines
        // above.
        layout.Section($"Kết quả: {report.MatchingCount} khớp · {report.DifferenceCount} không khớp");
        return layout.Finish();
    }

    /// <summary>
    /// Blank or whitespace codes become an em dash, so a table cell is never left empty.
    /// </summary>
    private static string Code(string code) => string.IsNullOrWhiteSpace(code) ? "—" : code;
}
