/*
 * Defines an immutable row of text fields; only Kind and Context are required.
 */
namespace CymeLio.Wpf.ViewModels;

/// <summary>
/// Fields left out become empty strings, not null, so readers need no null checks.
/// </summary>
public sealed record MonthlyAttendanceRow(
    string Kind, string Context, string Index = "",
    string Code = "", string Name = "", string Quantity = "",
    string UnitPrice = "", string Amount = "", string FactoryCode = "");
