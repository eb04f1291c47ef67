/*
 * Signs the client in to the sync server, keeps that sign-in usable, and sends authenticated
 * calls. A non-empty password posts credentials to the login endpoint. An empty password treats
 * the user name as a six-character activation code and logs in with a device key, which is
 * persisted through _remembered so RestoreAsync can later sign in without user input. Both login
 * paths finish the same way: they store the token and session id, reset account access, sign the
 * user in, install the default headers through Authorize, and call RecheckAccount. EnsureAsync
 * maps failed responses to typed exceptions and to lock or update state on _session, and the
 * report and attendance helpers re-check session ownership around their awaits.
 */
using System.Globalization;
using System.IO;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;

namespace CymeLio.Infrastructure.Transport;

public sealed partial class RemoteAppStore : IRemoteAppStore
{
    /// <summary>
    /// Picks the previous session id in this order: _previousSession, then the live
    /// ServerSessionId, then a non-empty id from the remembered record. It sends that id both in
    /// the body and as X-Session-Id, so the server can link the new login to it.
    /// </summary>
    private async Task<AppUser> LoginCoreAsync(string userName, string password, bool remember)
    {
        // An empty password routes to device login, with the name trimmed and upper-cased, so "
        // ab12cd " arrives as "AB12CD" for the six-character check.
        if (string.IsNullOrEmpty(password))
            return await DeviceLoginAsync(userName.Trim().ToUpperInvariant());
        var previousRemembered = await _remembered.ReadAsync();
        // Restores the stored device id header before posting, so the login goes out under the
        // device id saved earlier.
        RestoreDevice(previousRemembered);
        var previous = _previousSession ??
            (_session.ServerSessionId != Guid.Empty
                ? _session.ServerSessionId
                : previousRemembered is { ServerSessionId: var stoppedSession } &&
                  stoppedSession != Guid.Empty ? stoppedSession : (Guid?)null);
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/sync/login")
        {
            Content = JsonContent.Create(new RemoteLogin(
                userName, password, _session.Platform, previous),
                RemoteJson.Default.RemoteLogin)
        };
        if (previous is { } sessionId)
            request.Headers.Add("X-Session-Id", sessionId.ToString("D"));
        using var response = await _http.SendAsync(request);
        await EnsureAsync(response);
        var access = await response.Content.ReadFromJsonAsync(RemoteJson.Default.RemoteAccess);
        // An empty session id throws before _token or _session change, so the earlier sign-in
        // state stays intact.
        if (access!.SessionId == Guid.Empty)
            throw new IOException("Máy chủ chưa cấp session đăng nhập.");
        _token = access.Token;
        _session.ServerSessionId = access.SessionId;
        _previousSession = access.SessionId;
        // Access state is reset before SignIn, and Authorize runs only after ServerSessionId is
        // set, because Authorize copies that id into the default X-Session-Id header.
        _session.ResetAccountAccess();
        _session.DatabaseId = access.DatabaseId;
        _session.SignIn(access.User);
        Authorize();
        // The token is saved only when remember is true; otherwise it is an empty string. The code
        // argument is null, so RestoreCoreAsync, which needs a code and a key, will not restore a
        // password login.
        await _remembered.SaveAsync(new RememberedSession(
            access.User.Id, remember ? access.Token : "", access.ExpiresAt, access.SessionId, _deviceId, null));
        RecheckAccount();
        return access.User;
    }
    /// <summary>
    /// Runs under _authGate, the same gate LogoutAsync uses, so a restore and a logout cannot
    /// interleave.
    /// </summary>
    public async Task<AppUser?> RestoreAsync()
    {
        await _authGate.WaitAsync();
        try { return await RestoreCoreAsync(); }
        finally { _authGate.Release(); }
    }

    private async Task<AppUser?> RestoreCoreAsync()
    {
        var saved = await _remembered.ReadAsync();
        // Silent restore needs a record that is not waiting for an activation code, has a
        // non-empty code and key, and was saved for this exact server base address. Any other
        // record signs the session out and returns null.
        if (saved is not { RequiresActivationCode: false,
            Code.Length: > 0, Key.Length: > 0 } ||
            saved.ServerScope != _http.BaseAddress!.AbsoluteUri)
        {
            _session.SignOut();
            return null;
        }
        RestoreDevice(saved);
        // Passing the saved key makes DeviceLoginAsync skip the device-challenge request.
        try { return await DeviceLoginAsync(saved.Code!, saved.Key); }
        catch (ValidationException)
        {
            // The record is read again because DeviceLoginAsync may have rewritten it; for
            // example, the device_reset branch stores one with no key. If a key is still present,
            // the error is rethrown. Otherwise the session is signed out and null tells the caller
            // no user was restored.
            var current = await _remembered.ReadAsync();
            if (current?.Key is not null)
                throw;
            _session.SignOut();
            return null;
        }
    }

