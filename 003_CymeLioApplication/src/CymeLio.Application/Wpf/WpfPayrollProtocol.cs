/*
 * Defines immutable message records that are serialized to JSON. A payroll calculation carries a
 * request id, bundle id, receipt ids, a PDF SHA-256 hash and up to eight optional work-item id
 * lists. An acknowledgement repeats those fields, while only the calculation adds scope,
 * fingerprint, printed worker ids and part id. A release request is paired with a reply that holds
 * a flag. Optional members are init-only and left out of serialized output when null, so a sender
 * sets only the lists it has.
 */
using System;
using System.Text.Json.Serialization;

namespace CymeLio.Application;

public sealed record WpfPayrollCalculation(
    Guid RequestId,
    string BundleId,
    string Scope,
    string Fingerprint,
    long[] ReceiptIds,
    string PdfSha256)
{
    /// <summary>
    /// A null value drops the property when writing, but an empty array is still written as [].
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long[]? WorkUniformIds { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long[]? WorkPunishmentIds { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long[]? WorkAdvanceIds { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long[]? WorkTaxIds { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long[]? WorkSupportIds { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long[]? WorkBonusIds { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long[]? WorkRewardIds { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long[]? WorkContributionIds { get; init; }

    /// <summary>
    /// Appears only on the calculation, with no counterpart on the acknowledgement.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long[]? PrintedWorkerIds { get; init; }

    /// <summary>
    /// Nullable, so an unset part is omitted rather than written as 0.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? PartId { get; init; }
}

public sealed record WpfPayrollAcknowledgement(
    Guid RequestId,
    string BundleId,
    long[] ReceiptIds,
    string PdfSha256)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long[]? WorkUniformIds { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long[]? WorkPunishmentIds { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long[]? WorkAdvanceIds { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long[]? WorkTaxIds { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long[]? WorkSupportIds { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long[]? WorkBonusIds { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long[]? WorkRewardIds { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long[]? WorkContributionIds { get; init; }
}

/// <summary>
/// BundleId is a Guid here, whereas both payroll records hold it as a string.
/// </summary>
public sealed record WpfReleaseReport(Guid BundleId);

public sealed record WpfReportReleased(Guid BundleId, bool Released);
