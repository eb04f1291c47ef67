/*
 * Implements the app's store interfaces against a remote sync server over HTTP, keeping only audit
 * and attendance-trace data in a local in-memory store. Reads capture the current session, user,
 * device, database or factory before a request and check them again afterwards, so a result that
 * arrives after a sign-out or factory switch is rejected instead of applied. Business writes go
 * out as typed commands to one endpoint, optionally timed into an audit writer. An account watch,
 * restarted by RecheckAccount, pushes lock, update and permission-stamp events into the shared
 * CurrentSession. A generation counter lets callbacks from a replaced watch be ignored.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net;
using System.Diagnostics;
using CymeLio.Application;
using CymeLio.Application.Reporting;
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;
using CymeLio.Infrastructure.Storage;
using System.Text.Json;

namespace CymeLio.Infrastructure.Transport;

public sealed partial class RemoteAppStore : IRemoteAppStore, IAppStore, IDailyProductionStore, IAttendanceReadStore,
    IAttendanceDateStore, IAttendanceDeleteStore, IDeviceAccessStore, IWorkerTransferStore, IDisposable,
    IProductLotStore, IWorkImportCreation, IWorkImportOperations
{
    /// <summary>
    /// Shared client for all requests; its default headers carry the device id and device metadata,
    /// and its base address always ends in a slash.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Long-timeout client built only when the constructor creates its own client; it shares the
    /// main base address.
    /// </summary>
    private readonly Lazy<HttpClient> _bulkPayroll;
    /// <summary>
    /// Holds local-only state: ReadAsync copies its pending audit and attendance traces into each
    /// server snapshot, and UpdateAsync runs against it.
    /// </summary>
    private readonly CymeLio.Infrastructure.Storage.MemoryAppStore _telemetry = new(new AppState(), new VietnamClock());
    /// <summary>
    /// Each semaphore admits one holder at a time; _authGate serializes LoginAsync calls.
    /// </summary>
    private readonly SemaphoreSlim _authGate = new(1, 1), _dateGate = new(1, 1), _transferGate = new(1, 1), _lotGate = new(1);
    private readonly SemaphoreSlim _workImportGate = new(1, 1);
    private readonly CurrentSession _session;
    private readonly IRememberedSessionStore _remembered;
    /// <summary>
    /// Bearer token; while it is null the account watch is neither started nor allowed to change
    /// state.
    /// </summary>
    private string? _token;
    private Guid? _previousSession;
    /// <summary>
    /// Random per-instance id until DeviceMetadata supplies one that parses as a GUID; it is also
    /// part of the transfer and date journal keys.
    /// </summary>
    private string _deviceId;
    private RemoteAccountWatch? _accountWatch;
    private bool _monitorAccounts;
    /// <summary>
    /// Bumped by every suspend or recheck; each watch callback compares the generation it captured,
    /// so events from a disposed watch are dropped.
    /// </summary>
    private int _watchGeneration;
    /// <summary>
    /// Set by the watch's permission callback and cleared on every recheck; CanUseAttendanceHistory
    /// compares it with the actor's current stamp.
    /// </summary>
    private volatile string? _attendanceReadPermissionStamp;
    private System.Threading.Timer? _dayTimer;

    public void EnableAccountMonitoring()
    {
        _monitorAccounts = true;
        // Starts a watch at once rather than waiting for the next recheck.
        RecheckAccount();
    }

    public void SuspendAccountMonitoring()
    {
        // Incrementing before disposing means a callback already in flight from the old watch
        // fails its generation check.
        Interlocked.Increment(ref _watchGeneration);
        _accountWatch?.Dispose();
        _accountWatch = null;
        // A signed-in monitored session is marked unverified, not locked, while the watch is down.
        if (_monitorAccounts && _token is not null && _session.User is not null)
            _session.SetAccountAccess(null, unverified: true);
    }

    public void RecheckAccount()
    {
        var generation = Interlocked.Increment(ref _watchGeneration);
        // History access is denied until the new watch reports a fresh permission stamp.
        _attendanceReadPermissionStamp = null;
        _accountWatch?.Dispose();
        _accountWatch = null;
        // No watch runs when monitoring is off, nobody is signed in, or the account is already
        // locked; the lock then lasts until the session changes.
        if (!_monitorAccounts || _token is null || _session.User is null || _session.AccountLockMessage is not null) return;
        // Callbacks compare this id with the live session, so a watch opened for an earlier server
        // session cannot lock a newer one.
        var id = _session.ServerSessionId;
        _accountWatch = new(_http.BaseAddress!, _token, id, _deviceId, state =>
        {
            if (generation != _watchGeneration || _session.ServerSessionId != id || _token is null) return;
            // The states "locked", "device", "update", "ended" and "expired" each lock with a
            // fixed message; any other state clears the lock message and marks access unverified
            // unless it is "active".
            if (state == "locked")
                LockAccount(id, "Tất cả các thiết bị bạn đang sử dụng đã bị khóa! Vui lòng liên hệ Admin để biết thêm thông tin chi tiết. Chúc bạn ngày làm việc tốt lành!");
            else if (state == "device")
                LockAccount(id, "Không có quyền truy cập phần mềm! Vui lòng liên hệ Admin.");
            else if (state == "update")
                LockAccount(id, "Cần cập nhật ứng dụng để tiếp tục sử dụng.");
            else if (state is "ended" or "expired")
                LockAccount(id, "Phiên làm việc hiện tại của bạn đã hết hạn sử dụng! Vui lòng tắt ứng dụng và mở lại để bắt đầu phiên làm việc mới. Chúc bạn ngày làm việc tốt lành!");
            else _session.SetAccountAccess(null, state != "active");
        }, null, update =>
        {
            if (generation != _watchGeneration || _session.ServerSessionId != id) return;
            // The update URL is stored before locking so the lock screen can offer it.
            if (update.TryGetProperty("updateUrl", out var url)) _session.RequiredUpdateUrl = url.GetString();
            LockAccount(id, "Cần cập nhật ứng dụng để tiếp tục sử dụng.");
        }, stamp =>
        {
            if (generation == _watchGeneration && _session.ServerSessionId == id && _token is not null)
                _attendanceReadPermissionStamp = stamp;
        });
        _accountWatch.Start();
    }

    private void RequireAccount()
    {
        // Entry guard for commands and journal reads: a locked session fails with the lock
        // message.
        if (_session.AccountLockMessage is { } message) throw new PermissionException(message);
    }

    private void LockAccount(Guid id, string message)
    {
        // The first lock message wins, and a lock aimed at a superseded session is ignored.
        if (id != _session.ServerSessionId || _session.AccountLockMessage is not null) return;
        _session.SetAccountAccess(message, false);
        // Fire-and-forget: the lock applies immediately without waiting for the bearer to be
        // forgotten.
        _ = ForgetRevokedBearerAsync(id);
    }

    public RemoteAppStore(string url, CurrentSession session, IRememberedSessionStore remembered, HttpClient? http = null)
    {
        // An injected client keeps its own timeout, but its base address is always overwritten.
        _http = http ?? new() { Timeout = TimeSpan.FromSeconds(45) };
        _http.BaseAddress = new(NormalizeServerUrl(url));
        _session = session;
        _remembered = remembered;
        if (http is null) _bulkPayroll = new(() => new HttpClient { BaseAddress = _http.BaseAddress, Timeout = TimeSpan.FromMinutes(4) });
        _deviceId = Guid.NewGuid().ToString("D");
        _http.DefaultRequestHeaders.Add("X-Device-Id", _deviceId);
    }

    public IAuditWriter? CommandAudit { get; set; }

    private DeviceContext? _deviceMetadata;
    public DeviceContext? DeviceMetadata
    {
        get => _deviceMetadata;
        set
        {
            _deviceMetadata = value;
            if (value is null) return;
            // A DeviceId that is not a GUID leaves the current id and header in place; the other
            // metadata headers are still replaced.
            if (Guid.TryParse(value.DeviceId, out _))
            {
                _deviceId = value.DeviceId;
                _http.DefaultRequestHeaders.Remove("X-Device-Id");
                _http.DefaultRequestHeaders.Add("X-Device-Id", _deviceId);
            }
            foreach (var (name, metadata) in new[]
            {
                ("X-App-Version", value.Version), ("X-Device-Name", value.DeviceName),
                ("X-Device-Platform", value.Platform), ("X-Device-OS", value.OperatingSystem)
            })
            {
                // Removing first keeps each header single-valued when metadata is set repeatedly.
                _http.DefaultRequestHeaders.Remove(name);
                // Values are percent-escaped so non-ASCII device names remain valid header text.
                _http.DefaultRequestHeaders.Add(name, Uri.EscapeDataString(metadata));
            }
        }
    }

    public static string NormalizeServerUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var candidate) ||
            (candidate.Scheme != "https" && !(candidate.IsLoopback && candidate.Scheme == "http")) ||
            candidate.UserInfo.Length > 0 || candidate.Query.Length > 0 || candidate.Fragment.Length > 0)
            throw new ArgumentException("Máy chủ đồng bộ cần HTTPS và không chứa thông tin đăng nhập, query hoặc fragment; HTTP chỉ dùng tại localhost.");
        return candidate.AbsoluteUri.TrimEnd('/') + '/';
    }

    public async Task<AppState> ReadAsync(CancellationToken cancellationToken = default)
    {
        var state = await ReadSnapshotAsync("api/sync/snapshot", cancellationToken);
        var local = await _telemetry.ReadAsync(cancellationToken);
        state.PendingAudit = local.PendingAudit;
        state.AttendanceTraces = local.AttendanceTraces;
        return state;
    }

    public Task<AppState> ReadSessionAsync() => ReadSnapshotAsync("api/sync/snapshot?scope=account", CancellationToken.None);

    private async Task<AppState> ReadSnapshotAsync(string path, CancellationToken cancellationToken)
    {
        // The server session id is taken before sending; if it changes during the call, the
        // snapshot is discarded with OperationCanceledException.
        Authorize(); var sessionId = _session.ServerSessionId;
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        AddScopeHeaders(request);
        using var response = await _http.SendAsync(request, cancellationToken);
        await EnsureAsync(response, false);
        var state = await response.Content.ReadFromJsonAsync(AppJsonContext.Default.AppState, cancellationToken);
        if (sessionId != _session.ServerSessionId) throw new OperationCanceledException("Phiên tải đã thay đổi.");
        // Guid.Empty means the session has no database yet, so the first snapshot may set one;
        // afterwards a different id is a conflict.
        if (_session.DatabaseId != Guid.Empty && state!.DatabaseId != _session.DatabaseId)
            throw new DataConflictException("Database đã được tạo lại. Giữ dữ liệu cũ để đối chiếu và mở lại ứng dụng.");
        var user = state!.Users.FirstOrDefault(u => u.Id == _session.User?.Id);
        // Refreshes the signed-in user from the snapshot when it still lists them.
        if (user is not null) _session.SignIn(user);
        return state;
    }

    public async Task<AppState> ReadAttendanceAsync(MenuId menu, DateOnly from, DateOnly to)
    {
        var path = FormattableString.Invariant($"api/sync/attendance/{(int)menu}?from={from:yyyy-MM-dd}&to={to:yyyy-MM-dd}");
        // One request suffices on mobile, when a factory is selected, or when there is no user or
        // no grants; otherwise each permitted factory is read in turn under its own scope.
        if (_session.Platform == AppPlatform.Mobile || _session.ActiveFactoryId > 0 || _session.User?.FactoryGrants.Length is not > 0)
            return await ReadAttendanceStateAsync(path);
        var states = new List<AppState>();
        foreach (var grant in _session.User.FactoryGrants.Where(g => Access.Can(_session.User, menu, _session.Platform, g.FactoryId)))
        {
            using (_session.UseFactory(grant.FactoryId))
                states.Add(await ReadAttendanceStateAsync(path));
        }
        if (states.Count == 0) throw new PermissionException("Bạn không có quyền xem chấm công tại các xưởng.");
        var combined = new AppState { DatabaseId = _session.DatabaseId };
        // Merges every List<T> property of AppState whose element type has an Id; the first item
        // per Id wins, in grant order. Example: factory 1 returns workers 7 and 8 and factory 2
        // returns 8 and 9, so the result holds 7, 8 and 9, with 8 taken from factory 1. Lists
        // whose element type has no Id stay empty.
        foreach (var property in typeof(AppState).GetProperties().Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(List<>)))
        {
            if (property.PropertyType.GenericTypeArguments[0].GetProperty("Id") is not { } idProperty) continue;
            var target = (System.Collections.IList)property.GetValue(combined)!;
            var seen = new HashSet<object>();
            foreach (var item in states.SelectMany(s => ((System.Collections.IList)property.GetValue(s)!).Cast<object>()))
                if (seen.Add(idProperty.GetValue(item)!)) target.Add(item);
        }
        return combined;
    }

    public Task<AppState> ReadReceiptAsync(MenuId menu, long id) => ReadReceiptAsync(menu, id, CancellationToken.None);

    public Task<AppState> ReadReceiptAsync(MenuId menu, long id, CancellationToken cancellation)
        => ReadAttendanceStateAsync(FormattableString.Invariant($"api/sync/attendance/{(int)menu}/receipts/{id}"), cancellation);

    /// <summary>
    /// Only mobile asks the server for details inline; other platforms use the per-factory merge
    /// path.
    /// </summary>
    public Task<AppState> ReadAttendanceWithDetailsAsync(MenuId menu, DateOnly from, DateOnly to)
        => _session.Platform != AppPlatform.Mobile
            ? ReadAttendanceAsync(menu, from, to)
            : ReadAttendanceStateAsync(FormattableString.Invariant($"api/sync/attendance/{(int)menu}?from={from:yyyy-MM-dd}&to={to:yyyy-MM-dd}&includeDetails=true"));

    /// <summary>
    /// Without monitoring this is always true; with monitoring it also needs the watch to have
    /// reported a stamp equal to the actor's current one.
    /// </summary>
    public bool CanUseAttendanceHistory(AppUser actor)
        => !_monitorAccounts || _attendanceReadPermissionStamp == Access.PermissionStamp(actor);

    public async Task<DailyProduction> ReadProductionAsync(MenuId menu, DateOnly day)
    {
        var factory = _session.ActiveFactoryId;
        // Captured before Authorize and checked both after the response arrives and after the body
        // is read.
        var scope = (_session.User?.Id, _session.ServerSessionId, _deviceId, _session.DatabaseId, factory);
        Authorize();
        // Factory 0 on mobile asks the server to combine factories, and the report must then carry
        // no FactoryId.
        var combined = factory == 0 && _session.Platform == AppPlatform.Mobile;
        var suffix = combined ? "&combineFactories=true" : "";
        using var request = new HttpRequestMessage(HttpMethod.Get, FormattableString.Invariant($"api/sync/attendance/{(int)menu}/production?day={day:yyyy-MM-dd}{suffix}"));
        AddScopeHeaders(request);
        using var response = await _http.SendAsync(request);
        EnsureSameScope(scope);
        await EnsureAsync(response, false);
        var result = await response.Content.ReadFromJsonAsync<DailyProductionResponse>();
        EnsureSameScope(scope);
        // The report must match the requested database, factory, menu and day; a combined report
        // may hold products only from factories 1 and 5.
        if (result?.Report is null || result.DatabaseId != _session.DatabaseId ||
            result.Report.FactoryId != (combined ? default(long?) : factory) ||
            result.Report.Menu != menu || result.Report.Day != day ||
            (combined && result.Report.Products.Any(p => p.FactoryId is not (1 or 5))))
            throw new DataConflictException("Báo cáo sản lượng không khớp phạm vi đã chọn.");
        return result.Report;
    }

    private async Task<AppState> ReadAttendanceStateAsync(string path, CancellationToken cancellation = default)
    {
        Authorize();
        var owner = (_session.User?.Id, _session.ServerSessionId, _deviceId, _session.DatabaseId, _session.ActiveFactoryId);
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        AddScopeHeaders(request);
        using var response = await _http.SendAsync(request, cancellation);
        EnsureSameScope(owner); await EnsureAsync(response, false);
        // Deserialization runs through Task.Run, off the caller's context; an empty body becomes
        // an IOException.
        var state = await Task.Run(async () => await response.Content.ReadFromJsonAsync(AppJsonContext.Default.AppState), cancellation)
            ?? throw new IOException("Máy chủ không trả về dữ liệu chấm công.");
        EnsureSameScope(owner);
        if (_session.DatabaseId != Guid.Empty && state.DatabaseId != _session.DatabaseId)
            throw new DataConflictException("Nguồn dữ liệu chấm công đã thay đổi. Hãy mở lại ứng dụng.");
        var current = _session.User;
        if (current is not null)
        {
            var user = state.Users.FirstOrDefault(u => u.Id == current.Id);
            // Preserve the factory selected for this call. It may differ from
            // the ambient scope when sequentially iterating an "all factories" user.
            if (user is not null) _session.SignIn(current with { UserTypeId = user.UserTypeId, DelegateIds = user.DelegateIds, FactoryGrants = user.FactoryGrants });
        }
        return state;
    }

    public Task<T> UpdateAsync<T>(Func<AppState, T> update, CancellationToken cancellationToken = default)
        => _telemetry.UpdateAsync(state =>
        {
            var result = update(state);
            // After the update runs, any entry in the listed business collections makes it fail,
            // so only local-only data can change through this path.
            if (state.Workers.Count + state.Parts.Count + state.WorkData.Count + state.Users.Count +
                state.Works.Count + state.WorkerGroups.Count + state.WorkerGroupDetails.Count +
                state.Machines.Count + state.Serials.Count + state.WorkGroupData.Count +
                state.WorkDataDetails.Count + state.UserTypes.Count > 0)
                throw new InvalidOperationException("Business changes require a typed server command.");
            return result;
        }, cancellationToken);

    public async Task<RemoteReply> InvokeAsync(RemoteCall call)
    {
        RequireAccount();
        // Unset values take the session's defaults: a call with FactoryId 0 while factory 3 is
        // active is sent with FactoryId 3, and Guid.Empty takes the session database.
        call = call with
        {
            FactoryId = call.FactoryId > 0 ? call.FactoryId : _session.ActiveFactoryId,
            DatabaseId = call.DatabaseId == Guid.Empty ? _session.DatabaseId : call.DatabaseId
        };
        using var response = await SendCommandAsync(call);
        await EnsureAsync(response, false);
        return await response.Content.ReadFromJsonAsync(RemoteJson.Default.RemoteReply);
    }

    private async Task<HttpResponseMessage> SendCommandAsync(RemoteCall call)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/sync/commands")
        {
            Content = JsonContent.Create(call, RemoteJson.Default.RemoteCall)
        };
        // With no token an empty bearer is still sent.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token ?? "");
        AddScopeHeaders(request);
        request.Headers.Add("X-App-Session-Id", _session.AppSessionId);
        request.Headers.Add("X-Session-Id", _session.ServerSessionId.ToString("D"));
        request.Headers.Add("X-Attendance-Session-Id", _session.SessionId);
        request.Headers.Add("X-Correlation-Id", call.RequestId.ToString("N"));
        var audit = CommandAudit;
        // Without an audit writer the request is sent untimed.
        if (audit is null) return await _http.SendAsync(request);
        var activity = CreateCommandActivity(call);
        var started = Stopwatch.GetTimestamp();
        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request);
        }
        catch (Exception error)
        {
            // A transport failure is recorded with only the exception type name and then rethrown
            // unchanged.
            await RecordCommandActivityAsync(audit, activity, started, "failure", null, error.GetType().Name);
            throw;
        }
        // Any HTTP reply is recorded with its status code: "response" for success codes,
        // "rejected" otherwise. The caller disposes the returned response.
        await RecordCommandActivityAsync(audit, activity, started, response.IsSuccessStatusCode ? "response" : "rejected", (int)response.StatusCode, null);
        return response;
    }

    public IWorkerTransferJournal? TransferJournal { get; set; }

    /// <summary>
    /// Journal key combining the transfer scope with the active factory and grouping mode, so each
    /// combination keeps its own pending command.
    /// </summary>
    private string DateScope(long id, bool byGroup)
        => $"attendance-date/{TransferScope(id)}/{_session.ActiveFactoryId}/{byGroup}";

    public async Task<RemoteCall?> PendingAttendanceDateAsync(long id, bool byGroup)
    {
        RequireAccount();
        var owner = DateScope(id, byGroup);
        var session = _session.ServerSessionId;
        // With no journal configured there is simply nothing pending.
        var pending = TransferJournal is null ? null : await TransferJournal.ReadAsync(owner);
        // Checked after the await, because the session may change while the journal is read.
        RequireDateOwner(id, byGroup, owner, session);
        return pending;
    }

    private void RequireDateOwner(long id, bool byGroup, string owner, Guid sessionId)
    {
        RequireAccount();
        // Recomputing the key detects any change of database, user, device or active factory, and
        // the session id detects a new server session.
        if (owner != DateScope(id, byGroup) || sessionId != _session.ServerSessionId)
            throw new OperationCanceledException("Phiên đã thay đổi. Hãy mở lại phiếu để xác minh.");
    }

    private string TransferScope(long worker)
        => $"{_http.BaseAddress}/{_session.DatabaseId}/{_session.User?.Id}/{_deviceId}/{worker}";

    public async Task<RemoteCall?> PendingWorkerTransferAsync(long workerId)
    {
        RequireAccount();
        var owner = TransferScope(workerId); var session = _session.ServerSessionId;
        // Unlike the date lookup, a missing journal is an error here.
        var call = await (TransferJournal
            ?? throw new ValidationException("Chưa cấu hình nơi giữ yêu cầu chuyển xưởng."))
            .ReadAsync(owner);
        RequireTransferOwner(owner, session, workerId);
        return call;
    }

    private void RequireTransferOwner(string owner, Guid session, long worker)
    {
        RequireAccount();
        if (owner != TransferScope(worker) || session != _session.ServerSessionId)
            throw new OperationCanceledException("Phiên chuyển xưởng đã thay đổi. Yêu cầu được giữ để xác minh.");
    }

    public async Task<WorkerTransferPreview> PreviewWorkerTransferAsync(long workerId, long targetFactoryId)
    {
        RequireAccount();
        var owner = TransferScope(workerId); var session = _session.ServerSessionId;
        using var request = new HttpRequestMessage(HttpMethod.Get,
            $"api/sync/workers/{workerId}/transfer-preview?targetFactoryId={targetFactoryId}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token ?? "");
        AddScopeHeaders(request);
        request.Headers.Add("X-Session-Id", _session.ServerSessionId.ToString("D"));
        using var response = await _http.SendAsync(request);
        await EnsureAsync(response, false);
        var preview = await response.Content.ReadFromJsonAsync<WorkerTransferPreview>()
            ?? throw new IOException("Thiếu thông tin chuyển xưởng.");
        // The owner is checked after the server replies, so a preview from an earlier scope is
        // never returned.
        RequireTransferOwner(owner, session, workerId);
        return preview;
    }

    public async Task<AppUser> LoginAsync(string userName, string password, bool remember)
    {
        // Logins run one at a time; the gate is released in finally even when login throws.
        await _authGate.WaitAsync();
        try { return await LoginCoreAsync(userName, password, remember); }
        finally { _authGate.Release(); }
    }
}
