/*
 * Defines the JSON contracts of the tracking service: batch metadata and receipts for writes,
 * paged action, error and attendance-session listings, error review and statistics, performance
 * samples, per-session trace dossiers, login, delivery records and queue status. The types are
 * plain property bags or positional records whose initializers give non-nullable members a value,
 * so a newly constructed instance needs no further setup to serialize. The TrackingJson context at
 * the end generates serialization metadata at compile time for the listed root types. It writes
 * compact camelCase JSON and matches property names case-insensitively when reading; nested types
 * such as DossierSection are handled through the properties of those roots.
 */
using System.Text.Json.Serialization;
using CymeLio.Core.Models;

namespace CymeLio.Tracking.Contracts;
/// <summary>
/// Request-level metadata for every persisted batch.
/// Distinguishes normal sync writes from backfill, server migration, imports, and editor collections.
/// </summary>
public sealed class TrackingBatch
{
    /// <summary>
    /// Each new instance gets a fresh GUID in "D" format (hex digits in hyphenated groups, 36
    /// characters), so a batch has an id even when the sender supplies none; an id present in the
    /// JSON overwrites it after construction.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("D");
    /// <summary>
    /// Only batches that are not normal sync writes need to set Source, because every other case
    /// starts from this default.
    /// </summary>
    public string Source { get; set; } = "sync";
    public string? Employee { get; set; }
    public string? Client { get; set; }
    public string? SourceServer { get; set; }
    /// <summary>
    /// The Original* timestamps are nullable, so a batch with no earlier creation or update time
    /// carries null rather than DateTime.MinValue.
    /// </summary>
    public DateTime? OriginalCreatedAt { get; set; }
    public DateTime? OriginalUpdatedAt { get; set; }
}

/// <summary>
/// Carries a snapshot id, a version, a count of changed actions and a kind string that stays "full"
/// unless the producer sets another value.
/// </summary>
public sealed class TrackingReceipt
{
    public long SnapshotId { get; set; }
    public long Version { get; set; }
    public int ChangedActions { get; set; }
    public string Type { get; set; } = "full";
}

/// <summary>
/// Complete data package: current action table, optional error list, and pagination metadata.
/// </summary>
public sealed class TrackingEnvelope
{
    /// <summary>
    /// Actions starts as an empty list, so a response without actions is written as an empty array,
    /// while Errors is written as null unless it is populated.
    /// </summary>
    public List<AuditEntry> Actions { get; set; } = [];
    public List<ErrorIssue>? Errors { get; set; }
    /// <summary>
    /// Paging here is by page number and page size, unlike AuditPage and ErrorPage, which use
    /// offset and limit; ActionTotal is also an int while those totals are long.
    /// </summary>
    public int ActionPage { get; set; }
    public int ActionPageSize { get; set; }
    public int ActionTotal { get; set; }
}

/// <summary>
/// Offset-based page of audit entries whose Total is carried as a long, separately from however
/// many entries Actions holds.
/// </summary>
public sealed class AuditPage
{
    public List<AuditEntry> Actions { get; set; } = [];
    public long Total { get; set; }
    public int Offset { get; set; }
    public int Limit { get; set; }
}

/// <summary>
/// As a positional record its properties are init-only and set through the primary constructor,
/// which the generated serializer also uses when it reads an ErrorPage.
/// </summary>
public sealed record ErrorPage(
    ErrorIssue[] Errors,
    long Total,
    int Offset,
    int Limit);

/// <summary>
/// Pairs one ErrorIssue with related audit entries and an instructions string, plus review fields;
/// code that constructs it without the optional arguments gets "New", "Medium", "Automatic", empty
/// strings and a null ResolvedAt.
/// </summary>
public sealed record ErrorBundle(
    ErrorIssue Error,
    AuditEntry[] Actions,
    string Instructions,
    string Status = "New",
    string Resolution = "",
    string Severity = "Medium",
    string Assessment = "",
    string SuggestedCause = "",
    string RootCause = "",
    string FixedVersion = "",
    DateTime? ResolvedAt = null,
    string SeveritySource = "Automatic");

/// <summary>
/// Status and Resolution always hold a value ("New" and empty) even when the body omits them,
/// whereas the other fields are nullable, so an omitted field (null) can be told apart from one
/// sent as an empty string.
/// </summary>
public sealed class ErrorUpdate
{
    public string Status { get; set; } = "New";
    public string Resolution { get; set; } = "";
    public string? Severity { get; set; }
    public string? Assessment { get; set; }
    public string? SuggestedCause { get; set; }
    public string? RootCause { get; set; }
    public string? FixedVersion { get; set; }
    /// <summary>
    /// ResolvedAt is a string here, unlike the DateTime? in ErrorBundle and ReviewedError, so any
    /// conversion to a date happens wherever the update is consumed.
    /// </summary>
    public string? ResolvedAt { get; set; }
    public string? SeveritySource { get; set; }
}

