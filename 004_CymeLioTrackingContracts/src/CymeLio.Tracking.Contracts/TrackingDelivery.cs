/*
 * Defines the records for one tracking delivery attempt. The context holds the request id, the
 * sending device and the backlog before sending. The finished record adds status, outcome, backlog
 * after, bodies and session ids. It also adds a readable indented camel-case JSON context.
 */
using System.Text.Json;

namespace CymeLio.Tracking.Contracts;

public sealed record DeliveryContext(
    string RequestId,
    DateTime SentAt,
    string Application,
    string DeviceId,
    long PendingBefore,
    DateTime? OldestPendingAt);

public sealed record ClientDeliveryRecord(
    DeliveryContext Context,
    DateTime FinishedAt,
    int? StatusCode,
    string Outcome,
    long PendingAfter,
    string RequestBody,
    string ResponseBody,
    string[]? SessionIds);

public partial class TrackingJson
{
    public static TrackingJson Readable { get; } = new(new JsonSerializerOptions
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    });
}
