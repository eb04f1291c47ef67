/*
 * Polls the account-state endpoint on a background loop and turns each reply's headers, status
 * code and JSON body into one state word for the state callback. Start launches the loop once, and
 * each round runs PollAsync and then waits Interval. Dispose cancels the shared token source,
 * which ends the loop at its next await, and disposes the client. Within a round, the update
 * callback runs before the state callback, and neither runs once cancellation has been requested.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace CymeLio.Infrastructure.Transport;

/// <summary>
/// Asks the sync server for the state of the signed-in account (GET api/sync/account-state, answered with
/// <c>{ state, permissionStamp, update: { updateUrl } }</c>) at once and then every <see cref="Interval"/>.
/// Reports "active", "locked", "device", "update", "ended", "expired", or "unverified" when no answer could be read.
/// </summary>
public sealed class RemoteAccountWatch : IDisposable
{
    public static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);
    private readonly HttpClient _http;
    private readonly string _token;
    private readonly Guid _sessionId;
    private readonly string _deviceId;
    private readonly Action<string> _onState;
    private readonly Action<JsonElement> _onUpdate;
    private readonly Action<string?> _onPermissionStamp;
    private readonly CancellationTokenSource _stop = new();
    private Task? _loop;

    public RemoteAccountWatch(Uri baseAddress, string token, Guid sessionId, string deviceId, Action<string> onState,
        HttpMessageHandler? handler, Action<JsonElement> onUpdate, Action<string?> onPermissionStamp)
    {
        // The client disposes its handler along with itself, so a handler passed in is disposed by
        // Dispose too; the 30-second timeout bounds each poll.
        _http = new HttpClient(handler ?? new HttpClientHandler()) { BaseAddress = baseAddress, Timeout = TimeSpan.FromSeconds(30) };
        _token = token; _sessionId = sessionId; _deviceId = deviceId;
        _onState = onState; _onUpdate = onUpdate; _onPermissionStamp = onPermissionStamp;
    }

    /// <summary>
    /// The ??= makes repeat calls return without starting a second loop; after Dispose the loop
    /// would exit at once, because the token is already cancelled.
    /// </summary>
    public void Start() => _loop ??= Task.Run(() => RunAsync(_stop.Token));

    private async Task RunAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            await PollAsync(token);
            // Cancellation during the wait ends the loop without another poll.
            try { await Task.Delay(Interval, token); }
            catch (OperationCanceledException) { return; }
        }
    }

    private async Task PollAsync(CancellationToken token)
    {
        string state;
        string? stamp = null;
        JsonElement? update = null;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "api/sync/account-state");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            request.Headers.Add("X-Session-Id", _sessionId.ToString("D"));
            request.Headers.Add("X-Device-Id", _deviceId);
            using var response = await _http.SendAsync(request, token);
            var body = await response.Content.ReadAsStringAsync(token);
            // An empty body gives a null document; a body that is not JSON throws and is reported
            // as "unverified" below.
            using var json = body.Length > 0 ? JsonDocument.Parse(body) : null;
            var root = json?.RootElement;
            // The update element is copied with Clone because the document is disposed when the
            // try block ends. It is read before the status checks, so an update object inside,
            // say, a 426 reply still reaches the update callback.
            if (root is { ValueKind: JsonValueKind.Object } reply && reply.TryGetProperty("update", out var value) && value.ValueKind == JsonValueKind.Object)
                update = value.Clone();
            // Headers win over status codes: a 401 that also carries X-Account-Locked reports
            // "locked", not "ended".
            if (response.Headers.Contains("X-Account-Locked")) state = "locked";
            else if (response.Headers.Contains("X-Device-Revoked")) state = "device";
            else if (response.StatusCode == HttpStatusCode.UpgradeRequired) state = "update";
            else if (response.StatusCode == HttpStatusCode.Unauthorized) state = "ended";
            else if (!response.IsSuccessStatusCode || root is not { ValueKind: JsonValueKind.Object } answer) state = "unverified";
            else
            {
                // Any string the server sends passes through unchanged; a missing or non-string
                // state gives "unverified".
                state = answer.TryGetProperty("state", out var named) && named.ValueKind == JsonValueKind.String ? named.GetString()! : "unverified";
                stamp = answer.TryGetProperty("permissionStamp", out var permission) && permission.ValueKind == JsonValueKind.String ? permission.GetString() : null;
                // The stamp callback runs only on this branch and receives null when the stamp is
                // missing or not a string.
                if (!token.IsCancellationRequested) _onPermissionStamp(stamp);
            }
        }
        catch (Exception)
        {
            // Network errors, the client timeout and parse failures all report "unverified"; a
            // cancellation from Dispose also lands here but is dropped at the next check.
            state = "unverified";
        }
        if (token.IsCancellationRequested) return;
        if (update is { } changed) _onUpdate(changed);
        if (!token.IsCancellationRequested) _onState(state);
    }

    public void Dispose()
    {
        // Cancelling first aborts any request in flight before the client is disposed; the loop
        // task is not awaited.
        _stop.Cancel();
        _http.Dispose();
    }
}