public sealed class ErrorStatistics
{
    /// <summary>
    /// The counters group errors by kind, by review status, by severity and by severity source;
    /// nothing in this type checks that a group adds up to Total.
    /// </summary>
    public int Phase { get; set; }
    public int Total { get; set; }
    public int Errors { get; set; }
    public int Warnings { get; set; }
    public int ScreenFailures { get; set; }
    public int ScreenFailureWarnings { get; set; }
    public int New { get; set; }
    public int Acknowledged { get; set; }
    public int InProgress { get; set; }
    public int Resolved { get; set; }
    public int WontFix { get; set; }
    public int Critical { get; set; }
    public int High { get; set; }
    public int Medium { get; set; }
    public int Low { get; set; }
    public int AutomaticSeverity { get; set; }
    public int ManualSeverity { get; set; }
    public int Unassessed { get; set; }
    public int ClientsAffected { get; set; }
}

public sealed class ActionStatistics
{
    /// <summary>
    /// Flat counters with no logic of their own; whoever fills them decides how screens, buttons
    /// and flagged actions relate to Total.
    /// </summary>
    public int Total { get; set; }
    public int Screens { get; set; }
    public int Buttons { get; set; }
    public int FlaggedActions { get; set; }
    public int FlaggedButtons { get; set; }
    public int ClientsAffected { get; set; }
}

public sealed class ReviewedError
{
    /// <summary>
    /// The null! initializer only suppresses the nullable warning; an instance built without
    /// setting Issue holds null and serializes it as null, so creators must set it.
    /// </summary>
    public CymeLio.Core.Models.ErrorIssue Issue { get; init; } = null!;
    public string Status { get; init; } = "New";
    public string Resolution { get; init; } = "";
    public string Severity { get; init; } = "Medium";
    public string SeveritySource { get; init; } = "Automatic";
    public string Assessment { get; init; } = "";
    public string SuggestedCause { get; init; } = "";
    public string RootCause { get; init; } = "";
    public string FixedVersion { get; init; } = "";
    public DateTime? ResolvedAt { get; init; }
    /// <summary>
    /// Every property is init-only, so a ReviewedError is fixed once constructed; FirstSeen and
    /// LastSeen are preformatted strings rather than dates.
    /// </summary>
    public int Occurrences { get; init; }
    public string FirstSeen { get; init; } = "";
    public string LastSeen { get; init; } = "";
}

public sealed class PerformanceReport
{
    /// <summary>
    /// Samples is created by its initializer, so a report always has a samples object unless one is
    /// explicitly replaced with null.
    /// </summary>
    public PerformanceSamples Samples { get; set; } = new();
    public Employee[] Employees { get; set; } = [];
}

public sealed class PerformanceSamples
{
    /// <summary>
    /// The units live only in the property names, and the camelCase policy keeps them in the JSON,
    /// for example GpuMemoryUsedGb becomes "gpuMemoryUsedGb"; FanRpm holds strings, so readings
    /// pass through as text.
    /// </summary>
    public double TemperatureCelsius { get; set; }
    public int RemainingMilliampHours { get; set; }
    public int FullMilliampHours { get; set; }
    public int GpuLoadPercentage { get; set; }
    public float GpuMemoryUsedGb { get; set; }
    public float GpuMemoryTotalGb { get; set; }
    public float[] NetworkReceiveMegabytesPerSecond { get; set; } = [];
    public float[] NetworkTransmitMegabytesPerSecond { get; set; } = [];
    public string[] FanRpm { get; set; } = [];
}

/// <summary>
/// Offset/limit page of sessions whose Sessions array starts empty, so an empty page serializes as
/// [] instead of null.
/// </summary>
public sealed class AttendanceSessionPage { public AttendanceSessionDetail[] Sessions { get; set; } = []; public long Total { get; set; } public int Limit { get; set; } public int Offset { get; set; } }
/// <summary>
/// Session times are strings; CloseMode defaults to "live", ClosedAt, the captured action ids and
/// First/Last are nullable, and Postures and Errors start as empty arrays so they never serialize
/// as null.
/// </summary>
public sealed class AttendanceSessionDetail { public string Id { get; set; } = ""; public string? Employee { get; set; } public string? Client { get; set; } public string StartedAt { get; set; } = ""; public string? ClosedAt { get; set; } public int Phase { get; set; } public string? ReopenReason { get; set; } public string? EndReason { get; set; } public string? Condition { get; set; } public long? CapturedActionId { get; set; } public long? CapturedActionMax { get; set; } public string CloseMode { get; set; } = "live"; public AuditEntry? First { get; set; } public AuditEntry? Last { get; set; } public int ActionCount { get; set; } public string[] Postures { get; set; } = []; public ErrorIssue[] Errors { get; set; } = []; }

