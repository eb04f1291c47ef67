/*
 * Signs the user out of the remote store and loads a menu's attendance entry state. Sign-out first
 * rewrites or drops the remembered session, stops the account watch and day timer, and clears the
 * token and session fields. Only then does it post a best-effort logout. Loading captures the
 * factory, session and scope up front and checks them again after every await.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using CymeLio.Application;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;
using CymeLio.Infrastructure.Storage;

namespace CymeLio.Infrastructure.Transport;

public sealed partial class RemoteAppStore : IRemoteAppStore
{
    private sealed partial record WarehouseLineWire;

    /// <summary>
    /// JsonRequired makes deserialization fail when HasPending is absent, instead of defaulting it
    /// to false.
    /// </summary>
    private sealed record CurrentWarehouseReceipt(
        long FactoryId, [property: JsonRequired] bool HasPending, long? Id);

    private async Task ClearRememberedSessionAsync()
    {
        var remembered = await _remembered.ReadAsync();
        // If there is no remembered key or it belongs to another base address, it is replaced by a
        // blank record carrying _previousSession and the device id, or by null when there is none.
        // Otherwise the record is kept with its stamp and expiry blanked and an activation code
        // required.
        await _remembered.SaveAsync(remembered?.Key is null || remembered.ServerScope != _http.BaseAddress.AbsoluteUri
            ? _previousSession is { } server
                ? new(0, "", DateTime.MinValue, server, _deviceId)
                : null
            : remembered with { AuthenticationStamp = "", ExpiresAt = DateTime.MinValue, RequiresActivationCode = true });
        Interlocked.Increment(ref _watchGeneration);
        _accountWatch?.Dispose();
        _accountWatch = null;
        _dayTimer?.Dispose();
        _dayTimer = null;
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/sync/logout");
        // Computed before _token is cleared below, so the logout request still carries the old
        // credentials.
        var authenticated = _token != null && _session.AccountLockMessage == null;
        if (authenticated)
        {
            request.Headers.Authorization = new("Bearer", _token);
            request.Headers.Add("X-Session-Id", _session.ServerSessionId.ToString("D"));
        }
        _token = null;
        _http.DefaultRequestHeaders.Authorization = null;
        _session.SignOut();
        _http.DefaultRequestHeaders.Remove("X-Session-Id");
        _session.ServerSessionId = Guid.Empty;
        _session.DatabaseId = Guid.Empty;
        _session.SetAccountAccess(null, false);
        // Local state is already cleared, so skipping the call only skips notifying the server.
        if (!authenticated) return;
        // The call is capped at five seconds, and network errors and timeouts are swallowed so
        // sign-out still completes locally.
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try
        {
            using var response = await _http.SendAsync(request, cancel.Token);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException) { }
    }

    /// <summary>
    /// Under _authGate, blanks the stamp and expiry only when the stored record still has this
    /// session id and is not already awaiting an activation code.
    /// </summary>
    private async Task ForgetRememberedSessionIfCurrentAsync(Guid id)
    {
        await _authGate.WaitAsync();
        try
        {
            var current = await _remembered.ReadAsync();
            if (current is not null && current.ServerSessionId == id && !current.RequiresActivationCode)
                await _remembered.SaveAsync(current with { AuthenticationStamp = "", ExpiresAt = DateTime.MinValue });
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or OperationCanceledException) { }
        finally { _authGate.Release(); }
    }

    public async Task<AppState?> LoadAttendanceEntryStateAsync(MenuId menu)
    {
        var factory = _session.ActiveFactoryId;
        var session = _session.ServerSessionId;
        var scope = TransferScope((int)menu);
        RequireEntryOwner(menu, factory, scope, session);
        using var request = new HttpRequestMessage(HttpMethod.Get,
            $"api/sync/attendance/{(int)menu}/entry");
        request.Headers.Authorization = new("Bearer", _token);
        request.Headers.Add("X-Session-Id", session.ToString("D"));
        AddScopeHeaders(request);
        using var response = await _http.SendAsync(request);
        RequireEntryOwner(menu, factory, scope, session);
        try
        {
            await EnsureAsync(response, false);
        }
        catch
        {
            // Runs before rethrowing, so the ownership check takes precedence over the HTTP error.
            RequireEntryOwner(menu, factory, scope, session);
            throw;
        }
        var state = await response.Content.ReadFromJsonAsync(AppJsonContext.Default.AppState);
        RequireEntryOwner(menu, factory, scope, session);
        // Rejects a null body, a different database, or no active factory matching the captured
        // id.
        if (state is null || state.DatabaseId != _session.DatabaseId ||
            !state.Factories.Any(f => f.Id == factory && f.IsActived))
            throw new DataConflictException("Danh mục chấm công không khớp nguồn đang mở.");
        return state;
    }
}
