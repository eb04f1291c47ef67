/*
 * Defines the client-audit wire records (an upload batch, the receipt returned for it, and one
 * page of details) and registers all three with a source-generated JSON context, so they serialize
 * without runtime reflection.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using CymeLio.Core.Models;

namespace CymeLio.Tracking.Contracts;

/// <summary>
/// TtdWorkerIds and Workers are nullable, so a batch may carry details alone.
/// </summary>
public sealed record ClientAuditBatch(
    IReadOnlyList<WorkDataDetail> Details,
    IReadOnlyList<int>? TtdWorkerIds,
    IReadOnlyList<Worker>? Workers);

public sealed record ClientAuditReceipt(int GenerationId, string ManifestHash, int RowsSent);

/// <summary>
/// HasMore is sent as its own field rather than computed from Offset, Limit and Total.
/// </summary>
public sealed record ClientAuditPage(
    IReadOnlyList<WorkDataDetail> Items,
    int Offset,
    int Limit,
    int Total,
    bool HasMore);

/// <summary>
/// AOT-safe System.Text.Json wire format for the client audit contracts,
/// using camel-case property names read case-insensitively.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(ClientAuditBatch))]
[JsonSerializable(typeof(ClientAuditReceipt))]
[JsonSerializable(typeof(ClientAuditPage))]
public partial class ClientAuditJson : JsonSerializerContext;
