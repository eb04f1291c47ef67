using System;

namespace CymeLio.Tracking.Contracts;

/// <summary>
/// A batch of audit events the client sends in one request.
///
/// The <see cref="RequestId"/> identifies one transmission and is reused
/// verbatim on retry. It differs from the per-event
/// <see cref="ClientAuditItem.EventId"/>, which identifies one event.
/// </summary>
/// <param name="RequestId">Stable across retries of the same batch.</param>
/// <param name="Items">The events.</param>
public sealed record ClientAuditBatch(string RequestId, ClientAuditItem[] Items);

/// <summary>
/// Acknowledges one event with the SHA-256 digest of what was received, so the
/// client can compare it with the digest of what it sent.
/// </summary>
public sealed record ClientAuditAck(Guid EventId, string Sha256);

/// <summary>
/// The response to an accepted batch: the protocol version, the batch's request
/// id and one acknowledgement per event.
/// </summary>
public sealed record ClientAuditReceipt(
    int ProtocolVersion,
    string RequestId,
    ClientAuditAck[] Acknowledged);

/// <summary>
/// One accepted row, as shown to an operator.
/// </summary>
public sealed record ClientAuditRow(
    long Cursor,
    DateTime ReceivedAt,
    string Kind,
    TrackingEnvelope Envelope);

/// <summary>
/// A cursor-paged read of <see cref="ClientAuditRow"/> items.
/// </summary>
public sealed record ClientAuditPage(ClientAuditRow[] Items, long? NextCursor);