/// <summary>
/// Server-rendered dossier for one timing session. Every numeric proof section degrades
/// independently (Available=false) instead of failing the dossier. All times are UTC.
/// </summary>
public sealed class AttendanceTraceDossier
{
    /// <summary>
    /// Every section is created by its initializer, and because DossierSection.Available defaults
    /// to false, a freshly built dossier has all sections present and each one reads as unavailable
    /// until it is filled in.
    /// </summary>
    public DossierGeneration Generated { get; set; } = new();
    /// <summary>
    /// View defaults to "v1" and SessionId to an empty string, so both are always present in the
    /// output.
    /// </summary>
    public string View { get; set; } = "v1";
    public string SessionId { get; set; } = "";
    /// <summary>SHA-256 over the source-of-truth numeric evidence the dossier rendered from.</summary>
    public string Fingerprint { get; set; } = "";
    public DossierScan[] Scans { get; set; } = [];
    public DossierSection Timing { get; set; } = new();
    public DossierSection Proof { get; set; } = new();
    public DossierSection Windows { get; set; } = new();
    public DossierSection SourceGaps { get; set; } = new();
    public DossierSection Boundaries { get; set; } = new();
    public DossierSection Durations { get; set; } = new();
    public DossierSection Screens { get; set; } = new();
    public DossierSection Buttons { get; set; } = new();
    public DossierSection Navigation { get; set; } = new();
    public DossierSection Replay { get; set; } = new();
    public DossierSection Postures { get; set; } = new();
    public DossierSection Responsibility { get; set; } = new();
    public DossierSection Errors { get; set; } = new();
    public DossierSection Source { get; set; } = new();
    public DossierSection Completeness { get; set; } = new();
    public DossierSection Intervals { get; set; } = new();
    public DossierSection Neighbours { get; set; } = new();
}

public sealed class DossierGeneration
{
    /// <summary>
    /// Generation metadata is kept as strings; Language defaults to "en".
    /// </summary>
    public string At { get; set; } = "";
    public string Language { get; set; } = "en";
    public string Summary { get; set; } = "";
    public string Semantics { get; set; } = "";
    public string TimeSource { get; set; } = "";
}

public sealed class DossierScan
{
    public string Layer { get; set; } = "";
    public string ScanVersion { get; set; } = "";
    /// <summary>
    /// RelationCount and Pending are 64-bit counts, while Commitment is text, the same field name
    /// each DossierSection carries.
    /// </summary>
    public long RelationCount { get; set; }
    public long Pending { get; set; }
    public string Commitment { get; set; } = "";
}

public sealed class DossierAction
{
    public long Id { get; set; }
    public string Time { get; set; } = "";
    public string Label { get; set; } = "";
    /// <summary>
    /// Stage is nullable, so an action without a stage is written as null rather than 0.
    /// </summary>
    public int? Stage { get; set; }
    public string PlatformType { get; set; } = "";
}

public sealed class DossierContributor
{
    public string Actor { get; set; } = "";
    /// <summary>
    /// Weight is a string, so an already formatted value is passed through unchanged.
    /// </summary>
    public string Weight { get; set; } = "";
}

