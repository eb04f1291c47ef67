/*
 * Reports client commands to an audit writer, reads and submits product lots, and reads and
 * submits work imports against the CRM sync API for the open session. CreateCommandActivity builds
 * the base audit entry, and RecordCommandActivityAsync re-stamps it with a phase, status and
 * failure. Lot and import submissions share one pattern under a per-area gate: check the owner,
 * reuse or journal the request, send it, verify the reply, and complete the journal only on a
 * verified or rejected outcome. Session identity, account state and permissions are checked again
 * after every await, so a session or account switch mid-call throws a PermissionException instead
 * of applying a stale result.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using CymeLio.Application;
using CymeLio.Application.Reporting;
using System.Diagnostics;
using System.Globalization;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;

namespace CymeLio.Infrastructure.Transport;

/// <summary>Adapts the CRM sync endpoints to the desktop read-store contract.</summary>
public sealed partial class RemoteAppStore :
    IRemoteAppStore,
    IAppStore,
    IDailyProductionStore,
    IAttendanceReadStore,
    IAttendanceDateStore,
    IAttendanceDeleteStore,
    IDeviceAccessStore,
    IWorkerTransferStore,
    IDisposable,
    IProductLotStore,
    IWorkImportCreation,
    IWorkImportOperations
{
    public Task SetEntryMemberWorkingAsync(RemoteCall call) => RunCommandVoidAsync(call);
    public Task<AttendanceResult> SubmitEntryAsync(RemoteCall call) => RunCommandAsync(call);

    /// <summary>
    /// Builds the audit entry with Success false and an empty response object. The request JSON
    /// holds only ids, counts and dates, never the full payload.
    /// </summary>
    private AuditEntry CreateCommandActivity(RemoteCall call)
    {
        var user = _session.User; var requestId = call.RequestId.ToString("N"); var device = DeviceMetadata ?? new DeviceContext("", "", _deviceId, "Windows");
        var request = new JsonObject { ["auditKind"] = "command", ["mode"] = "crm" }; var input = call.Attendance; var menu = (int)(input?.MenuId ?? call.Menu);
        // Uses call.Id when positive, or else the first non-null nested entity id. For example, Id
        // 0, Worker null and Catalog.Id 7 gives 7. A non-null Worker with Id 0 stops the chain at
        // 0, and then targetId is left out.
        var target = call.Id > 0 ? call.Id : call.Worker?.Id ?? call.Catalog?.Id ?? call.Group?.Id ?? call.User?.Id ?? 0;
        // Only positive ids are written, so zero or missing values add no key.
        if (target > 0) request["targetId"] = target; if (menu > 0) request["menuId"] = menu; if (call.TargetFactoryId > 0) request["targetFactoryId"] = call.TargetFactoryId;
        if (call.Worker?.Id > 0) request["workerId"] = call.Worker.Id; if (call.Catalog?.Id > 0) request["catalogId"] = call.Catalog.Id;
        // The list pattern matches only when Ids holds exactly one value. That value replaces any
        // workerId written above, and call.Id becomes the group.
        if (call.Operation == "groups.member.working" && call.Ids is [var worker])
        {
            request["workerId"] = worker; request["groupId"] = call.Id; request["isWorking"] = call.IsWorking;
        }
        if (call.AttendanceDateChange is { } dateChange)
            request["date"] = dateChange.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (call.WorkImport is { } importInput)
        {
            request["businessDate"] = importInput.BusinessDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // A null Lines array stores a JSON null. An attendance input below overwrites
            // lineCount.
            request["lineCount"] = importInput.Lines?.Length;
        }
        if (input is not null)
        {
            // workerCount falls back to ExpectedWorkerIds only when WorkerIds is empty, and to 0
            // when both are missing.
            request["lineCount"] = input.Lines.Count; request["workerCount"] = input.WorkerIds.Length > 0 ? input.WorkerIds.Length : input.ExpectedWorkerIds?.Length ?? 0;
            // Record only the logical group; never copy its cached member snapshot.
            if (input.WorkerGroupId > 0) request["groupId"] = input.WorkerGroupId;
            if (input.MachineId > 0) request["machineId"] = input.MachineId;
            if (input.SerialId > 0) request["serialId"] = input.SerialId;
        }
        // FactoryId and SourceDatabaseId become null rather than 0 or an empty Guid, so unset
        // scope values are not recorded as real ids.
        return new AuditEntry(Guid.NewGuid(), DateTime.UtcNow, user?.Id ?? 0, "client.command." + call.Operation, call.Operation, device, false,
            request.ToJsonString(), "{}", requestId) { Application = _session.Application, AccountName = user?.UserName ?? "", UserName = user?.FullName ?? "",
            FactoryId = call.FactoryId > 0 ? call.FactoryId : null, SourceDatabaseId = call.DatabaseId != Guid.Empty ? call.DatabaseId : null, AppSessionId = _session.AppSessionId,
            ServerSessionId = _session.ServerSessionId.ToString("D"), SessionId = _session.SessionId, RequestId = requestId };
    }

    /// <summary>
    /// started is a Stopwatch timestamp from the caller, and the duration is measured from it at
    /// write time. Success is true only for the "response" phase. Every failure is swallowed,
    /// including a null audit writer, which throws inside the try.
    /// </summary>
    private static async Task RecordCommandActivityAsync(IAuditWriter? audit, AuditEntry activity, long started, string phase, int? status = null, string? failure = null)
    {
        try
        {
            // Reparses the stored request so each phase gets its own copy. A non-object JSON value
            // skips the write.
            if (JsonNode.Parse(activity.Request) is not JsonObject request) return;
            request["phase"] = phase;
            if (status is int value) request["status"] = value;
            if (failure is not null) request["failure"] = failure;
            // The with expression leaves the caller's entry unchanged. Each call writes a new
            // record carrying the same RequestId.
            await audit!.WriteAsync(activity with
            {
                Request = request.ToJsonString(), Success = phase == "response",
                DurationMs = (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds
            }).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Activity metadata must never replace the outcome or surface as a second error.
        }
    }

    /// <summary>
    /// Reads the lot directory for the current scope. Ownership is rechecked after the send and
    /// after parsing, so a logout or session change during either await aborts the read.
    /// </summary>
    public async Task<ProductLotDirectory> ReadProductLotsAsync(CancellationToken cancellation = default)
    {
        var owner = TransferScope(0); var session = _session.ServerSessionId;
        RequireLotOwner(owner, session);
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/sync/product-lots");
        request.Headers.Authorization = new("Bearer", _token ?? "");
        request.Headers.Add("X-Session-Id", session.ToString("D"));
        AddScopeHeaders(request);
        using var response = await _http.SendAsync(request, cancellation);
        RequireLotOwner(owner, session);
        await EnsureAsync(response);
        var directory = await response.Content.ReadFromJsonAsync(RemoteJson.Default.ProductLotDirectory, cancellation);
        RequireLotOwner(owner, session);
        // Rejects a missing directory or one that belongs to a different database than the session
        // currently has open.
        if (directory is null || directory.DatabaseId != _session.DatabaseId) throw new IOException("Danh sách lô không khớp cơ sở dữ liệu đang mở.");
        return directory;
    }

    /// <summary>
    /// Returns the journaled lot request for this owner and factory, or null. Validation rejects a
    /// stored call that no longer matches the open database or factory.
    /// </summary>
    public async Task<RemoteCall?> PendingProductLotAsync(long factory)
    {
        var owner = TransferScope(0); var session = _session.ServerSessionId;
        RequireLotOwner(owner, session, factory);
        var call = await LotJournal().ReadAsync(LotScope(owner, factory));
        RequireLotOwner(owner, session, factory);
        if (call is not null) ValidateLotCall(call, factory);
        return call;
    }

    public async Task<Serial?> SubmitProductLotAsync(RemoteCall call)
    {
        var owner = TransferScope(0); var session = _session.ServerSessionId; var factory = call.FactoryId;
        var scope = LotScope(owner, factory);
        // _lotGate serializes lot submissions, so two reads of the journal cannot both see it as
        // empty and write competing requests.
        await _lotGate.WaitAsync();
        try
        {
        RequireLotOwner(owner, session, factory, call.Operation); ValidateLotCall(call, factory);
        var journal = LotJournal(); var pending = await journal.ReadAsync(scope);
        RequireLotOwner(owner, session, factory, call.Operation);
        // Only one request per owner and factory may be outstanding. A retry must reuse the stored
        // RequestId.
        if (pending is not null && pending.RequestId != call.RequestId)
            throw new ValidationException("Xưởng này có yêu cầu đang chờ. Hãy kiểm tra kết quả trước khi thao tác tiếp.");
        // On a retry the stored call is sent, not the caller's copy. This keeps a resend identical
        // to the first attempt.
        call = pending ?? call; ValidateLotCall(call, factory);
        // The request is journaled before sending. If the network or parsing fails later, the
        // request stays pending for PendingProductLotAsync.
        if (pending is null) await journal.WriteAsync(scope, call);
        RequireLotOwner(owner, session, factory, call.Operation);
        using var factoryScope = _session.UseFactory(factory);
        using var response = await SendCommandAsync(call);
        RequireLotOwner(owner, session, factory, call.Operation);
        // The reply counts as matched only when the request-id header parses to this call's
        // RequestId.
        var matched = response.Headers.TryGetValues("X-CymeLio-Request-Id", out var id)
            && Guid.TryParse(id.SingleOrDefault(), out var returned) && returned == call.RequestId;
        var outcome = response.Headers.TryGetValues("X-CymeLio-Product-Lot-Outcome", out var value) ? value.SingleOrDefault() : null;
        // Only a matched 400 or 409 marked "rejected" counts as a business answer. It clears the
        // journal and surfaces the server's message. A blank message throws an IOException and
        // leaves the request pending.
        if (matched && outcome == "rejected"
            && response.StatusCode is System.Net.HttpStatusCode.BadRequest or System.Net.HttpStatusCode.Conflict)
        {
            var message = await response.Content.ReadFromJsonAsync<string>();
            RequireLotOwner(owner, session, factory, call.Operation);
            if (string.IsNullOrWhiteSpace(message)) throw new IOException("Thiếu thông báo từ chối của CRM.");
            await journal.CompleteAsync(scope);
            throw new ValidationException(message);
        }
        // Server rejections are business answers; network/parse errors stay pending.
        await EnsureAsync(response);
        var reply = await response.Content.ReadFromJsonAsync(RemoteJson.Default.RemoteReply);
        var result = reply?.ProductLot;
        RequireLotOwner(owner, session, factory, call.Operation);
        // The committed lot must echo the request: a positive id in the same factory, and the same
        // id for edit or delete. IsActive must be false after delete and true otherwise.
        // Non-delete operations must match Code and Note, edit must also match Name, and create
        // must return both dates. For example, a delete whose reply has IsActive true fails this
        // check. Any mismatch keeps the journal entry.
        if (result is null || !matched || outcome != "committed"
            || result.Id <= 0 || result.FactoryId != factory
            || (call.Id > 0 && call.Id != result.Id)
            || result.IsActive == (call.Operation == "product-lots.delete")
            || call.Operation != "product-lots.delete"
                && (result.Code != call.ProductLot.Code || result.Note != call.ProductLot.Note
                    || call.Operation == "product-lots.edit" && result.Name != call.ProductLot.Name
                    || call.Operation == "product-lots.create" && (result.CreatedDateTime is null || result.ProductionLotDate is null)))
            throw new IOException("Chưa xác định kết quả lưu lô. Yêu cầu đã được giữ để kiểm tra lại.");
        // The journal is cleared only after the reply has been verified.
        await journal.CompleteAsync(scope);
        RequireLotOwner(owner, session, factory, call.Operation);
        return result;
        }
        finally { _lotGate.Release(); }
    }

    /// <summary>
    /// For example, owner "a" and factory 5 give "product-lot/a/5", one journal slot per owner and
    /// factory.
    /// </summary>
    private static string LotScope(string owner, long factory) => $"product-lot/{owner}/{factory}";

    private IWorkerTransferJournal LotJournal()
        => TransferJournal ?? throw new IOException("Chưa cấu hình nơi giữ yêu cầu lô sản phẩm.");

    /// <summary>
    /// Compares the captured owner and server session with their current values. It also requires a
    /// non-blocked user with at least one grant allowing the action. Factory 0 accepts any granted
    /// factory, and a null operation checks view rights instead of change rights.
    /// </summary>
    private void RequireLotOwner(string owner, Guid session, long factory = 0, string? operation = null)
    {
        RequireAccount(); var user = _session.User;
        if (owner != TransferScope(0) || session != _session.ServerSessionId || _session.AccountBlocked || user is null ||
            !user.FactoryGrants.Any(g => (factory == 0 || factory == g.FactoryId) && (operation is null
                ? ProductLots.CanView(user, _session.Platform, g.FactoryId)
                : ProductLots.CanChange(user, _session.Platform, g.FactoryId, operation))))
            throw new PermissionException("Phiên hoặc quyền thao tác lô sản phẩm đã thay đổi.");
    }

    private void ValidateLotCall(RemoteCall call, long factory)
    {
        // The equality forces create to carry Id 0 and no Expected snapshot. Any other operation
        // needs a positive Id, with Expected matching that Id and the factory. For example, an
        // edit of lot 12 in factory 3 needs Expected.Id 12 and Expected.FactoryId 3.
        if (call.RequestId == Guid.Empty || call.DatabaseId != _session.DatabaseId || call.FactoryId != factory ||
            ProductLots.Action(call.Operation) is null || call.ProductLot is not { } change ||
            (call.Operation == "product-lots.create") == (call.Id != 0 || change.Expected is not null) ||
            call.Operation != "product-lots.create" && (call.Id <= 0 || change.Expected?.Id != call.Id || change.Expected.FactoryId != factory))
            throw new IOException("Yêu cầu lô sản phẩm không khớp dữ liệu đã xác nhận.");
    }

    public IWorkerTransferJournal? WorkImportJournal { get; set; }

    /// <summary>
    /// Prefixes the transfer scope so import requests and worker-transfer requests keep separate
    /// journal slots.
    /// </summary>
    private string ImportScope(long factoryId) => "work-import/" + TransferScope(factoryId);

    /// <summary>
    /// Recomputing the scope and comparing it with the captured one catches a change of account or
    /// factory scope since the call began. Only Mobile and Wpf sessions with an open database may
    /// pass.
    /// </summary>
    private void RequireImportOwner(long factoryId, string scope, Guid sessionId)
    {
        RequireAccount();
        if (_session.Platform is not (AppPlatform.Mobile or AppPlatform.Wpf) || _session.AccountBlocked ||
            _session.DatabaseId == Guid.Empty || sessionId == Guid.Empty || sessionId != _session.ServerSessionId ||
            scope != ImportScope(factoryId) ||
            !CymeLio.Application.Services.WorkImportService.CanCreateAt(_session.User, _session.Platform, factoryId))
            throw new PermissionException("Phiên hoặc quyền tạo phiếu nhập kho tại xưởng đã thay đổi.");
    }

    public Task<WorkImportAvailability> ReadWorkImportAvailabilityAsync(long factoryId, DateOnly day)
        => ReadWorkImportSnapshotAsync(factoryId, day, "availability", MenuId.WorkImportCreate);
    public Task<WorkImportAvailability> ReadWorkImportPreviewAsync(long factoryId, DateOnly day)
        => ReadWorkImportSnapshotAsync(factoryId, day, "preview", MenuId.WorkImportChecking);

    private async Task<WorkImportAvailability> ReadWorkImportSnapshotAsync(
        long factoryId, DateOnly day, string endpoint, MenuId origin)
    {
        var date = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var data = await ReadWarehouseAsync<ImportAvailabilityWire>(factoryId, endpoint + "?date=" + date, origin).ConfigureAwait(false);
        // A PendingId, when present, must be positive and requires HasPending. For example,
        // PendingId 0 fails, while a null PendingId passes whatever HasPending says.
        if (data.FactoryId != factoryId || data.BusinessDate != day
            || string.IsNullOrWhiteSpace(data.SourceVersion) || data.PendingId is <= 0
            || data.PendingId is not null && !data.HasPending)
            throw new InvalidDataException("Số liệu nhập kho không khớp ngày hoặc xưởng đang mở.");
        return new(factoryId, day, data.SourceVersion, data.Closed, data.HasPending,
            data.PendingId, MapImportRows(data.Rows));
    }

    /// <summary>
    /// Ownership is checked before the send, after the response, on the error path and after
    /// parsing. A session change therefore surfaces as a PermissionException rather than as an HTTP
    /// error or stale data.
    /// </summary>
    private async Task<T> ReadWarehouseAsync<T>(long factoryId, string endpoint, MenuId origin)
    {
        var scope = ImportScope(factoryId);
        var sessionId = _session.ServerSessionId;
        RequireImportOwner(factoryId, scope, sessionId);
        using var factoryScope = _session.UseFactory(factoryId);
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/sync/work-import/" + endpoint);
        request.Headers.Authorization = new("Bearer", _token);
        request.Headers.Add("X-Session-Id", sessionId.ToString("D"));
        request.Headers.Add("X-App-Session-Id", _session.AppSessionId);
        AddScopeHeaders(request);
        using var response = await _http.SendAsync(request).ConfigureAwait(false);
        RequireImportOwner(factoryId, scope, sessionId);
        try
        {
            await EnsureAsync(response).ConfigureAwait(false);
        }
        catch
        {
            // Rethrows the original HTTP error only if the session still owns the scope.
            RequireImportOwner(factoryId, scope, sessionId);
            throw;
        }
        var data = await response.Content.ReadFromJsonAsync<T>().ConfigureAwait(false);
        RequireImportOwner(factoryId, scope, sessionId);
        return data ?? throw new InvalidDataException("Phản hồi kho từ CRM thiếu dữ liệu.");
    }

    private static WorkImportDifference[] MapImportRows(ImportRowWire[] data)
    {
        // Rejects a null array, null rows or fields, non-positive ids and duplicate ids.
        // Duplicates show up when the distinct count is lower than the length.
        if (data is null || data.Any(r => r is null || r.Id <= 0 || r.Code is null || r.Name is null
            || r.Number1 is null || r.Number2 is null || r.Result is null)
            || data.Select(r => r.Id).Distinct().Count() != data.Length)
            throw new InvalidDataException("Số liệu nhập kho không khớp ngày hoặc xưởng đang mở.");
        var rows = data.Select(r => new WorkImportDifference(r.Id, r.Code, r.Name,
            ReadQuantity(r.Number1), ReadQuantity(r.Number2), ReadQuantity(r.Result))).ToArray();
        // Each row must satisfy Number1 − Number2 = Result, with neither input negative. For
        // example, 10, 4, 6 passes and 10, 4, 5 throws.
        if (rows.Any(r => r.Number1 < 0 || r.Number2 < 0 || r.Number1 - r.Number2 != r.Result))
            throw new InvalidDataException("Số liệu nhập kho từ CRM không nhất quán.");
        return rows;
    }

    /// <summary>
    /// Takes the same gate as SubmitWorkImportAsync, so it never reads the journal while a
    /// submission is in progress.
    /// </summary>
    public async Task<RemoteCall?> ReadPendingWorkImportAsync(long factoryId)
    {
        var scope = ImportScope(factoryId); var sessionId = _session.ServerSessionId;
        // ForceYielding makes the continuation always run asynchronously, even when the semaphore
        // is free.
        await _workImportGate.WaitAsync().ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
        try
        {
            RequireImportOwner(factoryId, scope, sessionId);
            var call = await ImportJournal().ReadAsync(scope).ConfigureAwait(false);
            RequireImportOwner(factoryId, scope, sessionId);
            if (call is not null) ValidateImportCall(call, factoryId);
            return call;
        }
        finally { _workImportGate.Release(); }
    }

    public async Task<WorkImportCreated> SubmitWorkImportAsync(RemoteCall call)
    {
        var factoryId = call.FactoryId; var scope = ImportScope(factoryId);
        // The user id is captured up front so the receipt's creator can be compared with the user
        // who started the submission.
        var sessionId = _session.ServerSessionId; var actor = _session.User?.Id;
        await _workImportGate.WaitAsync().ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
        try
        {
        RequireImportOwner(factoryId, scope, sessionId);
        var journal = ImportJournal();
        var pending = await journal.ReadAsync(scope).ConfigureAwait(false);
        RequireImportOwner(factoryId, scope, sessionId);
        // Like the lot flow, a different pending request blocks new submissions. A matching one is
        // resent unchanged.
        if (pending is not null && pending.RequestId != call.RequestId)
            throw new ValidationException("Còn yêu cầu nhập kho đang chờ. Hãy xác minh yêu cầu đó trước.");
        call = pending ?? call;
        var input = ValidateImportCall(call, factoryId);
        if (pending is null) await journal.WriteAsync(scope, call).ConfigureAwait(false);
        RequireImportOwner(factoryId, scope, sessionId);
        using var factoryScope = _session.UseFactory(factoryId);
        // The owner check runs as a callback, so the acknowledgement step can recheck ownership
        // between its own awaits.
        var envelope = await ReceiveImportAckAsync<WarehouseResultWire>(call, () => RequireImportOwner(factoryId, scope, sessionId)).ConfigureAwait(false);
        // A rejection is final: the journal is cleared before the exception carries the server's
        // message.
        if (envelope.Outcome == "rejected")
        {
            await journal.CompleteAsync(scope).ConfigureAwait(false);
            RequireImportOwner(factoryId, scope, sessionId);
            throw new WorkImportRejectedException(envelope.Error!.Message);
        }
        // Missing, stale or unrelated results deliberately retain the idempotent
        // request for a later verification.
        var result = envelope.Result;
        // A missing result or target id keeps the journaled request and throws.
        if (result is null || envelope.TargetId <= 0) throw UnverifiedImport();
        var receipt = MapWarehouseReceipt(result, factoryId, envelope.TargetId);
        var lines = result.Lines.Select(l => new WorkImportLine(l.WorkId, l.Number)).ToArray();
        // The receipt must have the submitted business date, the starting user, status 0, no
        // deletion and the same lines. Otherwise the request stays pending for verification.
        if (receipt.BusinessDate != input.BusinessDate || receipt.CreatedByUserId != actor || receipt.Status != 0
            || receipt.Deleted || !WorkImportInput.SameLines(input.Lines, lines)) throw UnverifiedImport();
        // Completion happens only after every check passes. The returned value carries the
        // verified receipt as its Snapshot.
        await journal.CompleteAsync(scope).ConfigureAwait(false);
        RequireImportOwner(factoryId, scope, sessionId);
        return new(receipt.Id, factoryId, receipt.BusinessDate, receipt.CreatedByUserId, lines) { Snapshot = receipt };
        }
        finally { _workImportGate.Release(); }
    }
}
