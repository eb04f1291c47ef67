/*
 * Immutable records carry client audit items sent in batches, the receipts returned for those
 * batches, and cursor-paged result rows.
 */
namespace CymeLio.Tracking.Contracts;

public sealed record ClientAuditItem(Guid EventId, string Sha256, string Payload);

public sealed record ClientAuditBatch(string RequestId, ClientAuditItem[] Items);

public sealed record ClientAuditReceipt(int Accepted, string RequestId, ClientAuditAck[] Items);

public sealed record ClientAuditPage(ClientAuditRow[] Items, long? NextCursor);
