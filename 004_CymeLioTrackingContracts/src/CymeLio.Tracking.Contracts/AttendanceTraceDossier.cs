/*
 * Immutable record for one attendance trace: either session may be null, while the delivery,
 * client delivery and queue status arrays start empty rather than null.
 */
using System.Text.Json.Serialization;
using CymeLio.Core.Models;

namespace CymeLio.Tracking.Contracts;

public record AttendanceTraceDossier
{
    public AttendanceSessionDetail? LocalSession { get; init; }
    public AttendanceSessionSummary? RemoteSession { get; init; }
    public DeliveryRecord[] DeliveryRecords { get; init; } = [];
    public ClientDeliveryRecord[] ClientDeliveryRecords { get; init; } = [];
    public TrackingQueueStatus[] QueueStatuses { get; init; } = [];
}
