/*
 * Immutable per-part report summary holding a decimal total and counts.
 */
namespace CymeLio.Application;

public sealed record DepartmentReport(long PartId, string PartName, decimal Total, int Entries, int Workers);
