/*
 * Holds one attendance trace as an immutable record whose values are set at construction or
 * through with-expressions and serialize with System.Text.Json. Unset members take defaults rather
 * than null, so a new instance already reads as revision 1 with empty strings, empty arrays and
 * fixed starting outcome, location and server-call values.
 */
using System;
using System.Text.Json.Serialization;

namespace CymeLio.Core.Models;

public sealed record AttendanceTrace
{
    /// <summary>
    /// Only these two members skip null here, so a null id is left out of written JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? FactoryId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? SourceDatabaseId { get; init; }

    public Guid Id { get; init; }
    public int Revision { get; init; } = 1;
    public string SessionId { get; init; } = "";
    public string AppSessionId { get; init; } = "";
    public string RequestId { get; init; } = "";
    public string CorrelationId { get; init; } = "";
    public string Operation { get; init; } = "";
    public string Application { get; init; } = "Mobile";
    public DeviceContext Device { get; init; }
        = new("", "", "", "");
    public long ActorId { get; init; }
    public string ActorAccount { get; init; } = "";
    public string ActorName { get; init; } = "";
    public DateTime StartedAt { get; init; }
    public DateTime RecordedAt { get; init; }
    public DateTime? FinishedAt { get; init; }
    public double? DurationMs { get; init; }
    public double? WallDurationMs { get; init; }
    public bool ClockChanged { get; init; }
    public string Outcome { get; init; } = "CommittedPendingTiming";
    public string ProcessingLocation { get; init; } = "Client.Local";
    public string BusinessServerCall { get; init; } = "NotCalled";
    public string RequestBody { get; init; } = "";
    public string ResponseBody { get; init; } = "";
    /// <summary>
    /// Record equality compares these arrays by reference, and with-expressions share the same
    /// array instances, so traces with equal contents in separate arrays are not equal.
    /// </summary>
    public AttendanceReceiptSnapshot[] Receipts { get; init; } = [];
    public TraceStep[] Steps { get; init; } = [];
}
