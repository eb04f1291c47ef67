/*
 * Summarizes a closed reconciliation for printing, counting lines with zero difference and
 * treating every other line as differing.
 */
using System;
using System.Linq;

namespace CymeLio.Wpf.Reports;

/// <summary>
/// Report-only aggregate of a reconciliation and its lines.
/// </summary>
public sealed record ReconciliationReport(
    long Id,
    string Code,
    DateOnly BusinessDate,
    DateTimeOffset ClosedAt,
    string ClosedBy,
    ReconciliationLine[] Lines)
{
    public long FactoryId { get; init; }

    public string FactoryName => $"Xưởng {FactoryId}";

    public int MatchingCount => Lines.Count(line => line.Matches);

    /// <summary>
    /// With 5 lines, 3 matching, this is 2; empty Lines gives 0, so Matches holds.
    /// </summary>
    public int DifferenceCount => Lines.Length - MatchingCount;

    public bool Matches => DifferenceCount == 0;
}
