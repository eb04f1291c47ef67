/*
 * Immutable per-item reconciliation row; Difference is stored as passed in and is not computed
 * here from Produced and Imported.
 */
namespace CymeLio.Application;

public sealed record WpfReconciliationLine(
    long Id,
    string Code,
    string Name,
    decimal Produced,
    decimal Imported,
    decimal Difference);
