/*
 * Defines the JSON shapes for sending batches of client audit items from one source device, for
 * the receipt with per-item acknowledgements, and for cursor-paged reads of stored rows. A
 * source-generated serializer context writes camelCase property names and matches names
 * case-insensitively when reading, with batch, receipt and page as its registered root types.
 */
using System;
using System.Text.Json;
using CymeLio.Core.Models;

namespace CymeLio.Tracking.Contracts;

public sealed class ClientAuditBatch
{
    public string SourceDeviceId { get; set; } = "";
    /// <summary>
    /// Defaults to an empty array, so a batch built without items serializes as an empty list
    /// rather than null.
    /// </summary>
    public ClientAuditItem[] Items { get; set; } = [];
}

public sealed class ClientAuditAck
{
    public Guid Id { get; set; }
    public string? Error { get; set; }
}

public sealed class ClientAuditReceipt
{
    public int Received { get; set; }
    public string? Message { get; set; }
    public ClientAuditAck[] Acknowledgements { get; set; } = [];
}

public sealed class ClientAuditPage
{
    public ClientAuditRow[] Items { get; set; } = [];
    /// <summary>
    /// Nullable, so a page can carry no cursor at all; its type matches the long row Id.
    /// </summary>
    public long? NextCursor { get; set; }
}

public sealed class ClientAuditRow
{
    public long Id { get; set; }
    public DateTime ReceivedAt { get; set; }
    public string SourceDeviceId { get; set; } = "";
    /// <summary>
    /// null! only silences the nullable warning, so Envelope stays null until it is assigned or
    /// read from JSON.
    /// </summary>
    public TrackingEnvelope Envelope { get; set; } = null!;
}

public sealed class ClientAuditItem
{
    public Guid Id { get; set; }
    public string StationId { get; set; } = "";
    public string Payload { get; set; } = "";
}

public sealed class TrackingEnvelope
{
    /// <summary>
    /// Each part is nullable, so one envelope may carry any combination of the three, including
    /// none.
    /// </summary>
    public AuditEntry? AuditEntry { get; set; }
    public ErrorIssue? ErrorIssue { get; set; }
    public DataLoadTiming? DataLoadTiming { get; set; }
}

[System.Text.Json.Serialization.JsonSourceGenerationOptions(
    PropertyNamingPolicy = System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase,
    PropertyNameCaseInsensitive = true)]
[System.Text.Json.Serialization.JsonSerializable(typeof(ClientAuditBatch))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ClientAuditReceipt))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ClientAuditPage))]
public partial class ClientAuditJson : System.Text.Json.Serialization.JsonSerializerContext;
