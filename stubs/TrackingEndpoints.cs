// Stands in for the company's tracking server (not part of the program): the api/v1 calls TrackingClient and ClientAuditSender make.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using CymeLio.Tracking.Contracts;

namespace CymeLio.Stubs;

public static class TrackingEndpoints
{
    // The client's own limits: TrackingClient sends at most 100 items and 6 MiB; AuditSqliteFile.ReadBatchAsync
    // puts at most 100 rows and 1 MiB of payload in one client-audit batch (a lone larger row goes alone).
    private const int MaxItems = 100;
    private const long MaxBody = 6 * 1024 * 1024;
    private const long MaxAuditPayload = 1048576;

    public static WebApplication MapTracking(this WebApplication app, string collectorKey)
    {
        var log = new TrackingLog();
        var v1 = app.MapGroup("api/v1").AddEndpointFilter((invocation, next) =>
            !string.IsNullOrEmpty(collectorKey) && invocation.HttpContext.Request.Headers["X-Tracking-Key"].ToString() == collectorKey
                ? next(invocation) : ValueTask.FromResult<object?>(Unauthorized()));

        v1.MapPost("ingest", async (HttpContext context) =>
        {
            var (tooLarge, batch) = await ReadAsync(context.Request, TrackingJson.Default.TrackingBatch);
            if (tooLarge) return TooLarge();
            string requestId = context.Request.Headers["X-Load-Request-Id"].ToString();
            if (batch?.Events is null || batch.Errors is null || string.IsNullOrWhiteSpace(requestId)) return BadRequest("Batch Tracking không hợp lệ.");
            if (batch.Events.Length + batch.Errors.Length + (batch.Timings?.Length ?? 0) > MaxItems) return TooLarge();
            lock (log.Gate)
            {
                if (!log.Receipts.TryGetValue(requestId, out var receipt))
                {
                    var accepted = batch.Events.Count(e => log.Events.TryAdd(e.Id, e))
                        + batch.Errors.Count(e => log.Errors.TryAdd(e.Id, e))
                        + (batch.Timings ?? []).Count(t => log.Timings.TryAdd(t.Id, t));
                    receipt = log.Receipts[requestId] = new TrackingReceipt(accepted, 2, requestId)
                    {
                        WorkerAuditEventIds = batch.Events.Where(e => e.WorkerAudit is not null).Select(e => e.Id).ToArray()
                    };
                }
                return Results.Json(receipt, TrackingJson.Default.TrackingReceipt);
            }
        });

        v1.MapPost("ingest-receipts", async (HttpContext context) =>
        {
            var (tooLarge, record) = await ReadAsync(context.Request, TrackingJson.Default.ClientDeliveryRecord);
            if (tooLarge) return TooLarge();
            if (string.IsNullOrWhiteSpace(record?.Context?.RequestId)) return BadRequest("Báo cáo truyền log không hợp lệ.");
            return Results.Json(new TrackingReceipt(1, 2, record.Context.RequestId) { WorkerAuditEventIds = [] }, TrackingJson.Default.TrackingReceipt);
        });

        v1.MapPost("client-sessions", async (HttpContext context) =>
        {
            string? deviceId = null;
            try
            {
                using var document = await JsonDocument.ParseAsync(context.Request.Body);
                if (document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty("deviceId", out var value)
                    && value.ValueKind == JsonValueKind.String) deviceId = value.GetString();
            }
            catch (JsonException) { }
            if (string.IsNullOrWhiteSpace(deviceId)) return BadRequest("Thiếu mã thiết bị.");
            return Results.Json(new { sessionId = Guid.NewGuid().ToString("D") });
        });

        v1.MapPost("client-audit", async (HttpContext context) =>
        {
            var (tooLarge, batch) = await ReadAsync(context.Request, ClientAuditJson.Default.ClientAuditBatch);
            if (tooLarge) return TooLarge();
            if (batch?.Items is null || string.IsNullOrWhiteSpace(batch.RequestId) || batch.Items.Any(i => i is null || i.Payload is null || i.Sha256 is null))
                return BadRequest("Batch audit không hợp lệ.");
            if (batch.Items.Length > MaxItems || batch.Items.Length > 1 && batch.Items.Sum(i => (long)Encoding.UTF8.GetByteCount(i.Payload)) > MaxAuditPayload)
                return TooLarge();
            foreach (var item in batch.Items)
                if (item.Sha256 != Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(item.Payload))) || !IsSingleEnvelope(item.Payload))
                    return BadRequest("Audit " + item.EventId + " không khớp SHA-256 hoặc không phải một bản ghi Tracking.");
            lock (log.Gate)
            {
                var seen = new Dictionary<Guid, string>();
                foreach (var item in batch.Items)
                    if ((log.Audit.TryGetValue(item.EventId, out var kept) && kept.Sha256 != item.Sha256)
                        || (!seen.TryAdd(item.EventId, item.Sha256) && seen[item.EventId] != item.Sha256))
                        return Results.Json(new { message = "Audit " + item.EventId + " đã nhận với nội dung khác." }, statusCode: StatusCodes.Status409Conflict);
                foreach (var item in batch.Items) log.Audit.TryAdd(item.EventId, item);
            }
            return Results.Json(new ClientAuditReceipt(3, batch.RequestId, batch.Items.Select(i => new ClientAuditAck(i.EventId, i.Sha256)).ToArray()),
                ClientAuditJson.Default.ClientAuditReceipt);
        });

        return app;
    }

    private static bool IsSingleEnvelope(string payload)
    {
        try
        {
            var envelope = JsonSerializer.Deserialize(payload, TrackingJson.Default.TrackingEnvelope);
            return envelope is not null && new object?[] { envelope.Event, envelope.Error, envelope.Timing }.Count(x => x is not null) == 1;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>The body as T, read up to MaxBody: too large past it, null when it is not T's JSON.</summary>
    private static async Task<(bool TooLarge, T? Value)> ReadAsync<T>(HttpRequest request, JsonTypeInfo<T> type) where T : class
    {
        if (request.ContentLength > MaxBody) return (true, null);
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await request.Body.ReadAsync(chunk)) > 0)
        {
            buffer.Write(chunk, 0, read);
            if (buffer.Length > MaxBody) return (true, null);
        }
        try { return (false, JsonSerializer.Deserialize(buffer.ToArray(), type)); }
        catch (JsonException) { return (false, null); }
    }

    private static IResult Unauthorized() => Results.Json(new { message = "Khóa Tracking không đúng." }, statusCode: StatusCodes.Status401Unauthorized);
    private static IResult BadRequest(string message) => Results.Json(new { message }, statusCode: StatusCodes.Status400BadRequest);
    private static IResult TooLarge() => Results.Json(new { message = "Batch vượt giới hạn kích thước." }, statusCode: StatusCodes.Status413PayloadTooLarge);
}
