/*
 * Four identical immutable records hold one worker's payroll entries (uniform, punishment,
 * advance, tax), each with a date, price and factory, and derive display text from the done flag.
 */
using System;

namespace CymeLio.Wpf.Reports;

public sealed record PayrollUniform(
    long Id,
    long WorkerId,
    long FactoryId,
    DateOnly Date,
    long Price,
    string? Note,
    int IsDone)
{
    /// <summary>
    /// Not part of the positional constructor, so it can only be set through an initializer or a
    /// with-expression.
    /// </summary>
    public bool PendingCalculation { get; init; }
    /// <summary>
    /// Prefixes the id with X, so FactoryId 7 gives "X7".
    /// </summary>
    public string FactoryCode => "X" + FactoryId;
    /// <summary>
    /// IsDone equal to 1 takes precedence over PendingCalculation, and any other value, such as 0
    /// or 2, falls through to the pending check.
    /// </summary>
    public string StatusText => IsDone == 1 ? "Đã trừ lương" : PendingCalculation ? "Chờ xác nhận" : "Mới";
}

public sealed record PayrollPunishment(
    long Id,
    long WorkerId,
    long FactoryId,
    DateOnly Date,
    long Price,
    string? Note,
    int IsDone)
{
    public bool PendingCalculation { get; init; }
    public string FactoryCode => "X" + FactoryId;
    public string StatusText => IsDone == 1 ? "Đã trừ lương" : PendingCalculation ? "Chờ xác nhận" : "Mới";
}

public sealed record PayrollAdvance(
    long Id,
    long WorkerId,
    long FactoryId,
    DateOnly Date,
    long Price,
    string? Note,
    int IsDone)
{
    public bool PendingCalculation { get; init; }
    public string FactoryCode => "X" + FactoryId;
    public string StatusText => IsDone == 1 ? "Đã trừ lương" : PendingCalculation ? "Chờ xác nhận" : "Mới";
}

public sealed record PayrollTax(
    long Id,
    long WorkerId,
    long FactoryId,
    DateOnly Date,
    long Price,
    string? Note,
    int IsDone)
{
    public bool PendingCalculation { get; init; }
    public string FactoryCode => "X" + FactoryId;
    public string StatusText => IsDone == 1 ? "Đã trừ lương" : PendingCalculation ? "Chờ xác nhận" : "Mới";
}
