/*
 * Immutable records for error-tracking and audit results: reviewed errors pair an ErrorIssue with
 * review and lifecycle fields, statistics combine summary counts with paged items, and important
 * actions label an AuditEntry.
 */
namespace CymeLio.Tracking.Contracts;

/// <summary>
/// Only Error, Severity, Assessment and SuggestedCause must be given; Status starts as "New",
/// SeveritySource as "Automatic", the other text fields as empty and ResolvedAt as null.
/// </summary>
public sealed record ReviewedError(
    CymeLio.Core.Models.ErrorIssue Error,
    string Severity,
    string Assessment,
    string SuggestedCause,
    string Status = "New",
    string RootCause = "",
    string Resolution = "",
    string FixedVersion = "",
    DateTime? ResolvedAt = null,
    string SeveritySource = "Automatic"
);

public sealed record ErrorSummary(long Total, long Open, long Critical, long High, long Resolved, long Ignored);

public sealed record ErrorStatistics(ErrorSummary Summary, ReviewedError[] Items, long Matching, int Page, int PageSize);

public sealed record ImportantAction(CymeLio.Core.Models.AuditEntry Event, string Category, string Title, string Summary);

public sealed record ActionSummary(long Total, long Products, long WorkerDepartments, long Failed);
