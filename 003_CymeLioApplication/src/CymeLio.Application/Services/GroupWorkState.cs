/*
 * Immutable snapshots of a worker group and its members, with counts derived from each member's
 * eligibility and working flags. The group's Metadata line is built from those counts.
 */
using CymeLio.Application.Services;

namespace CymeLio.Application.Services;

public sealed record GroupWorkState(
    long GroupId,
    string Code,
    string Name,
    bool IsActive,
    GroupMemberWorkState[] Members)
{
    public int ActiveCount =>
        Members.Count(member => member.IsEligible && member.IsWorking);

    public int PausedCount =>
        Members.Count(member => member.IsEligible && !member.IsWorking);

    public int UnavailableCount =>
        Members.Count(member => !member.IsEligible);

    /// <summary>
    /// Example: 3 active, 1 paused and 0 unavailable gives "3 đang làm · 1 tạm nghỉ". The third
    /// segment appears only when UnavailableCount is above zero.
    /// </summary>
    public string Metadata =>
        $"{ActiveCount} đang làm · {PausedCount} tạm nghỉ" +
        (UnavailableCount > 0 ? $" · {UnavailableCount} không đủ điều kiện" : "");
}

public sealed record GroupMemberWorkState(
    long Id,
    string Code,
    string Name,
    bool IsEligible,
    bool IsWorking,
    DateTime? ReturnsAt,
    string UnavailableReason);
