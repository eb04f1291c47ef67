namespace CymeLio.Wpf.Reports;

/// <summary>One line of a receipt.</summary>
public sealed record PayrollLine(long Id, string ProductCode, string ProductName,
    decimal Quantity, decimal UnitPrice, decimal Amount);
