/*
 * Serializes a tracking batch and a client audit receipt through the JsonTypeInfo of
 * TrackingJson.Default and ClientAuditJson.Default. The text is checked for exact camelCase names,
 * property order and value formats. The JSON is then read back, to check that ids, application,
 * timings and delivery survive the round trip.
 */
using System.Text.Json;
using CymeLio.Core.Models;
using CymeLio.Tracking.Contracts;

namespace CymeLio.Tests.Tracking;

public class TrackingJsonTests
{
    [Fact]
    public void Tracking_batch_round_trips_with_the_camel_case_names_the_client_posts()
    {
        var device = new DeviceContext("1.0.2", "PC-01", "pc-1", "Windows");
        // DateTimeKind.Utc makes the time serialize with a trailing "Z", as the asserted
        // "2026-03-01T08:00:00Z" requires.
        var time = new DateTime(2026, 3, 1, 8, 0, 0, DateTimeKind.Utc);
        var entry = new AuditEntry(Guid.Parse("11111111-1111-1111-1111-111111111111"), time, 7, "workers.update", "Sửa công nhân", device, true, "{}", "{}", "c-1") { Application = "WPFApp" };
        var timing = new DataLoadTiming(Guid.Parse("22222222-2222-2222-2222-222222222222"), time, "workers.list", "Client.Local", 42.5, "Success", device);
        var delivery = new DeliveryContext("r1", time, "WPFApp", "pc-1", 3, null);

        // The batch holds one event, no errors, one timing and the delivery context, in that
        // constructor order.
        var json = JsonSerializer.Serialize(new TrackingBatch([entry], [], [timing], delivery), TrackingJson.Default.TrackingBatch);
        var back = JsonSerializer.Deserialize(json, TrackingJson.Default.TrackingBatch)!;

        // "events" is the first property, and id, time, userId and operation lead each event in
        // that order.
        Assert.StartsWith("{\"events\":[{\"id\":\"11111111-1111-1111-1111-111111111111\",\"time\":\"2026-03-01T08:00:00Z\",\"userId\":7,\"operation\":\"workers.update\"", json);
        // An empty errors list is written as [] rather than left out.
        Assert.Contains("\"errors\":[]", json);
        Assert.Contains("\"timings\":[{\"id\":\"22222222-2222-2222-2222-222222222222\"", json);
        Assert.Contains("\"durationMs\":42.5", json);
        // "delivery" is the last property, and a null oldestPendingAt is written as null rather
        // than dropped.
        Assert.EndsWith("\"delivery\":{\"requestId\":\"r1\",\"sentAt\":\"2026-03-01T08:00:00Z\",\"application\":\"WPFApp\",\"deviceId\":\"pc-1\",\"pendingBefore\":3,\"oldestPendingAt\":null}}", json);
        Assert.Equal(entry.Id, back.Events.Single().Id);
        Assert.Equal("WPFApp", back.Events[0].Application);
        Assert.Empty(back.Errors);
        // Timings is read through "!" because the batch declares it nullable.
        Assert.Equal(42.5, back.Timings!.Single().DurationMs);
        Assert.Equal(delivery, back.Delivery);
    }
}

public class ClientAuditJsonTests
{
    [Fact]
    public void Client_audit_receipt_round_trips_with_the_camel_case_names_the_sender_reads()
    {
        var eventId = Guid.Parse("33333333-3333-3333-3333-333333333333");
        var receipt = new ClientAuditReceipt(3, "req-1", [new ClientAuditAck(eventId, "ab12")]);

        var json = JsonSerializer.Serialize(receipt, ClientAuditJson.Default.ClientAuditReceipt);
        var back = JsonSerializer.Deserialize(json, ClientAuditJson.Default.ClientAuditReceipt)!;

        // The whole receipt text is fixed: protocolVersion, requestId, then acknowledged, each ack
        // written as eventId then sha256.
        Assert.Equal("{\"protocolVersion\":3,\"requestId\":\"req-1\",\"acknowledged\":[{\"eventId\":\"33333333-3333-3333-3333-333333333333\",\"sha256\":\"ab12\"}]}", json);
        Assert.Equal(3, back.ProtocolVersion);
        Assert.Equal("req-1", back.RequestId);
        Assert.Equal(new ClientAuditAck(eventId, "ab12"), back.Acknowledged.Single());
    }
}
