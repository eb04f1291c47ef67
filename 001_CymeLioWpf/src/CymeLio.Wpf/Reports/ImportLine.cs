/*
 * Holds one imported item's id, code, name and quantity for reports.
 */
namespace CymeLio.Wpf.Reports;

public sealed record ImportLine(long Id, string Code, string Name, decimal Quantity);
