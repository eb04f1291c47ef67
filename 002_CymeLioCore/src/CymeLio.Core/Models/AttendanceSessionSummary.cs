/*
 * Immutable record describing one attendance session, with its identity, user, device, timing,
 * save counts and linked IDs, shaped for System.Text.Json serialization.
 */
using System.Text.Json.Serialization;

namespace CymeLio.Core.Models;

public sealed record AttendanceSessionSummary
{
    /// <summary>
    /// When null, FactoryId is left out of the written JSON rather than written as null; other
    /// nullable members such as FinishedAt still serialize as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? FactoryId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? SourceDatabaseId { get; init; }

    public string SessionId { get; init; } = "";

    public string AppSessionId { get; init; } = "";

    /// <summary>
    /// Unless an initializer sets it, Application is "Mobile" and Status is "InProgress".
    /// </summary>
    public string Application { get; init; } = "Mobile";

    public long UserId { get; init; }

    public string AccountName { get; init; } = "";

    public string UserName { get; init; } = "";

    public DeviceContext Device { get; init; } = new("", "", "", "");

    public int MenuId { get; init; }

    public string Department { get; init; } = "";

    public DateTime StartedAt { get; init; }

    public DateTime LastActivityAt { get; init; }

    public DateTime? FinishedAt { get; init; }

    public string Status { get; init; } = "InProgress";

    public long ElapsedMs { get; init; }

    public long? TotalDurationMs { get; init; }

    public long? EntryDurationMs { get; init; }

    public long? SaveDurationMs { get; init; }

    public int SaveAttempts { get; init; }

    public int Revision { get; init; }

    /// <summary>
    /// Both ID arrays default to empty rather than null.
    /// </summary>
    public long[] WorkerIds { get; init; } = [];

    public long[] WorkDataIds { get; init; } = [];

    public long WorkGroupDataId { get; init; }

    public string Note { get; init; } = "";
}
