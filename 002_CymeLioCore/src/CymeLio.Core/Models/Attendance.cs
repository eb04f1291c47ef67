/*
 * Immutable records carry behavior-trace steps, attendance receipt snapshots and their receipt
 * lines, and System.Text.Json serializes them.
 */
using System.Text.Json.Serialization;

namespace CymeLio.Core.Models;

/// <summary>One behavior-trace step. Immutable.</summary>
public sealed record TraceStep(int Sequence, string Name, string Location,
    DateTime Time, double ElapsedMs, string Outcome, string Detail);

/// <summary>A snapshot of a worker's receipt.</summary>
public sealed record AttendanceReceiptSnapshot(
    long Id,
    long WorkerId,
    string WorkerCode,
    string WorkerName,
    string Department,
    string Machine,
    string Serial,
    long GroupId,
    bool Deleted,
    decimal Total,
    string Note,
    string? Description,
    AttendanceReceiptLine[]? Lines);

/// <summary>A receipt row.</summary>
public sealed record AttendanceReceiptLine(
    long ProductId,
    string ProductName,
    decimal Quantity,
    decimal UnitPrice,
    decimal Amount)
{
    /// <summary>
    /// System.Text.Json leaves Unit out of the output when it is null. Unit is an init-only
    /// property outside the positional constructor, so callers set it with an object initializer.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Unit { get; init; }
}
