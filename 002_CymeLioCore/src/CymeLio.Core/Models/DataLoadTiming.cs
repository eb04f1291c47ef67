using System;
using System.Text.Json.Serialization;

namespace CymeLio.Core.Models;

/// <summary>
/// One validated MAUI page/API timing sample. Mobile clients are allowed to write only this shape.
/// </summary>
public sealed record DataLoadTiming(
    Guid Id,
    DateTime Time,
    string Operation,
    string Stage,
    double DurationMs,
    string Outcome,
    DeviceContext Device)
{
    /// <summary>
    /// Factory selector supplied by the navigation JWT. Never trusted from a mobile body.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? FactoryId { get; init; }

    /// <summary>
    /// Stable central source database; null is reserved for the fail-closed central/demo database.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? SourceDatabaseId { get; init; }

    /// <summary>Server-generated process/client session principal; never accepted from a mobile body.</summary>
    public string ServerSessionId { get; init; } = string.Empty;

    /// <summary>Server-derived authenticated application.</summary>
    public string Application { get; init; } = "Mobile";

    /// <summary>Server-derived timing origin, independent of the proxied authenticated application.</summary>
    public string OriginApplication { get; init; } = "Mobile";

    /// <summary>JWT user id.</summary>
    public long UserId { get; init; }

    public string UserName { get; init; } = string.Empty;

    /// <summary>Username+factory audit key shared with login, session, and API audit rows.</summary>
    public string AccountName { get; init; } = string.Empty;

    /// <summary>MAUI authentication-token principal; absent for pre-login timings.</summary>
    public string SessionId { get; init; } = string.Empty;

    /// <summary>Operating user's mobile application/UI session id.</summary>
    public string AppSessionId { get; init; } = string.Empty;

    /// <summary>Cross-application workflow id.</summary>
    public string CorrelationId { get; init; } = string.Empty;

    /// <summary>Mobile API request id.</summary>
    public string RequestId { get; init; } = string.Empty;

    /// <summary>Records represented by the user-visible operation. Null remains unknown, not zero.</summary>
    public int? RecordCount { get; init; }

    /// <summary>Server-observed HTTP response status for API operations.</summary>
    public int? StatusCode { get; init; }

    /// <summary>Server-side work only. Distinct from network-inclusive DurationMs.</summary>
    public double? ServerDurationMs { get; init; }
}
