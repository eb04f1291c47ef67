/*
 * Tests for the tracking client's local queue and its upload to an ingest endpoint. The first test
 * uses a fake HTTP handler whose reported accepted count can be changed between flushes. It shows
 * that a batch leaves the queue only when the receipt matches what was sent. The second test uses
 * the SQLite-backed queue and checks that an entry is kept and can be exported.
 */
using System.Net;
using CymeLio.Core.Models;
using CymeLio.Infrastructure.Tracking;

namespace CymeLio.Tests.Infrastructure;

public class TrackingClientTests
{
    [Fact]
    public async Task A_batch_leaves_the_queue_only_after_a_valid_receipt()
    {
        var directory = Path.Combine(Path.GetTempPath(), "cymelio-" + Guid.NewGuid().ToString("N"));
        // This local is captured by the handler's lambda, so assigning to it later changes the
        // answer that later flushes receive.
        var accepted = 5;
        // Only the ingest path gets a success answer carrying the accepted count. Every other path
        // gets 503.
        var handler = new AnswerHandler(request => request.RequestUri!.AbsolutePath == "/api/v1/ingest"
            ? AnswerHandler.Json(HttpStatusCode.OK, "{\"accepted\":" + accepted + "}")
            : AnswerHandler.Json(HttpStatusCode.ServiceUnavailable, "{}"));
        // The connection is fetched through a delegate, which supplies the base address and the
        // key sent with each upload.
        using var client = new TrackingClient(directory, () => Task.FromResult(new TrackingConnection("http://127.0.0.1:5081", "key-1")), new HttpClient(handler));
        await client.WriteAsync(new AuditEntry(Guid.NewGuid(), DateTime.UtcNow, 7, "workers.save", "Lưu", new DeviceContext("1", "pc", "d-1", "Windows"),
            true, "{\"password\":\"x\"}", "{}", "c-1"));
        Assert.Equal(1, client.QueueStatus().Pending);

        // The server reports 5 accepted for a batch of 1. The entry stays queued because the
        // receipt does not match.
        await client.FlushAsync();
        Assert.Equal(1, client.QueueStatus().Pending);

        accepted = 1;
        // Now the receipt reports 1 accepted for the single entry, so the batch is removed.
        await client.FlushAsync();
        Assert.Equal(0, client.QueueStatus().Pending);
        var sent = handler.Requests.Where(r => r.RequestUri!.AbsolutePath == "/api/v1/ingest").ToArray();
        // One ingest request per flush: the mismatched receipt is not retried inside the same
        // flush.
        Assert.Equal(2, sent.Length);
        // The key from the connection delegate is sent in the X-Tracking-Key header.
        Assert.Equal("key-1", sent[1].Headers.GetValues("X-Tracking-Key").Single());
        Directory.Delete(directory, true);
    }

    [Fact]
    public async Task The_sqlite_queue_creates_its_schema_keeps_an_entry_and_exports_it()
    {
        var directory = Path.Combine(Path.GetTempPath(), "cymelio-" + Guid.NewGuid().ToString("N"));
        // The client sits in its own using block, so it is disposed and the queue's files are
        // closed before the directory is deleted at the end.
        using (var client = new TrackingClient(directory, () => Task.FromResult(new TrackingConnection("", "")), new HttpClient(new AnswerHandler(_ => new(HttpStatusCode.OK))), useSqlite: true))
        {
            await client.WriteAsync(new AuditEntry(Guid.NewGuid(), DateTime.UtcNow, 7, "workers.save", "Lưu", new DeviceContext("1", "pc", "d-1", "Windows"),
                true, "{}", "{}", "c-1"));
            // The entry counts as pending because the empty connection has nothing to upload to.
            Assert.Equal(1, client.QueueStatus().Pending);
            var export = await client.ExportAsync();
            // The export file is read back and is expected to hold the entry's operation name in
            // JSON written with a space after the colon.
            Assert.Contains("\"operation\": \"workers.save\"", await File.ReadAllTextAsync(export));
        }
        Directory.Delete(directory, true);
    }
}
