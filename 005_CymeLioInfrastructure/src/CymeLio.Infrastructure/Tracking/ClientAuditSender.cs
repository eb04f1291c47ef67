/*
 * Drains queued audit items to a collector over HTTP in batches, within 20 POST attempts and 45
 * seconds per call. If the connection has no usable session id, a client session is first
 * registered with the device id from the first queued payload, and that session is cached. Each
 * attempt is recorded with the queue before sending. Afterwards the batch is acknowledged, failed,
 * or split in halves when the server rejects its content.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using CymeLio.Tracking.Contracts;

namespace CymeLio.Infrastructure.Tracking;

public sealed class ClientAuditSender
{
    private readonly SqliteAuditQueue queue;
    private readonly HttpClient http;
    /// <summary>
    /// The collector session is cached together with the server URL and key it was obtained for,
    /// and registration repeats whenever either of those differs from the connection's current
    /// values.
    /// </summary>
    private string? _collectorSession;
    private string? _collectorServer;
    private string? _collectorKey;

    public ClientAuditSender(SqliteAuditQueue queue, HttpClient http)
    {
        this.queue = queue;
        this.http = http;
    }

    public async Task<int> SendAsync(TrackingConnection connection, CancellationToken ct, bool force = false)
    {
        // The budget is shared with SendAttemptAsync, which decrements it once per POST, so split
        // retries also draw from these 20 attempts.
        int budget = 20;
        Stopwatch watch = Stopwatch.StartNew();
        int total = 0;
        while (budget > 0 && watch.Elapsed < TimeSpan.FromSeconds(45) && !ct.IsCancellationRequested)
        {
            var rows = await queue.ReadBatchAsync(force).ConfigureAwait(false);
            if (rows.Length == 0) break;
            // Registration runs only when the connection lacks a non-empty GUID session id and the
            // cached session is absent or belongs to another server URL or key.
            if (!Guid.TryParse(connection.ServerSessionId, out Guid sessionId) || sessionId == Guid.Empty)
                if (_collectorSession == null || _collectorServer != connection.ServerUrl || _collectorKey != connection.CollectorKey)
                    using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        timeout.CancelAfter(TimeSpan.FromSeconds(10));
                        using HttpRequestMessage registration = new(HttpMethod.Post, connection.ServerUrl.TrimEnd('/') + "/api/v1/client-sessions");
                        registration.Headers.Add("X-Tracking-Key", connection.CollectorKey);
                        string payload = rows[0].Item.Payload; using JsonDocument doc = JsonDocument.Parse(payload);
                        // Takes the single root property whose value is an object. Single throws
                        // if there are none or several, and that exception is not caught here, nor
                        // is a failed registration status, so either leaves SendAsync.
                        var outer = doc.RootElement.EnumerateObject().Single(p => p.Value.ValueKind == JsonValueKind.Object).Value;
                        string deviceId = outer.GetProperty("device").GetProperty("deviceId").GetString()!;
                        registration.Content = JsonContent.Create(new { deviceId });
                        using var reply = await http.SendAsync(registration, timeout.Token).ConfigureAwait(false);
                        reply.EnsureSuccessStatusCode();
                        using var replyJson = JsonDocument.Parse(await reply.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false));
                        if (!Guid.TryParse(replyJson.RootElement.GetProperty("sessionId").GetString(), out sessionId) || sessionId == Guid.Empty) throw new InvalidDataException("Collector session missing.");
                        _collectorSession = sessionId.ToString("D"); _collectorServer = connection.ServerUrl; _collectorKey = connection.CollectorKey;
                    }
            int sent = await SendAttemptAsync(rows).ConfigureAwait(false);
            total += sent;
            // A short count means some rows were not acknowledged, so the loop stops instead of
            // reading another batch.
            if (sent < rows.Length) break;
        }
        return total;
        async Task<int> SendAttemptAsync(QueuedAudit[] part)
        {
            // Each call consumes one budget unit before checking. Returning 0 here leaves the rows
            // unmarked because BeginAttemptAsync has not yet run.
            if (--budget < 0 || ct.IsCancellationRequested || watch.Elapsed >= TimeSpan.FromSeconds(45)) return 0;
            string requestId = Guid.NewGuid().ToString("N");
            await queue.BeginAttemptAsync(part, requestId).ConfigureAwait(false);
            try
            {
                using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(TimeSpan.FromSeconds(15));
                using HttpRequestMessage request = new(HttpMethod.Post, connection.ServerUrl.TrimEnd('/') + "/api/v1/client-audit");
                request.Headers.Add("X-Tracking-Key", connection.CollectorKey);
                // Prefers the connection's own session id and falls back to the registered
                // collector session.
                request.Headers.Add("X-Session-Id", Guid.TryParse(connection.ServerSessionId, out Guid sid) && sid != Guid.Empty ? sid.ToString("D") : _collectorSession);
                request.Content = JsonContent.Create(new ClientAuditBatch(requestId, part.Select(row => row.Item).ToArray()), ClientAuditJson.Default.ClientAuditBatch);
                using HttpResponseMessage response = await http.SendAsync(request, timeout.Token).ConfigureAwait(false);
                // These statuses are treated as rejection of the content. The batch is halved to
                // isolate bad rows, and only a lone rejected row is failed with the flag set to
                // true.
                if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Conflict or HttpStatusCode.RequestEntityTooLarge)
                {
                    if (part.Length > 1)
                    {
                        // For 5 rows, middle is 2, giving halves of 2 and 3. The result is the sum
                        // of rows each half got acknowledged.
                        int middle = part.Length / 2;
                        return await SendAttemptAsync(part[..middle]).ConfigureAwait(false)
                            + await SendAttemptAsync(part[middle..]).ConfigureAwait(false);
                    }
                    await queue.FailedAsync(part, requestId, "HTTP_" + (int)response.StatusCode, true).ConfigureAwait(false);
                    return 0;
                }
                if (!response.IsSuccessStatusCode)
                {
                    // A Retry-After delta is used directly, and a Retry-After date becomes the
                    // time remaining from now. Without the header, delay is null.
                    TimeSpan? delay = response.Headers.RetryAfter?.Delta
                        ?? response.Headers.RetryAfter?.Date - DateTimeOffset.UtcNow;
                    await queue.FailedAsync(part, requestId, "HTTP_" + (int)response.StatusCode, false, delay).ConfigureAwait(false);
                    return 0;
                }
                var receipt = await response.Content.ReadFromJsonAsync(ClientAuditJson.Default.ClientAuditReceipt, timeout.Token).ConfigureAwait(false)
                    ?? throw new InvalidDataException("Missing acknowledgement.");
                await queue.AcknowledgeAsync(part, requestId, receipt).ConfigureAwait(false);
                return part.Length;
            }
            catch (Exception exception) when (
                exception is HttpRequestException or OperationCanceledException or JsonException
                    or IOException or InvalidDataException)
            {
                // Transport errors, timeouts, bad JSON and missing receipts are failed with the
                // flag false and no delay, and the exception type name is used as the reason.
                await queue.FailedAsync(part, requestId, exception.GetType().Name, false, null).ConfigureAwait(false);
                return 0;
            }
        }
    }
}
