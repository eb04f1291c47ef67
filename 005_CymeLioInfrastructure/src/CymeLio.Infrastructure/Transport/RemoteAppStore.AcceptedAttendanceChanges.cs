/*
 * Sends delete, date-change and attendance-save commands for accepted attendance to the server,
 * trusting a result only when the response proves which attempt it answers. The delete and
 * date-change paths share the `_dateGate` semaphore, so they run one at a time. Each records its
 * request in a transfer journal under a scope key before sending. A held request is resent
 * unchanged on the next call, and the server's ownership checks are repeated after every await. An
 * entry is completed when the server rejects the same attempt or commits it with a matching
 * payload. Any other answer raises `IOException` and leaves the entry held for verification.
 */
namespace CymeLio.Infrastructure.Transport;

using System.Net.Http.Json;
using System.Buffers;
using System.Security.Authentication;
using System.Text.Json;
using CymeLio.Application;
using CymeLio.Application.Reporting;
using CymeLio.Core.Navigation;
using CymeLio.Tracking.Contracts;

public sealed partial class RemoteAppStore : IRemoteAppStore
{
    public async Task<long[]> DeleteAcceptedWorkerCardsAsync(RemoteCall call)
    {
        MenuId menu = call.Menu;
        string scope = DeleteScope(menu);
        // The session id is read before waiting on the gate, so every later owner check compares
        // against the session that started this call.
        Guid sessionId = _session.ServerSessionId;
        await _dateGate.WaitAsync();
        try
        {
            RequireDeleteOwner(menu, scope, sessionId);
            IWorkerTransferJournal journal = TransferJournal
                ?? throw new CymeLio.Core.Rules.ValidationException("Chưa cấu hình nơi giữ yêu cầu xóa.");
            RemoteCall? pending = await journal.ReadAsync(scope);
            RequireDeleteOwner(menu, scope, sessionId);
            // A held request with the same RequestId is treated as a retry of that request; a
            // different RequestId blocks new deletes until the held one is resolved.
            if (pending is not null && pending.RequestId != call.RequestId)
                throw new CymeLio.Core.Rules.ValidationException(
                    "Có yêu cầu xóa đang chờ. Hãy kiểm tra lại yêu cầu đó trước.");
            // When a request is held, it replaces the incoming call completely, so a retry resends
            // the stored ids, factory and database. Only a new call is stamped with the current
            // session's factory and database.
            call = pending ?? call with
            {
                FactoryId = _session.ActiveFactoryId,
                DatabaseId = _session.DatabaseId
            };
            ValidateDelete(call, menu);
            // The request is journaled before sending, so a lost or unclear response still leaves
            // it recorded under the scope.
            if (pending is null) await journal.WriteAsync(scope, call);
            RequireDeleteOwner(menu, scope, sessionId);
            using HttpResponseMessage response = await SendCommandAsync(call);
            RequireDeleteOwner(menu, scope, sessionId);
            // The echoed request id must be a single parsable value equal to this call's
            // RequestId; an absent or unparsable header makes sameAttempt false.
            bool sameAttempt = response.Headers.TryGetValues("X-CymeLio-Request-Id", out var values)
                               && Guid.TryParse(values.SingleOrDefault(), out Guid answered)
                               && answered == call.RequestId;
            string? outcome = response.Headers.TryGetValues("X-CymeLio-Attendance-Outcome", out var outcomes)
                ? outcomes.SingleOrDefault() : null;
            // The entry is completed only on an explicit "rejected" outcome with status 400 or 409
            // for this same attempt, because only then is the server known not to have applied it.
            if (sameAttempt && outcome is "rejected"
                && response.StatusCode is System.Net.HttpStatusCode.BadRequest or System.Net.HttpStatusCode.Conflict)
                await journal.CompleteAsync(scope);
            await EnsureAsync(response);
            RemoteReply? reply = await response.Content.ReadFromJsonAsync(
                RemoteJson.Default.RemoteReply);
            long[]? deleted = reply?.Ids;
            RequireDeleteOwner(menu, scope, sessionId);
            // The returned ids are sorted before comparing with call.Ids, so call.Ids must already
            // be ascending. For example, a reply of [7, 3] matches call.Ids [3, 7] but not [7, 3].
            // The unsorted reply is what gets returned.
            if (!sameAttempt || outcome is not "committed" || deleted is null
                || !deleted.Order().SequenceEqual(call.Ids))
                throw new IOException(
                    "Chưa xác định kết quả xóa. Yêu cầu đã được giữ để kiểm tra lại.");
            await journal.CompleteAsync(scope);
            RequireDeleteOwner(menu, scope, sessionId);
            return deleted;
        }
        finally { _dateGate.Release(); }
    }
    public async Task<AttendanceDateResult> ChangeAcceptedAttendanceDateAsync(
        RemoteCall call)
    {
        // The operation name alone chooses group mode, which also decides the scope key and the
        // GroupId expected in the reply.
        bool group = call.Operation == "attendance.group.date.update";
        long id = call.Id;
        string scope = DateScope(id, group);
        Guid sessionId = _session.ServerSessionId;
        await _dateGate.WaitAsync();
        try
        {
            RequireDateOwner(id, group, scope, sessionId);
            IWorkerTransferJournal journal = TransferJournal
                ?? throw new CymeLio.Core.Rules.ValidationException("Chưa cấu hình nơi giữ yêu cầu sửa ngày.");
            RemoteCall? pending = await journal.ReadAsync(scope);
            RequireDateOwner(id, group, scope, sessionId);
            call = pending ?? call with
            {
                FactoryId = _session.ActiveFactoryId,
                DatabaseId = _session.DatabaseId
            };
            AttendanceDateChange? change = call.AttendanceDateChange;
            // A held request is checked against the current id, operation, factory and database. A
            // mismatch throws without touching the journal, so the held entry stays for
            // reconciliation.
            if (change is null || call.RequestId == Guid.Empty
                || (call.Operation != (group
                        ? "attendance.group.date.update" : "attendance.date.update"))
                || call.Id != id || call.FactoryId != _session.ActiveFactoryId
                || call.DatabaseId != _session.DatabaseId)
                throw new IOException(
                    "Yêu cầu sửa ngày không khớp phiếu đang mở. Hãy đối chiếu trước khi thử lại.");
            if (pending is null) await journal.WriteAsync(scope, call);
            RequireDateOwner(id, group, scope, sessionId);
            using HttpResponseMessage response = await SendCommandAsync(call);
            RequireDateOwner(id, group, scope, sessionId);
            bool sameAttempt = response.Headers.TryGetValues(
                    "X-CymeLio-Request-Id", out var values)
                && Guid.TryParse(values.FirstOrDefault(), out Guid answered)
                && answered == call.RequestId;
            string? outcome = response.Headers.TryGetValues(
                "X-CymeLio-Attendance-Outcome", out var statuses)
                ? statuses.FirstOrDefault() : null;
            if (sameAttempt && outcome is "rejected"
                && response.StatusCode is System.Net.HttpStatusCode.BadRequest
                    or System.Net.HttpStatusCode.Conflict)
                await journal.CompleteAsync(scope);
            await EnsureAsync(response);
            RemoteReply? reply = await response.Content.ReadFromJsonAsync(
                RemoteJson.Default.RemoteReply);
            AttendanceDateResult? changed = reply?.AttendanceDate;
            RequireDateOwner(id, group, scope, sessionId);
            // The reply must echo the requested date and the group id (0 for a single receipt).
            // Its receipt ids must be in ascending order and equal the sorted expected ids, e.g.
            // expected [12, 5] requires exactly [5, 12].
            if (!sameAttempt || outcome is not "committed" || changed is null
                || changed.Date != change.Date
                || changed.GroupId != (group ? id : 0)
                || !changed.ReceiptIds.SequenceEqual(
                    change.ExpectedReceipts.Select(row => row.Id).Order()))
                throw new IOException(
                    "Chưa xác định kết quả sửa ngày. Yêu cầu đã được giữ để xác minh.");
            await journal.CompleteAsync(scope);
            RequireDateOwner(id, group, scope, sessionId);
            return changed;
        }
        finally { _dateGate.Release(); }
    }

