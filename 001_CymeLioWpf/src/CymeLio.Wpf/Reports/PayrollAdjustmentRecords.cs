/*
 * Four immutable payroll adjustment records share one shape: worker, factory, date, amount, a note
 * (a kind for contributions) and an integer done flag. Each adds an init-only pending flag and two
 * computed display strings.
 */
using System;

namespace CymeLio.Wpf.Reports;

/// <summary>
/// Bản ghi phụ cấp.
/// </summary>
public sealed record PayrollSupport(
    long      Id,
    long      WorkerId,
    long      FactoryId,
    DateOnly  Date,
    long      Price,
    string    Note,
    int       IsDone
)
{
    /// <summary>
    /// Not in the positional constructor, so it is set by an initializer or with-expression, yet
    /// record equality still compares it.
    /// </summary>
    public bool PendingCalculation { get; init; }
    /// <summary>
    /// FactoryId 7 gives "X7".
    /// </summary>
    public string FactoryCode => "X" + FactoryId;
    /// <summary>
    /// IsDone is checked first, so IsDone 1 shows the done text even when pending; any other value,
    /// such as 0 or 2, falls to the pending check.
    /// </summary>
    public string StatusText => IsDone == 1 ? "Đã tính lương" : (PendingCalculation ? "Chờ xác nhận" : "Mới");
}

/// <summary>
/// Bản ghi thưởng.
/// </summary>
public sealed record PayrollBonus(
    long      Id,
    long      WorkerId,
    long      FactoryId,
    DateOnly  Date,
    long      Price,
    string    Note,
    int       IsDone
)
{
    public bool PendingCalculation { get; init; }
    public string FactoryCode => "X" + FactoryId;
    public string StatusText => IsDone == 1 ? "Đã tính lương" : (PendingCalculation ? "Chờ xác nhận" : "Mới");
}

/// <summary>
/// Bản ghi khen thưởng.
/// </summary>
public sealed record PayrollReward(
    long      Id,
    long      WorkerId,
    long      FactoryId,
    DateOnly  Date,
    long      Price,
    string    Note,
    int       IsDone
)
{
    public bool PendingCalculation { get; init; }
    public string FactoryCode => "X" + FactoryId;
    public string StatusText => IsDone == 1 ? "Đã tính lương" : (PendingCalculation ? "Chờ xác nhận" : "Mới");
}

/// <summary>
/// Bản ghi xã hội.
/// </summary>
public sealed record PayrollContribution(
    long      Id,
    long      WorkerId,
    long      FactoryId,
    DateOnly  Date,
    long      Price,
    string    Kind,
    int       IsDone
)
{
    public bool PendingCalculation { get; init; }
    public string FactoryCode => "X" + FactoryId;
    /// <summary>
    /// Same precedence: IsDone 1 overrides pending.
    /// </summary>
    public string StatusText => IsDone == 1 ? "Đã tính lương" : (PendingCalculation ? "Chờ xác nhận" : "Mới");
}
