using System.Linq;

using CymeLio.Core.Rules;

namespace CymeLio.Wpf.Reports;

/// <summary>
/// One receipt for the payroll report, with its lines. A WPF-side row model, like
/// <see cref="ReportPart"/>.
/// </summary>
public sealed record PayrollReceipt(
    long Id,
    long WorkerId,
    long PartId,
    string Department,
    DateTimeOffset RecordedAt,
    decimal Amount,
    int Status,
    bool GroupQuantity,
    PayrollLine[] Lines)
{
    public long FactoryId { get; init; }

    public string FactoryCode => FactoryId switch
    {
        1 => "X1",
        5 => "X5",
        _ => "—"
    };

    public bool PendingCalculation { get; init; }

    public DateTimeOffset? CreatedAt { get; init; }

    /// <summary>
    /// The receipt's time as Vietnam sees it (UTC+7).
    /// </summary>
    public DateTime VietnamTime => RecordedAt.ToOffset(TimeSpan.FromHours(7)).DateTime;

    public DateOnly Day => DateOnly.FromDateTime(VietnamTime);

    /// <summary>
    /// What the worker is owed for this receipt, in whole đồng.
    /// </summary>
    public decimal Payable => WageAmounts.WholeDong(Amount);

    /// <summary>
    /// The difference between the payable whole-đồng amount and the sum of the lines' amounts.
    /// </summary>
    public decimal RoundingDifference => Payable - Lines.Sum(line => line.Amount);
}

/// <summary>The values of <see cref="PayrollReceipt.Status"/>: a new receipt, or one already calculated into a payroll.</summary>
public static class PayrollReceiptStatus
{
    public const int Draft = 0;
    public const int Calculated = 1;
}
