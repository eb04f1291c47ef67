/*
 * Immutable input for recording attendance: the chosen workers, group, machine and serial, plus
 * quantity lines pairing a work id with a number. The optional expectation fields drop out of JSON
 * output when they are null, so a payload without them stays unchanged.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;

namespace CymeLio.Application;

public sealed record AttendanceInput(
    MenuId MenuId,
    long[] WorkerIds,
    long WorkerGroupId,
    long MachineId,
    long SerialId,
    IReadOnlyList<AttendanceQuantity> Lines,
    string Note,
    string Description,
    long[]? ExpectedWorkerIds = null)
{
    public long[]? SortingWorkIds { get; init; }
    /// <summary>
    /// The flag is written only when true, because the default false is skipped during
    /// serialization.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool RequireGroupReceipt { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AttendanceSavedLine[]? ExpectedLines { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? ExpectedDayRemovalSupport { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? ExpectedNightRemovalSupport { get; init; }
}

public sealed record AttendanceQuantity(long WorkId, decimal Number);