    /// <summary>
    /// A record is "parked" when it requires an activation code, holds a key and belongs to this
    /// server. Entering the same code again reuses that key, while a different code ignores the
    /// parked record and starts from a fresh challenge.
    /// </summary>
    private async Task<AppUser> DeviceLoginAsync(string code, string? key = null)
    {
        if (_session.AccountLockMessage is { } lockMessage)
            throw new PermissionException(lockMessage);
        // Checked before any storage or network access: "AB12CD" passes, while "AB-12C" or a
        // seven-character code throws.
        if (code.Length != 6 || !code.All(char.IsAsciiLetterOrDigit))
            throw new ValidationException("Nhập mã kích hoạt gồm 6 ký tự.");
        var saved = await _remembered.ReadAsync();
        var parked = saved is { RequiresActivationCode: true, Key: not null } &&
                     saved.ServerScope == _http.BaseAddress!.AbsoluteUri;
        var sameCode = parked && string.Equals(saved!.Code, code, StringComparison.Ordinal);
        // When the stored key would be reused, the installation's device id, if known, must equal
        // the saved one, ignoring case. Otherwise the login stops with a validation error.
        if (sameCode && DeviceMetadata?.DeviceId is { Length: > 0 } deviceId &&
            !string.Equals(deviceId, saved!.DeviceId, StringComparison.OrdinalIgnoreCase))
            throw new ValidationException("Mã kích hoạt không khớp với bản cài trên thiết bị này.");
        if (sameCode) key = saved!.Key;
        // The saved device id is applied only for a record from this server, and for a parked
        // record only when the code matches.
        if (saved?.ServerScope == _http.BaseAddress!.AbsoluteUri &&
            (!parked || sameCode))
            RestoreDevice(saved);
        // Writes the code, and any key, before the network call, with an empty token and an empty
        // session, keeping the earlier user id or 0. A parked record is never overwritten here.
        if (!parked)
            await _remembered.SaveAsync(new RememberedSession(
                saved?.UserId ?? 0, "", DateTime.MinValue, Guid.Empty,
                _deviceId, code, key, _http.BaseAddress!.AbsoluteUri));
        // A previous session id is offered only from a record for this server that is not parked
        // under a different code.
        var previous = (!parked || sameCode) && saved?.ServerScope == _http.BaseAddress!.AbsoluteUri &&
                       saved.ServerSessionId != Guid.Empty
            ? saved.ServerSessionId : (Guid?)null;
        DeviceChallenge? challenge = null;
        // Without a key, a challenge is fetched for its ActivationVersion. With a key, no
        // challenge is fetched and ActivationVersion is sent as null.
        if (key is null)
        {
            using var challenged = await _http.PostAsJsonAsync(
                "api/sync/device-challenge", new DeviceChallengeRequest(code), DeviceJson);
            await EnsureAsync(challenged);
            challenge = await challenged.Content.ReadFromJsonAsync<DeviceChallenge>(DeviceJson);
        }
        var meta = DeviceMetadata;
        var version = meta?.Version ?? "";
        // The version is passed twice. The release channel comes from an environment variable and
        // defaults to "production". Device name and OS version fall back to machine values when
        // metadata is missing.
        var request = new DeviceLoginRequest(
            code, key, _deviceId, "wpf",
            Environment.GetEnvironmentVariable("CYMELIO_RELEASE_CHANNEL") ?? "production", version, version,
            challenge?.ActivationVersion, previous,
            DeviceName: meta?.DeviceName ?? Environment.MachineName,
            OsVersion: meta?.OperatingSystem ?? Environment.OSVersion.Version.ToString());
        using var response = await _http.PostAsJsonAsync(
            "api/sync/device-login", request, DeviceJson);
        // A 409 whose JSON code is "device_reset" replaces the record with one that keeps the
        // device id and server scope but has no user, code, key or session. An unparsable body is
        // ignored, and EnsureAsync below still throws for the 409.
        if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            try
            {
                var failure = await response.Content.ReadAsStringAsync();
                using var json = JsonDocument.Parse(failure);
                if (json.RootElement.ValueKind == JsonValueKind.Object &&
                    json.RootElement.TryGetProperty("code", out var failureCode) &&
                    failureCode.ValueKind == JsonValueKind.String &&
                    failureCode.GetString() == "device_reset" &&
                    (!parked || sameCode))
                    await _remembered.SaveAsync(new RememberedSession(
                        0, "", DateTime.MinValue, Guid.Empty, _deviceId, null, null,
                        _http.BaseAddress!.AbsoluteUri));
            }
            catch (JsonException) { }
        }
        // key is not null is passed as rememberedDevice, so revocation and lock replies update
        // account access even without a matching session header.
        await EnsureAsync(response, key is not null);
        var access = await response.Content.ReadFromJsonAsync<RemoteAccess>(DeviceJson)
            ?? throw new IOException("Phiên kích hoạt không hợp lệ.");
        var activeKey = key ?? access.Key;
        // The server's key is used only when none was sent. The key must be 44 characters and the
        // token non-empty.
        if (access.SessionId == Guid.Empty || activeKey is not { Length: 44 } || access.Token.Length == 0)
            throw new IOException("Máy chủ chưa cấp khóa thiết bị hợp lệ.");
        try
        {
            // Saving happens before any token or session field changes. An IO, access or
            // cryptography failure therefore becomes an IOException and leaves the client state as
            // it was.
            await _remembered.SaveAsync(new RememberedSession(
                access.User.Id, access.Token, access.ExpiresAt, access.SessionId,
                _deviceId, code, activeKey, _http.BaseAddress!.AbsoluteUri));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException)
        {
            throw new IOException("Không lưu được khóa thiết bị. Vui lòng liên hệ Admin để đặt lại kích hoạt.", exception);
        }
        _token = access.Token;
        _session.ServerSessionId = access.SessionId;
        _previousSession = access.SessionId;
        _session.ResetAccountAccess();
        _session.DatabaseId = access.DatabaseId;
        _session.SignIn(access.User);
        Authorize();
        // Disposes the earlier timer so only one expiry lock is pending.
        _dayTimer?.Dispose();
        // ExpiresAt is read as wall time at a fixed +07:00 offset, whatever its Kind. Server time
        // is preferred over the local clock. For example, an expiry of 18:00 with a server time of
        // 17:30+07:00 gives a 30-minute delay.
        var expiry = new DateTimeOffset(DateTime.SpecifyKind(access.ExpiresAt, DateTimeKind.Unspecified), TimeSpan.FromHours(7));
        var delay = expiry - (access.ServerTime ?? DateTimeOffset.UtcNow);
        // An already expired session is locked and the call throws, even though SignIn has already
        // run.
        if (delay <= TimeSpan.Zero)
        {
            LockAccount(access.SessionId, "Phiên làm việc hiện tại của bạn đã hết hạn sử dụng! Vui lòng tắt ứng dụng và mở lại để bắt đầu phiên làm việc mới. Chúc bạn ngày làm việc tốt lành!");
            throw new PermissionException("Phiên làm việc hiện tại của bạn đã hết hạn sử dụng! Vui lòng tắt ứng dụng và mở lại để bắt đầu phiên làm việc mới. Chúc bạn ngày làm việc tốt lành!");
        }
        // A one-shot timer, since the period is infinite, that locks this session id when the
        // delay elapses.
        _dayTimer = new Timer(_ => LockAccount(access.SessionId,
            "Phiên làm việc hiện tại của bạn đã hết hạn sử dụng! Vui lòng tắt ứng dụng và mở lại để bắt đầu phiên làm việc mới. Chúc bạn ngày làm việc tốt lành!"),
            null, delay, Timeout.InfiniteTimeSpan);
        RecheckAccount();
        return access.User;
    }
    /// <summary>
    /// Admin only. A null body sends a GET, anything else a JSON POST. The path is appended
    /// unchanged, and a null JSON result comes back as null.
    /// </summary>
    public async Task<T> DeviceRequestAsync<T>(string path, object? body = null, CancellationToken ct = default)
    {
        if (_session.User?.IsAdmin != true)
            throw new PermissionException("Chỉ Admin được sử dụng tính năng này.");
        Authorize();
        using var response = body is null
            ? await _http.GetAsync("api/sync/device-admin/" + path, ct)
            : await _http.PostAsJsonAsync("api/sync/device-admin/" + path, body, DeviceJson, ct);
        await EnsureAsync(response);
        return (await response.Content.ReadFromJsonAsync<T>(DeviceJson, ct))!;
    }
    /// <summary>
    /// Serialized through _authGate, like RestoreAsync.
    /// </summary>
    public async Task LogoutAsync() { await _authGate.WaitAsync(); try { await LogoutCoreAsync(); } finally { _authGate.Release(); } }

    /// <summary>
    /// Only ids of 1 to 128 characters are taken; otherwise _deviceId and the header stay as they
    /// were. Remove comes before Add because Add would append a second value.
    /// </summary>
    private void RestoreDevice(RememberedSession? saved)
    {
        if (saved?.DeviceId is { Length: > 0 and <= 128 } value)
        {
            _deviceId = value;
            _http.DefaultRequestHeaders.Remove("X-Device-Id");
            _http.DefaultRequestHeaders.Add("X-Device-Id", value);
        }
    }
    /// <summary>
    /// Calls RequireAccount first. The session header is replaced rather than added, and a missing
    /// token is sent as an empty bearer value.
    /// </summary>
    private void Authorize()
    {
        RequireAccount();
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _token ?? "");
        _http.DefaultRequestHeaders.Remove("X-Session-Id");
        _http.DefaultRequestHeaders.Add("X-Session-Id", _session.ServerSessionId.ToString("D"));
    }
    /// <summary>
    /// Adds per-request headers naming the active factory and database.
    /// </summary>
    private void AddScopeHeaders(HttpRequestMessage request)
    {
        request.Headers.Add("X-Factory-Id", _session.ActiveFactoryId.ToString(CultureInfo.InvariantCulture));
        request.Headers.Add("X-Database-Id", _session.DatabaseId.ToString("D"));
    }
    public async Task<T> SendWpfReportAsync<T>(
        string route,
        object? body,
        CancellationToken cancellationToken = default)
    {
        if (_session.Platform != AppPlatform.Wpf || _session.User is null)
            throw new PermissionException("Báo cáo này chỉ có trên WPF.");

        if (route.Contains("..", StringComparison.Ordinal) ||
            route.StartsWith('/') ||
            route.Contains(':'))
            throw new ArgumentException("Invalid report route", nameof(route));

        // These values are captured before sending. EnsureReportSession compares them after the
        // response and again after deserialization, so a session change during either await is
        // caught.
        var sessionId = _session.ServerSessionId;
        var userId = _session.User.Id;
        var databaseId = _session.DatabaseId;
        var deviceId = _deviceId;
        RequireAccount();

        var path = "api/sync/wpf-reports/" + route;
        using var request = new HttpRequestMessage(
            body is null ? HttpMethod.Get : HttpMethod.Post,
            path);

        AddScopeHeaders(request);
        // Authorization and session headers go on the request itself, so they travel with it
        // whichever client sends it.
        request.Headers.Authorization = new AuthenticationHeaderValue(
            "Bearer",
            _token ?? "");
        request.Headers.Add("X-Session-Id", sessionId.ToString("D"));
        request.Headers.Add("X-Device-Id", _deviceId);
        request.Headers.Add("X-App-Session-Id", _session.AppSessionId);

        if (body is not null)
        {
            // Serializes with web defaults, so property names are camelCase.
            request.Content = JsonContent.Create(
                body,
                options: new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }

        var sender = _http;
        // Payroll preparation, or a calculation with more than 100000 receipt ids, goes through
        // the lazily created bulk client. The four listed headers are copied from the main
        // client's defaults onto the request so they go along with it.
        if (_bulkPayroll is not null &&
            ((body is WpfPrepareReport prepare &&
              prepare.Kind == "payroll") ||
             (body is WpfPayrollCalculation calculation &&
              calculation.ReceiptIds?.Length > 100000)))
        {
            sender = _bulkPayroll.Value;
            foreach (var header in new[]
            {
                "X-App-Version", "X-Device-Name",
                "X-Device-Platform", "X-Device-OS"
            })
            {
                if (_http.DefaultRequestHeaders.TryGetValues(
                    header, out var values))
                {
                    request.Headers.Add(header, values);
                }
            }
        }

        using var response = await sender.SendAsync(request, cancellationToken);
        EnsureReportSession(sessionId, userId, databaseId, deviceId);
        await EnsureAsync(response);

        // Deserializes with the library's web defaults; a null result throws InvalidDataException.
        var report = await response.Content.ReadFromJsonAsync<T>(
            cancellationToken);
        if (report is null)
            throw new InvalidDataException("Thiếu nội dung báo cáo.");

        EnsureReportSession(sessionId, userId, databaseId, deviceId);
        return report;
    }
    /// <summary>
    /// The header checks (busy, upgrade, revoked, locked) run before the status-class checks, so a
    /// 401 carrying X-Device-Revoked reports revocation. Success returns immediately.
    /// </summary>
    private async Task EnsureAsync(HttpResponseMessage response, bool rememberedDevice = false)
    {
        if (response.IsSuccessStatusCode) return;
        if (response.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable &&
            response.Headers.Contains("X-CymeLio-Crm-Busy"))
            throw new CymeLio.Application.Services.CrmBusyException();
        if (response.StatusCode == System.Net.HttpStatusCode.UpgradeRequired)
        {
            using var update = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var responseSession = response.RequestMessage?.Headers.TryGetValues(
                "X-Session-Id", out var sessionValues) == true
                ? sessionValues.FirstOrDefault() : null;
            // && binds before ||, so update state is stored only for an anonymous request with no
            // session header, or for one whose session equals the current one. A reply for an
            // older session just throws.
            if (_session.User is null && responseSession is null ||
                Guid.TryParse(responseSession, out var old) && old == _session.ServerSessionId)
            {
                // The update URL is read from the "update" object when present.
                if (update.RootElement.TryGetProperty("update", out var resolution) &&
                    resolution.ValueKind == JsonValueKind.Object &&
                    resolution.TryGetProperty("updateUrl", out var updateUrl))
                    _session.RequiredUpdateUrl = updateUrl.GetString();
                _session.SetAccountAccess("Cần cập nhật ứng dụng để tiếp tục sử dụng.");
            }
            throw new PermissionException("Cần cập nhật ứng dụng để tiếp tục sử dụng.");
        }
        if (response.Headers.Contains("X-Device-Revoked"))
        {
            var responseSession = response.RequestMessage?.Headers.TryGetValues(
                "X-Session-Id", out var sessionValues) == true
                ? sessionValues.FirstOrDefault() : null;
            // Access is marked revoked for a remembered-device login or when the request's session
            // is the current one.
            if (rememberedDevice || Guid.TryParse(responseSession, out var revoked) && revoked == _session.ServerSessionId)
                _session.SetAccountAccess("Không có quyền truy cập phần mềm! Vui lòng liên hệ Admin.");
            throw new PermissionException("Không có quyền truy cập phần mềm! Vui lòng liên hệ Admin.");
        }
        if (response.Headers.Contains("X-Account-Locked"))
        {
            var responseSession = response.RequestMessage?.Headers.TryGetValues(
                "X-Session-Id", out var sessionValues) == true
                ? sessionValues.FirstOrDefault() : null;
            const string lockMessage = "Tất cả các thiết bị bạn đang sử dụng đã bị khóa! Vui lòng liên hệ Admin để biết thêm thông tin chi tiết. Chúc bạn ngày làm việc tốt lành!";
            // During device login with nobody signed in, only the access message is set. A reply
            // for the current session locks it through LockAccount.
            if (rememberedDevice && _session.User is null)
                _session.SetAccountAccess(lockMessage);
            else if (Guid.TryParse(responseSession, out var locked) && locked == _session.ServerSessionId)
                LockAccount(locked, lockMessage);
            throw new PermissionException(lockMessage);
        }
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
        {
            var content = await response.Content.ReadAsStringAsync();
            try
            {
                using var json = JsonDocument.Parse(content);
                if (json.RootElement.TryGetProperty("message", out var message))
                    content = message.GetString() ?? content;
            }
            catch (JsonException) { }

            // The server text or its "message" field is shown when it is 1 to 999 characters long;
            // otherwise a generic message is used.
            throw new PermissionException(
                content.Length is > 0 and < 1000
                    ? content
                    : "Phiên máy chủ hết hiệu lực hoặc tài khoản không có quyền.");
        }
        if (response.StatusCode is System.Net.HttpStatusCode.BadRequest
            or System.Net.HttpStatusCode.Conflict)
        {
            // The field header, if any, is passed along with the message in the
            // ValidationException.
            var field = response.Headers.TryGetValues(
                "X-CymeLio-Field", out var fieldValues)
                ? fieldValues.FirstOrDefault()
                : null;
            var content = await response.Content.ReadAsStringAsync();

            try
            {
                using var json = JsonDocument.Parse(content);
                if (json.RootElement.ValueKind == JsonValueKind.Object &&
                    json.RootElement.TryGetProperty("message", out var message))
                {
                    content = message.GetString() ?? content;
                }
            }
            catch (JsonException) { }

            throw new ValidationException(content, field);
        }
        // Any remaining failure status throws HttpRequestException.
        response.EnsureSuccessStatusCode();
    }
    public void Dispose()
    {
        // _watchGeneration is incremented before the watch is disposed. The bulk client is
        // disposed only if it was ever created, so Dispose never creates one.
        _dayTimer?.Dispose();
        Interlocked.Increment(ref _watchGeneration);
        _accountWatch?.Dispose();
        if (_bulkPayroll?.IsValueCreated == true) _bulkPayroll.Value.Dispose();
        _http.Dispose();
    }
    /// <summary>
    /// True whenever a transfer journal is configured.
    /// </summary>
    public bool KeepsAttendanceDeleteRequests => TransferJournal is not null;

    /// <summary>
    /// Builds "attendance-delete/{transfer scope}/{active factory}", so each menu and factory pair
    /// has its own pending entry.
    /// </summary>
    private string DeleteScope(MenuId menu) =>
        $"attendance-delete/{TransferScope((int)menu)}/{_session.ActiveFactoryId}";

    /// <summary>
    /// Throws unless the scope still matches the menu and factory and the session is unchanged. It
    /// also requires WPF, an unblocked account, factory 1 or 5, menu access, and a non-zero allowed
    /// deletion window.
    /// </summary>
    private void RequireDeleteOwner(MenuId menu, string scope, Guid sessionId)
    {
        RequireAccount();
        if (scope != DeleteScope(menu) || sessionId != _session.ServerSessionId ||
            _session.Platform != AppPlatform.Wpf || _session.AccountBlocked ||
            _session.ActiveFactoryId is not (1 or 5) ||
            !Access.Can(_session.User, menu, AppPlatform.Wpf, _session.ActiveFactoryId) ||
            AttendanceDeletion.AllowedDays(_session.User, AppPlatform.Wpf, _session.ActiveFactoryId) == 0)
            throw new PermissionException("Phiên hoặc quyền xóa chấm công tại xưởng đã thay đổi.");
    }

    /// <summary>
    /// Ownership is checked before and after the journal read, so a session or factory change
    /// during the await rejects the stored call. With no journal the result is null.
    /// </summary>
    public async Task<RemoteCall?> PendingAttendanceDeleteAsync(MenuId menu)
    {
        var scope = DeleteScope(menu);
        var session = _session.ServerSessionId;
        RequireDeleteOwner(menu, scope, session);
        var call = TransferJournal is null ? null : await TransferJournal.ReadAsync(scope);
        RequireDeleteOwner(menu, scope, session);
        if (call is not null)
            ValidateDelete(call, menu);
        return call;
    }

    /// <summary>
    /// Ids must be positive and strictly ascending without duplicates: [3,7,9] passes, while [7,3]
    /// and [3,3] fail. A single delete must carry exactly one id equal to Id. Any mismatch throws
    /// IOException.
    /// </summary>
    private void ValidateDelete(RemoteCall call, MenuId menu)
    {
        if (call.RequestId == Guid.Empty || call.DatabaseId != _session.DatabaseId ||
            call.FactoryId != _session.ActiveFactoryId ||
            call.Menu != menu || call.Id <= 0 || call.Ids is not { Length: > 0 } ||
            call.Ids.Any(id => id <= 0) ||
            !call.Ids.SequenceEqual(call.Ids.Distinct().Order()) ||
            call.Operation is not ("attendance.delete" or "attendance.group.delete") ||
            (call.Operation == "attendance.delete" &&
             (call.Ids.Length != 1 || call.Ids[0] != call.Id)))
            throw new IOException("Yêu cầu xóa không khớp dữ liệu đã xác nhận. Giữ yêu cầu để đối chiếu.");
    }

    /// <summary>
    /// Like RequireDeleteOwner, but for creating entries. It checks the CreateWpfAttendance
    /// permission and uses the session's own platform instead of forcing WPF.
    /// </summary>
    private void RequireEntryOwner(MenuId menu, long factory, string owner, Guid session)
    {
        RequireAccount();
        if (_session.AccountBlocked || _session.ServerSessionId != session ||
            owner != TransferScope((int)menu) || _session.ActiveFactoryId != factory ||
            factory is not (1 or 5) ||
            !Access.Can(_session.User, menu, _session.Platform, factory) ||
            !Access.CanPerform(_session.User, ActionPermission.CreateWpfAttendance,
                _session.Platform, factory))
            throw new PermissionException(
                "Phiên hoặc quyền tạo chấm công tại xưởng đã thay đổi.");
    }
}
