/*
 * Turns a PayrollSelection into display data for payroll reports: per-day receipt totals and
 * labelled groups of extra amounts. Days groups receipts by date in ascending order. Groups maps
 * each list in the selection to one of nine fixed groups, each marked as an addition or a
 * deduction, and drops any group whose total is not positive. Summary builds one line of text from
 * the selection total and those groups.
 */
using CymeLio.Application;
using CymeLio.Core;
using CymeLio.Presentation;
using static CymeLio.Presentation.Display;

namespace CymeLio.Wpf.Reports;

/// <summary>
/// One row per receipt day; the computed properties only format the stored values.
/// </summary>
public sealed record PayrollDay(DateOnly Date, string FactoryCode, decimal Total, int ReceiptCount)
{
    public string DateText => ReportText.Day(Date);

    public string Weekday => ReportText.Weekday(Date);

    public string Amount => Money(Total);
}

public sealed record PayrollAmountRow(DateOnly Date, string FactoryCode, string Note, decimal Price);

public sealed record PayrollAmountGroup(
    string Label,
    string ShortLabel,
    string DateLabel,
    bool Addition,
    PayrollAmountRow[] Rows)
{
    /// <summary>
    /// Recomputed on each access from Rows, so an empty group totals 0.
    /// </summary>
    public decimal Total => Rows.Sum(row => row.Price);
}

public static class PayrollAmounts
{
    /// <summary>
    /// Receipts sharing a Day collapse into one row, so receipts of 150 and 50 on one day give
    /// Total 200 and ReceiptCount 2.
    /// </summary>
    public static PayrollDay[] Days(PayrollSelection selection) => selection.Receipts
        .GroupBy(r => r.Day)
        .OrderBy(g => g.Key)
        .Select(g => new PayrollDay(g.Key, PayrollFactoryCodes.Format(g), g.Sum(r => r.Payable), g.Count()))
        .ToArray();

    /// <summary>
    /// The first three groups are additions and the other six are deductions. Only groups with a
    /// total above zero are kept, so an empty group is dropped, and so is one whose prices 100 and
    /// -100 sum to 0.
    /// </summary>
    public static PayrollAmountGroup[] Groups(PayrollSelection s) => new[]
    {
        new PayrollAmountGroup("Tiền thưởng", "Thưởng", "Ngày thưởng", true,
            s.WorkRewards.Select(row => new PayrollAmountRow(row.Date, row.FactoryCode, row.Note, row.Price)).ToArray()),
        new PayrollAmountGroup("Tiền Bonus", "Bonus", "Ngày bonus", true,
            s.WorkBonuses.Select(row => new PayrollAmountRow(row.Date, row.FactoryCode, row.Note, row.Price)).ToArray()),
        new PayrollAmountGroup("Tiền hỗ trợ", "Hỗ trợ", "Ngày hỗ trợ", true,
            s.WorkSupports.Select(row => new PayrollAmountRow(row.Date, row.FactoryCode, row.Note, row.Price)).ToArray()),
        new PayrollAmountGroup("Đồng phục", "Đồng phục", "Ngày mua", false,
            s.WorkUniforms.Select(row => new PayrollAmountRow(row.Date, row.FactoryCode, row.Note, row.Price)).ToArray()),
        new PayrollAmountGroup("Phạt vi phạm", "Vi phạm", "Ngày phạt", false,
            s.WorkPunishments.Select(row => new PayrollAmountRow(row.Date, row.FactoryCode, row.Note, row.Price)).ToArray()),
        new PayrollAmountGroup("Tạm ứng", "Tạm ứng", "Ngày tạm ứng", false,
            s.WorkAdvances.Select(row => new PayrollAmountRow(row.Date, row.FactoryCode, row.Note, row.Price)).ToArray()),
        new PayrollAmountGroup("Thuế TNCN", "Thuế TNCN", "Ngày đóng thuế", false,
            s.WorkTaxes.Select(row => new PayrollAmountRow(row.Date, row.FactoryCode, row.Note, row.Price)).ToArray()),
        new PayrollAmountGroup("BHXH", "BHXH", "Tháng", false, Contributions(s, "SocialInsurance")),
        new PayrollAmountGroup("Công đoàn", "Công đoàn", "Tháng", false, Contributions(s, "TradeUnion"))
    }.Where(group => group.Total > 0).ToArray();

    /// <summary>
    /// Kind is matched by exact string, and every row gets the same fixed note.
    /// </summary>
    private static PayrollAmountRow[] Contributions(PayrollSelection s, string kind) => s.WorkContributions
        .Where(row => row.Kind == kind)
        .Select(row => new PayrollAmountRow(row.Date, row.FactoryCode, "Mức đóng từ hồ sơ công nhân", row.Price))
        .ToArray();

    public static string Summary(PayrollSelection s, string separator = " · ")
    {
        var groups = Groups(s);
        List<string> parts = ["Tiền công: " + Money(s.Total)];
        // Group totals are listed only when no part is selected. Otherwise a single notice
        // replaces them, and only if some group remains.
        if (!s.PartId.HasValue)
        {
            parts.AddRange(groups.Select(group => group.ShortLabel + ": " + Money(group.Total)));
        }
        else if (groups.Length != 0)
        {
            parts.Add("Khoản tháng chưa cộng/trừ — chọn Tất cả bộ phận");
        }

        return string.Join(separator, parts);
    }
}
