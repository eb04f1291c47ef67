/*
 * Declares the record shapes for client audit batches, receipts and pages. Their JSON goes through
 * the source-generated ClientAuditJson context, which writes camelCase property names and matches
 * incoming names case-insensitively.
 */
using System.Text.Json.Serialization;
using CymeLio.Core.Models;

namespace CymeLio.Tracking.Contracts;

public sealed record ClientAuditBatch(string Mode, string UserId, IReadOnlyList<ClientAuditRecord> Records);

/// <summary>
/// Data and Trace default to null, so a record can be built with only its id, kind, capture time
/// and summary.
/// </summary>
public sealed record ClientAuditRecord(
    string AuditId,
    string Kind,
    DateTime CapturedAt,
    string Summary,
    ProductAuditData? Data = null,
    IReadOnlyList<TraceStep>? Trace = null);

/// <summary>
/// Accepted, Duplicates and Rejected are three separate counts, and RejectReasons is a list of
/// strings.
/// </summary>
public sealed record ClientAuditReceipt(int Accepted, int Duplicates, int Rejected, IReadOnlyList<string> RejectReasons);

public sealed record ClientAuditPage(string Mode, IReadOnlyList<ClientAuditRecord> Records);

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(ClientAuditBatch))]
[JsonSerializable(typeof(ClientAuditReceipt))]
[JsonSerializable(typeof(ClientAuditPage))]
public partial class ClientAuditJson : JsonSerializerContext;