/// <summary>
/// One dossier section. Empty by absence: no *View row -> Available=false with a reason.
/// Never a row of zeros pretending to be evidence.
/// </summary>
public sealed class DossierSection
{
    /// <summary>
    /// With Available false and every other field an empty string or empty list, a section that is
    /// never populated serializes as unavailable with blank values, not as numeric zeros.
    /// </summary>
    public bool Available { get; set; }
    public string Reason { get; set; } = "";
    public string Scan { get; set; } = "";
    public string Commitment { get; set; } = "";
    /// <summary>
    /// Every measurement field is a string, so figures arrive preformatted and an empty string, not
    /// 0, marks a value that was never set.
    /// </summary>
    public string Class { get; set; } = "";
    public string Confidence { get; set; } = "";
    public string Provenance { get; set; } = "";
    public string Theoretical { get; set; } = "";
    public string Observed { get; set; } = "";
    public string Conservative { get; set; } = "";
    public string Accounted { get; set; } = "";
    public string Uncovered { get; set; } = "";
    public string RecordedActive { get; set; } = "";
    public string RecordedSubmergedLow { get; set; } = "";
    public string RecordedYield { get; set; } = "";
    public string UnattributedGap { get; set; } = "";
    public string Composition { get; set; } = "";
    public List<DossierAction> Actions { get; set; } = [];
    public List<DossierContributor> Contributors { get; set; } = [];
    // Section-specific, clearly named scalars/sets:
    public string LowStarts { get; set; } = "";
    public string LowEnds { get; set; } = "";
    public string LowReopens { get; set; } = "";
    /// <summary>
    /// Units in names survive serialization; MixedBaseHighMs is written as "mixedBaseHighMs".
    /// </summary>
    public string MixedBaseHighMs { get; set; } = "";
    public string HighOpen { get; set; } = "";
    public string CleanSource { get; set; } = "";
    public string CleanTarget { get; set; } = "";
    public string GapDuration { get; set; } = "";
    public string Regime { get; set; } = "";
    public string InferenceWrittenTo { get; set; } = "";
    public string Phase { get; set; } = "";
    public string Received { get; set; } = "";
    public string Sent { get; set; } = "";
    public string PhysicalAckLatency { get; set; } = "";
    public string IntermediateLatency { get; set; } = "";
    public string OpenCompletion { get; set; } = "";
    public string Percentage { get; set; } = "";
    public string QueuedLatestSent { get; set; } = "";
    public string QueueKnownMixedBase { get; set; } = "";
    public string QueueUnknown { get; set; } = "";
    public string SendRequest { get; set; } = "";
    public string NotObserved { get; set; } = "";
    public string CountingBasis { get; set; } = "";
    public string Count { get; set; } = "";
    public string CrossClient { get; set; } = "";
    public string Situation { get; set; } = "";
    public string Owner { get; set; } = "";
    public string Audience { get; set; } = "";
    public string ClosingConsequence { get; set; } = "";
    public string FirstPrecursor { get; set; } = "";
    public string DurationToOpeningBoundary { get; set; } = "";
    public string ActionSource { get; set; } = "";
    public string PresenceSource { get; set; } = "";
    public string PresenceRejected { get; set; } = "";
    public string WindowFound { get; set; } = "";
    public string WindowScan { get; set; } = "";
    public string WindowMissing { get; set; } = "";
    public string Coverage { get; set; } = "";
    /// <summary>
    /// The four Uncovered* fields are fixed thresholds, each its own property, and serialize as
    /// "uncovered0h", "uncovered10m", "uncovered30m" and "uncovered2h"; another threshold needs
    /// another property.
    /// </summary>
    public string Uncovered0h { get; set; } = "";
    public string Uncovered10m { get; set; } = "";
    public string Uncovered30m { get; set; } = "";
    public string Uncovered2h { get; set; } = "";
    public string Comparability { get; set; } = "";
    public string Prior { get; set; } = "";
    public string Later { get; set; } = "";
    public string Limitations { get; set; } = "";
}
/// <summary>
/// Both login types default their strings to empty, so a request that omits Device or Passcode
/// deserializes with empty strings rather than null.
/// </summary>
public sealed class TrackingLoginRequest { public string Device { get; set; } = ""; public string Passcode { get; set; } = ""; }
public sealed class TrackingLoginResponse { public bool Ok { get; set; } public string Role { get; set; } = ""; public string Device { get; set; } = ""; public int ExpiresIn { get; set; } }
/// <summary>
/// Unlike DeliveryRecord, this record carries the remote host and who downloaded the snapshot and
/// when; both record types are registered with the context both singly and as arrays.
/// </summary>
public sealed class ClientDeliveryRecord
{
    public long SnapshotId { get; set; }
    public long Version { get; set; }
    public string DeviceName { get; set; } = "";
    public string EmployeeName { get; set; } = "";
    public string? ClientName { get; set; }
    public string RemoteHost { get; set; } = "";
    public string ReceivedAt { get; set; } = "";
    /// <summary>
    /// DownloadedAt and DownloadedBy are nullable, so they stay null until set.
    /// </summary>
    public string? DownloadedAt { get; set; }
    public string? DownloadedBy { get; set; }
    public string? CommandId { get; set; }
}
public sealed class DeliveryRecord
{
    public long SnapshotId { get; set; }
    public long Version { get; set; }
    public string DeviceName { get; set; } = "";
    public string EmployeeName { get; set; } = "";
    /// <summary>
    /// CommandStatus is a non-null string defaulting to empty, while DeliveredAt stays null until
    /// set.
    /// </summary>
    public string CommandStatus { get; set; } = "";
    public string? DeliveredAt { get; set; }
    public string ReceivedAt { get; set; } = "";
    public string? ClientName { get; set; }
    public string? CommandId { get; set; }
}
/// <summary>
/// Collects figures for the tracking, snapshot, maintenance, retention and migration queues in one
/// object; the type only carries them and computes nothing.
/// </summary>
public sealed class TrackingQueueStatus
{
    public int Backlog { get; set; }
    public int QueueDepth { get; set; }
    public long Retained { get; set; }
    /// <summary>
    /// Names with a numeric suffix keep it in JSON, so TrackingEvents10m is written as
    /// "trackingEvents10m".
    /// </summary>
    public long TrackingEvents10m { get; set; }
    public long QueueWrites10m { get; set; }
    public int SnapshotQueueBacklog { get; set; }
    public long SnapshotRetained { get; set; }
    public long SnapshotEvents10m { get; set; }
    public long SnapshotWrites10m { get; set; }
    public int MaintenanceBacklog { get; set; }
    public long MaintenanceRetained { get; set; }
    public long MaintenanceWrites10m { get; set; }
    public long RetentionStopped { get; set; }
    /// <summary>
    /// Session, Layers and AttendanceState are non-null strings defaulting to empty, whereas
    /// OpenPhase and the LastBoundary* fields are nullable.
    /// </summary>
    public string Session { get; set; } = "";
    public string Layers { get; set; } = "";
    public string AttendanceState { get; set; } = "";
    public string? OpenPhase { get; set; }
    public string? LastBoundaryReason { get; set; }
    public string? LastBoundaryAt { get; set; }
    public long BoundaryCount { get; set; }
    /// <summary>
    /// The Last* retention, analysis and maintenance fields are nullable, so a value never recorded
    /// is written as null instead of zero.
    /// </summary>
    public string? RetentionMode { get; set; }
    public string? LastRetentionResult { get; set; }
    public string? LastRetentionAt { get; set; }
    public long? LastRetentionActions { get; set; }
    public long? LastRetentionErrors { get; set; }
    public long? LastRetentionSnapshots { get; set; }
    public long? LastRetentionCommands { get; set; }
    public long? LastRetentionSnapshotIds { get; set; }
    public long? LastRetentionCheckpoints { get; set; }
    public long? LastRetentionAttendance { get; set; }
    public long? LastAnalysisErrors { get; set; }
    public long? RemainingReanalysisErrors { get; set; }
    public long? LastMaintenanceExecuted { get; set; }
    public long? LastMaintenanceCompleted { get; set; }
    public string? LastMaintenanceResult { get; set; }
    public string? LastMaintenanceAt { get; set; }
    /// <summary>
    /// Migration counters are ints, unlike the long retained and written counters earlier in the
    /// type.
    /// </summary>
    public int MigrationDrainBacklog { get; set; }
    public int MigrationActiveQueued { get; set; }
    public int MigrationActivePromoted { get; set; }
    public int MigrationActiveFailed { get; set; }
    public int MigrationDrainFailed { get; set; }
    /// <summary>
    /// Migrations is a non-null string defaulting to empty.
    /// </summary>
    public string Migrations { get; set; } = "";
}

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, WriteIndented = false)][JsonSerializable(typeof(TrackingBatch))]
[JsonSerializable(typeof(TrackingReceipt))]
[JsonSerializable(typeof(TrackingEnvelope))]
[JsonSerializable(typeof(AuditPage))]
[JsonSerializable(typeof(ErrorPage))]
[JsonSerializable(typeof(ErrorBundle))]
[JsonSerializable(typeof(ErrorUpdate))]
[JsonSerializable(typeof(Employee[]))]
[JsonSerializable(typeof(TrackingLoginRequest))]
[JsonSerializable(typeof(TrackingLoginResponse))]
[JsonSerializable(typeof(ErrorStatistics))]
[JsonSerializable(typeof(ActionStatistics))]
[JsonSerializable(typeof(ReviewedError[]))]
[JsonSerializable(typeof(PerformanceReport))]
[JsonSerializable(typeof(PerformanceSamples))]
[JsonSerializable(typeof(AttendanceSessionPage))]
[JsonSerializable(typeof(AttendanceSessionDetail))]
[JsonSerializable(typeof(AttendanceTraceDossier))]
[JsonSerializable(typeof(DeliveryRecord))]
[JsonSerializable(typeof(DeliveryRecord[]))]
[JsonSerializable(typeof(ClientDeliveryRecord))]
[JsonSerializable(typeof(ClientDeliveryRecord[]))]
[JsonSerializable(typeof(TrackingQueueStatus))]
public partial class TrackingJson : System.Text.Json.Serialization.JsonSerializerContext;
