using System.Collections.Concurrent;
using Microsoft.Win32;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;
using CymeLio.Core.Models;

namespace CymeLio.Wpf.Reports;

public sealed record PayrollPrintSummary(string Scope, PayrollMonth Month, string Search, string Department, int WorkerCount, decimal Total, long[] ReceiptIds)
{
    /// <summary>
    /// The Work*Ids arrays default to empty rather than null, so a summary built without them can
    /// still be enumerated.
    /// </summary>
    public long[] WorkUniformIds { get; init; } = Array.Empty<long>();
    public long[] WorkPunishmentIds { get; init; } = Array.Empty<long>();
    public long[] WorkAdvanceIds { get; init; } = Array.Empty<long>();
    public long[] WorkTaxIds { get; init; } = Array.Empty<long>();
    public long[] WorkSupportIds { get; init; } = Array.Empty<long>();
    public long[] WorkBonusIds { get; init; } = Array.Empty<long>();
    public long[] WorkRewardIds { get; init; } = Array.Empty<long>();
    public long[] WorkContributionIds { get; init; } = Array.Empty<long>();
    public decimal WorkUniformPrice { get; init; }
    public decimal WorkPunishmentPrice { get; init; }
    public decimal WorkAdvancePrice { get; init; }
    public decimal WorkTaxPrice { get; init; }
    public decimal WorkSupportPrice { get; init; }
    public decimal WorkBonusPrice { get; init; }
    public decimal WorkRewardPrice { get; init; }
    public decimal SocialInsurancePrice { get; init; }
    public decimal TradeUnionPrice { get; init; }
    /// <summary>
    /// Computed on each read: supports, bonuses and rewards add to Total, and the other seven
    /// amounts subtract. For example, Total 1000, support 50, bonus 20, uniform 30, advance 100,
    /// tax 40, social insurance 80 and trade union 10 gives 1070 - 260 = 810; the result can go
    /// negative.
    /// </summary>
    public decimal NetTotal => Total + WorkSupportPrice + WorkBonusPrice + WorkRewardPrice - WorkUniformPrice - WorkPunishmentPrice - WorkAdvancePrice - WorkTaxPrice - SocialInsurancePrice - TradeUnionPrice;
}

/// <summary>
/// ConsumesCache is false unless passed.
/// </summary>
public sealed record PayrollPrintJob(
    Guid Id,
    PayrollPrintSummary Summary,
    string PdfPath,
    string ArchivePath,
    PayrollCalculation Calculation,
    bool Ready,
    bool Acknowledged,
    bool ConsumesCache = false)
{
    /// <summary>
    /// WorkerId stays null and PrintLayout holds its type's default unless set in an initializer or
    /// a with-expression.
    /// </summary>
    public long? WorkerId { get; init; }
    public PayrollPrintLayout PrintLayout { get; init; }
}
