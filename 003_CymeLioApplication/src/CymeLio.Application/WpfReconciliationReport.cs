/*
 * Immutable closed reconciliation for one business date, holding its closing time, an optional
 * closer and its per-item lines.
 */
namespace CymeLio.Application;

public sealed record WpfReconciliationReport(
    long Id,
    string Code,
    DateOnly BusinessDate,
    DateTimeOffset ClosedAt,
    string? ClosedBy,
    WpfReconciliationLine[] Lines);
