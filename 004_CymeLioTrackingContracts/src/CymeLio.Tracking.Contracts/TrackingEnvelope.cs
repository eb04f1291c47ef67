namespace CymeLio.Tracking.Contracts;

using CymeLio.Core.Models;

/// <summary>
///     Cung cấp TrackingEnvelope cho CymeLio.Tracking.Contracts.
/// </summary>
public sealed record TrackingEnvelope(
    AuditEntry Event,
    ErrorIssue Error,
    DataLoadTiming? Timing = null);
