/*
 * Starts the stub host with tracking key "key-1" and points a TrackingClient at it with a fresh
 * temp queue directory. The client writes two audit entries, flushes, and then reports its pending
 * count and its queued delivery reports. The three facts differ only in the key the client sends
 * and in whether the queue is SQLite-backed. The host is stopped and the directory deleted in the
 * finally block, even when an assertion or the delivery throws.
 */
using CymeLio.Core.Models;
using CymeLio.Infrastructure.Tracking;
using CymeLio.Stubs;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace CymeLio.Tests.Stubs;

public class TrackingClientStubTests
{
    private static async Task<(int Pending, long Reports)> DeliverAsync(string key, bool useSqlite = false)
    {
        // Port 0 lets the OS choose a free port, so the real address can only be read from
        // IServerAddressesFeature once StartAsync has bound it.
        await using var app = StubHost.Build(["--urls", "http://127.0.0.1:0", "--tracking-key", "key-1"]);
        await app.StartAsync();
        var url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        var directory = Path.Combine(Path.GetTempPath(), "cymelio-" + Guid.NewGuid().ToString("N"));
        try
        {
            // The connection factory pairs the host's URL with the caller's key, so passing
            // "key-2" sends a key that differs from the "key-1" the host started with.
            using var client = new TrackingClient(directory, () => Task.FromResult(new TrackingConnection(url, key)), useSqlite: useSqlite);
            var device = new DeviceContext("1", "pc", "d-1", "Windows");
            await client.WriteAsync(new AuditEntry(Guid.NewGuid(), DateTime.UtcNow, 7, "workers.save", "Lưu", device, true, "{}", "{}", "c-1")
                { WorkerAudit = new WorkerAuditData(null, null, [], [], [], [], ["FullName"], null) });
            await client.WriteAsync(new AuditEntry(Guid.NewGuid(), DateTime.UtcNow, 7, "login", "Đăng nhập", device, true, "{}", "{}", "c-2"));
            // Flushing before QueueStatus makes the counts reflect an attempted delivery rather
            // than just the two queued writes.
            await client.FlushAsync();
            var status = client.QueueStatus();
            return ((int)status.Pending, status.PendingDeliveryReports);
        }
        finally
        {
            await app.StopAsync();
            Directory.Delete(directory, true);
        }
    }

    [Fact]
    public async Task The_stand_in_acknowledges_a_batch_and_its_delivery_report() => Assert.Equal((0, 0L), await DeliverAsync("key-1"));

    [Fact]
    public async Task A_wrong_key_keeps_the_batch_and_the_report_queued() => Assert.Equal((2, 1L), await DeliverAsync("key-2"));

    [Fact]
    public async Task The_sqlite_queue_is_acknowledged_row_by_row_through_a_collector_session() => Assert.Equal(0, (await DeliverAsync("key-1", useSqlite: true)).Pending);
}
