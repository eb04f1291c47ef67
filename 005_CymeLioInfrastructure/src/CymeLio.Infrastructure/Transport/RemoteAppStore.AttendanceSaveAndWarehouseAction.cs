/*
 * Sends attendance saves and warehouse actions to the remote server and accepts a reply only after
 * checking it against what was requested. Both paths capture the server session id and an
 * ownership scope up front, then re-check ownership after each await so a result is never returned
 * for a changed session or factory. Attendance replies are checked for the echoed request id, the
 * outcome header, workers, lines and recomputed pay. Warehouse actions run one at a time behind a
 * shared gate and are journaled before sending, so a pending call is replayed with its original
 * request.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Threading.Tasks;
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;
using CymeLio.Tracking.Contracts;
namespace CymeLio.Infrastructure.Transport;

public sealed partial class RemoteAppStore : IRemoteAppStore
{
    public async Task<AttendanceResult> SaveAttendanceAsync(RemoteCall call)
    {
        // A missing attendance body fails before any ownership check or network call.
        var attendance = call.Attendance ?? throw new InvalidDataException("Yêu cầu thiếu nội dung chấm công.");
        var sessionId = _session.ServerSessionId;
        var scope = TransferScope((int)attendance.MenuId);
        RequireEntryOwner(attendance.MenuId, call.FactoryId, scope, sessionId);
        // The operation must be exactly "attendance.save", carry a non-empty request id and target
        // the session's current database.
        if (call.Operation != "attendance.save" || call.RequestId == Guid.Empty || call.DatabaseId != _session.DatabaseId)
            throw new InvalidDataException("Nguồn yêu cầu chấm công không hợp lệ.");
        using var response = await SendCommandAsync(call);
        RequireEntryOwner(attendance.MenuId, call.FactoryId, scope, sessionId);
        // True only when the header holds one value that parses to this call's request id;
        // SingleOrDefault throws if the header repeats.
        var requestMatched = response.Headers.TryGetValues("X-CymeLio-Request-Id", out var values) &&
            Guid.TryParse(values.SingleOrDefault(), out var echoedId) && echoedId == call.RequestId;
        var outcome = response.Headers.TryGetValues("X-CymeLio-Attendance-Outcome", out var outcomeValues) ? outcomeValues.SingleOrDefault() : null;
        // A typed rejection is raised only for an echoed id, a "rejected" outcome and status 400
        // or 409; any other failure goes through EnsureAsync.
        if (requestMatched && outcome == "rejected" && response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Conflict)
        {
            var rejection = await response.Content.ReadFromJsonAsync<string>();
            RequireEntryOwner(attendance.MenuId, call.FactoryId, scope, sessionId);
            throw new AttendanceRejectedException(rejection ?? "CRM đã từ chối phiếu. Hãy kiểm tra lại.");
        }
        // On failure, ownership is checked again before the original exception is rethrown.
        try { await EnsureAsync(response, false); }
        catch { RequireEntryOwner(attendance.MenuId, call.FactoryId, scope, sessionId); throw; }
        var received = (await response.Content.ReadFromJsonAsync(RemoteJson.Default.RemoteReply))?.Attendance;
        RequireEntryOwner(attendance.MenuId, call.FactoryId, scope, sessionId);
        // Packing is checked against the expected worker list; every other menu uses the submitted
        // worker ids.
        var expectedWorkers = attendance.MenuId == MenuId.Packing ? attendance.ExpectedWorkerIds : attendance.WorkerIds;
        // Workers must come back sorted ascending, with one distinct positive work-data id each.
        // Expected workers [7, 3] need WorkerIds [3, 7], and WorkDataIds [11, 11] fail the
        // distinct count. Lines must equal the expected lines in order.
        if (!requestMatched || outcome != "committed" || received?.Date is null || received.Date == DateOnly.MinValue ||
            expectedWorkers is not { Length: > 0 } || received.WorkerIds is null || !received.WorkerIds.SequenceEqual(expectedWorkers.Order()) ||
            received.WorkDataIds is null || received.WorkDataIds.Length != expectedWorkers.Length || received.WorkDataIds.Any(id => id <= 0) ||
            received.WorkDataIds.Distinct().Count() != expectedWorkers.Length || attendance.ExpectedLines is not { Length: > 0 } ||
            received.Lines is null || !received.Lines.AsSpan().SequenceEqual(attendance.ExpectedLines))
        {
            throw new IOException("Chưa xác minh được ngày, công nhân hoặc dòng phiếu. Yêu cầu được giữ để thử lại.");
        }
        var quantities = attendance.ExpectedLines.Select(l => new QuantityLine(l.WorkId, l.Number, l.Price)).ToArray();
        // Pay is recomputed from the confirmed lines and worker count; the reply's total and
        // per-worker shares must match it exactly, in the same order.
        var committedCost = AttendanceCalculator.Calculate(quantities, expectedWorkers.Length);
        if (received.Total != committedCost.Total || received.Shares is null || !received.Shares.AsSpan().SequenceEqual(committedCost.Shares))
            throw new IOException("Tiền công trong phản hồi không khớp phiếu đã xác nhận.");
        var requiresGroup = MenuCatalog.RequiresGroupReceipt(attendance.MenuId, call.FactoryId);
        // Excuses an absent group receipt in factory 1 for the removal menus, or for flour
        // handling with a single worker, when the request did not demand one.
        var missingLegacyGroup = !attendance.RequireGroupReceipt && call.FactoryId == 1 &&
            ((attendance.MenuId is MenuId.DayRemoval or MenuId.NightRemoval) ||
             (attendance.MenuId == MenuId.FlourHandling && expectedWorkers.Length == 1));
        // Because != binds tighter than &&, a negative id is always rejected, while a group id
        // that is present or absent against requiresGroup is tolerated only in the excused legacy
        // case.
        if (received.WorkGroupDataId < 0 || (received.WorkGroupDataId > 0) != requiresGroup && !missingLegacyGroup)
            throw new IOException("Mã phiếu nhóm trong phản hồi không hợp lệ.");
        // The returned Packing group must match the confirmed group id, and its working, eligible
        // member ids, sorted, must equal the returned workers.
        if (attendance.MenuId == MenuId.Packing && (received.Packing?.Group is not { } group ||
            group.GroupId != attendance.WorkerGroupId || group.Members is null ||
            !group.Members.Where(m => m.IsWorking && m.IsEligible).Select(m => m.Id).Order().SequenceEqual(received.WorkerIds)))
        {
            throw new IOException("Nhóm Đóng gói trong phản hồi khác với nhóm đã xác nhận.");
        }
        return received;
    }

    /// <remarks>Serializes all unresolved warehouse actions behind one process gate and
    /// keeps the pending call before the first write.</remarks>
    private async Task<WorkImportActionResult> HandleWarehouseActionAsync(RemoteCall call)
    {
        var factory = call.FactoryId;
        var origin = call.Menu;
        var sessionId = _session.ServerSessionId;
        var scope = ImportScope(factory);
        void RequireOwner() => RequireWarehouseOwner(factory, scope, sessionId, origin);
        var actor = _session.User?.Id;
        // ForceYielding makes the await yield even when the gate is free at once.
        await _workImportGate.WaitAsync().ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
        try
        {
            RequireOwner();
            var journal = ImportJournal();
            var journalScope = WarehouseActionScope(factory, origin);
            var unresolved = await journal.ReadAsync(journalScope).ConfigureAwait(false);
            RequireOwner();
            // A different pending request blocks new actions; a call with the same request id
            // resumes it.
            if (unresolved is not null && unresolved.RequestId != call.RequestId)
                throw new ValidationException("Còn yêu cầu kho đang chờ. Hãy xác minh yêu cầu đó trước.");
            call = unresolved ?? call;
            var businessDate = ValidateWarehouseAction(call, factory, origin);
            // Only confirm and delete need a permission, and it is re-checked even when a
            // journaled call is replayed.
            var required = call.Operation switch { "workImport.confirm" => ActionPermission.ConfirmWorkImport, "workImportChecking.delete" => ActionPermission.DeleteWorkImportChecking, _ => (ActionPermission?)null };
            if (required is ActionPermission claim && !Access.CanPerform(_session.User, claim, AppPlatform.Wpf, factory))
                throw new PermissionException("Bạn không còn quyền thực hiện thao tác kho tại xưởng này.");
            if (unresolved is null)
            {
                // Writing before sending leaves an interrupted call in the journal for replay.
                await journal.WriteAsync(journalScope, call).ConfigureAwait(false);
            }
            RequireOwner();
            using var active = _session.UseFactory(factory);
            var envelope = await ReceiveImportAckAsync<WarehouseResultWire>(call, RequireOwner).ConfigureAwait(false);
            if (envelope.Outcome == "rejected")
            {
                // Completing the entry on rejection keeps it from blocking later actions.
                await journal.CompleteAsync(journalScope).ConfigureAwait(false);
                RequireOwner();
                throw new WorkImportRejectedException(envelope.Error.Message);
            }
            var result = MapWarehouseAction(call, envelope, businessDate, actor);
            // The entry is completed only after mapping succeeds; if mapping throws, the call
            // stays pending.
            await journal.CompleteAsync(journalScope).ConfigureAwait(false);
            RequireOwner();
            return result;
        }
        finally { _workImportGate.Release(); }
    }
}