    /// <summary>
    /// Unlike the two methods above, this one does not take the gate or write the journal. It only
    /// completes an entry under a fixed scope chosen by group or single attendance.
    /// </summary>
    public async Task<AttendanceResult> SaveAcceptedAttendanceRequestAsync(
        RemoteCall call)
    {
        AttendanceInput input = call.Attendance!;
        Guid sessionId = _session.ServerSessionId;
        string scope = input.WorkerGroupId == 0
            ? "attendance.single" : "attendance.group";
        using HttpResponseMessage response = await SendCommandAsync(call);
        bool sameAttempt = response.Headers.TryGetValues(
                "X-CymeLio-Request-Id", out var values)
            && Guid.TryParse(values.FirstOrDefault(), out Guid answered)
            && answered == call.RequestId;
        string? outcome = response.Headers.TryGetValues(
            "X-CymeLio-Attendance-Outcome", out var statuses)
            ? statuses.FirstOrDefault() : null;
        // The `or` here belongs to the pattern, so the condition means the outcome is "rejected"
        // or "superseded", together with status 400 or 409.
        if (sameAttempt && outcome is "rejected" or "superseded"
            && response.StatusCode is System.Net.HttpStatusCode.BadRequest
                or System.Net.HttpStatusCode.Conflict)
            await TransferJournal!.CompleteAsync(scope);
        await EnsureAsync(response);
        RemoteReply? reply = await response.Content.ReadFromJsonAsync(
            RemoteJson.Default.RemoteReply);
        AttendanceResult? saved = reply?.Attendance;
        // Because `&&` binds tighter than `||`, the session check applies only when a
        // TransferSession exists. The ids are compared as "D"-formatted strings, ignoring case.
        if (TransferSession is not null && !string.Equals(TransferSession.SessionId,
                sessionId.ToString("D"), StringComparison.OrdinalIgnoreCase)
            || !sameAttempt
            || outcome is "rejected" or "superseded" || saved is null
            || saved.WorkDataIds.Length == 0 || saved.Date is null
            || (saved.WorkGroupDataId > 0) != (input.WorkerGroupId > 0)
            || !saved.WorkerIds
                .Order().SequenceEqual(input.WorkerIds.Order()))
            throw new System.IO.IOException(
                "Chưa xác định kết quả. Vui lòng mở lại ca rồi kiểm tra trước khi chốt tiếp.");
        // The entry is completed only for "committed". A reply that passes the checks with a
        // different outcome value is returned, but its journal entry stays in place.
        if (sameAttempt && outcome is "committed")
            await TransferJournal!.CompleteAsync(scope);
        return saved;
    }
}
