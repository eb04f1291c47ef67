namespace CymeLio.Wpf.Reports;

/// <summary>
/// One part on a payroll report's part picker.
/// </summary>
public sealed record ReportPart(long Id, string Name);
