/*
 * Immutable report line; PayrollStatus stays null unless set by an initializer.
 */
namespace CymeLio.Application;

public sealed record ReportRow(long Id, string WorkerName, string Initials, string PartName, decimal TotalPrice, DateTime CreatedAt, string CreatedBy, int Done)
{
    public int? PayrollStatus { get; init; }
}
