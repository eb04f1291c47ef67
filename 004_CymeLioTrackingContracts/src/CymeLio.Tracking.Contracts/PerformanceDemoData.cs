/*
 * Generates demo timings for one day and two client apps. Each app gets 24 reference minutes or 6
 * current minutes, with four stage rows per minute for the worker list.
 */
using CymeLio.Core.Models;

namespace CymeLio.Tracking.Contracts;

public static class PerformanceDemoData
{
    public static DataLoadTiming[] Create(DateOnly day, bool reference = false)
    {
        var rows = new List<DataLoadTiming>();
        foreach (var app in new[] { "Mobile", "WPFApp" })
        {
            var device = new DeviceContext("1.0.2-demo", app == "Mobile" ? "OnePlus · minh họa" : "Máy văn phòng · minh họa", "demo-" + app, app == "Mobile" ? "Android" : "Windows");
            for (var i = 0; i < (reference ? 24 : 6); i++)
            {
                var time = day.ToDateTime(new TimeOnly(9, i));
                // Reference values cycle from 20 to 29 ms. The current Mobile run spikes to
                // 550–700 ms at minutes 2 to 4, while WPFApp rises evenly from 12 to 27 ms.
                var value = reference ? 20 + i % 10 : app == "Mobile" ? new[] { 30, 40, 550, 650, 700, 35 }[i] : 12 + i * 3;
                Add("workers.list", "Client.Local", value, null, 80);
                Add("workers.list", "Client.View", reference ? 100 + i % 20 : value + 100, null, 80);
                var requestId = Guid.NewGuid().ToString("N");
                // The Client.Http row and the Server row share one request id, so a client wait
                // can be matched to its server time.
                Add("GET /api/v1/workers", "Client.Http", reference ? 180 : new[] { 200, 240, 2600, 2800, 3000, 220 }[i], requestId, null, 80);
                Add("GET /api/v1/workers", "Server", reference ? 70 : 70 + i * 5, requestId, null, null);

                // Server rows get their own device and the Backend application but keep the client
                // app as origin. The trailing 80 passed for Client.Http lands in ServerDurationMs,
                // not RecordCount.
                void Add(string operation, string stage, double ms, string? requestId, int? count, double? serverMs = null) => rows.Add(new(Guid.NewGuid(), time, operation, stage, ms, "Success", stage == "Server" ? new DeviceContext("1.0.3-demo", "Server · minh họa", "demo-server", "Server") : device)
                {
                    Application = stage == "Server" ? "Backend" : app,
                    OriginApplication = app,
                    UserId = 1,
                    UserName = "Nguyễn Văn An",
                    AccountName = "nv.an",
                    SessionId = "demo-performance",
                    RequestId = requestId ?? Guid.NewGuid().ToString("N"),
                    CorrelationId = app + "-" + i,
                    RecordCount = count,
                    ServerDurationMs = serverMs
                });
            }
        }
        return rows.ToArray();
    }
}
