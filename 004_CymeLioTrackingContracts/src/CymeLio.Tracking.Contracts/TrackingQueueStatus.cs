/*
 * Counts of pending and quarantined items, plus the oldest pending timestamp.
 */
namespace CymeLio.Tracking.Contracts;

public sealed record TrackingQueueStatus(long Pending, long Quarantined, DateTime? OldestPendingAt, long PendingDeliveryReports = 0);
