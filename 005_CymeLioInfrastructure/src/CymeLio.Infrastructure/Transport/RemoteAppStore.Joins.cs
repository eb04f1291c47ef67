/*
 * Joins public and internal method names onto implementations elsewhere in the store, and adds
 * three session guards. RunCommandVoidAsync sends the group-member "working" command and counts it
 * as done only when the reply echoes the sent request id and reports the outcome "committed".
 * EnsureSameScope and EnsureReportSession compare a captured session snapshot with the current
 * session and device id. On any difference they throw OperationCanceledException, so callers drop
 * results that belong to a session that has since changed.
 */
using System.Net;
using System.Net.Http.Json;
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;

namespace CymeLio.Infrastructure.Transport;

/// <summary>Interface and caller names joined to the pieces that do the work, and the few checks no piece declares.</summary>
public sealed partial class RemoteAppStore
{
    /// <summary>
    /// These members only forward to the named implementation, with the same arguments and result.
    /// </summary>
    public Task<WorkerSaveResult> TransferWorkerAsync(RemoteCall call) => RunWorkerTransferAsync(call);
    public Task<long[]> SubmitAttendanceDeleteAsync(RemoteCall call) => DeleteAcceptedWorkerCardsAsync(call);
    public Task<AttendanceDateResult> SubmitAttendanceDateAsync(RemoteCall call) => ChangeAcceptedAttendanceDateAsync(call);
    public Task<WorkImportActionResult> SubmitWorkImportActionAsync(RemoteCall call) => HandleWarehouseActionAsync(call);
    public Task<AppState?> ReadEntryCatalogAsync(MenuId menu) => LoadAttendanceEntryStateAsync(menu);
    private Task LogoutCoreAsync() => ClearRememberedSessionAsync();
    private Task ForgetRevokedBearerAsync(Guid id) => ForgetRememberedSessionIfCurrentAsync(id);
    private Task<AttendanceResult> RunCommandAsync(RemoteCall call) => SaveAttendanceAsync(call);

    public ServerSession? TransferSession { get; set; }

    private async Task RunCommandVoidAsync(RemoteCall call)
    {
        RequireAccount();
        // The id is captured before the await so that a session swap during the request can be
        // detected afterwards.
        var sessionId = _session.ServerSessionId;
        // Only this one operation, with a non-empty request id and the current database, is sent
        // at all.
        if (call.Operation != "groups.member.working" || call.RequestId == Guid.Empty || call.DatabaseId != _session.DatabaseId)
            throw new InvalidDataException("Nguồn yêu cầu đổi thành viên nhóm không hợp lệ.");
        using var response = await SendCommandAsync(call);
        // The session is checked before any header is read, so a reply that belongs to an old
        // session is never interpreted.
        if (sessionId != _session.ServerSessionId) throw new OperationCanceledException("Phiên đã thay đổi. Yêu cầu được giữ để xác minh.");
        // A missing header or one that is not a GUID leaves matched false.
        var matched = Guid.TryParse(Header(response, "X-CymeLio-Request-Id"), out var echoed) && echoed == call.RequestId;
        var outcome = Header(response, "X-CymeLio-Attendance-Outcome");
        // A rejection counts only with a matching id, the outcome "rejected" and status 400 or
        // 409. The body is read as a JSON string for the message, and a built-in message is used
        // when that string is null.
        if (matched && outcome == "rejected" && response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Conflict)
            throw new GroupMemberChangeRejectedException(await response.Content.ReadFromJsonAsync<string>() ?? "CRM đã từ chối thay đổi thành viên nhóm.");
        await EnsureAsync(response, false);
        // Even a success status throws here unless the id matched and the outcome is "committed";
        // the IOException keeps the request for a later retry.
        if (!matched || outcome != "committed")
            throw new IOException("Chưa xác minh được thay đổi thành viên nhóm. Yêu cầu được giữ để thử lại.");
    }

    private void EnsureSameScope((long? User, Guid ServerSessionId, string DeviceId, Guid DatabaseId, long FactoryId) scope)
    {
        // Tuple equality checks all five members, so switching only the active factory also
        // cancels the load.
        if (scope != (_session.User?.Id, _session.ServerSessionId, _deviceId, _session.DatabaseId, _session.ActiveFactoryId))
            throw new OperationCanceledException("Phiên tải đã thay đổi.");
    }

    private void EnsureReportSession(Guid sessionId, long userId, Guid databaseId, string deviceId)
    {
        RequireAccount();
        // Unlike EnsureSameScope, the active factory is not compared, so a report stays valid
        // across factory switches.
        if (sessionId != _session.ServerSessionId || userId != _session.User?.Id || databaseId != _session.DatabaseId || deviceId != _deviceId)
            throw new OperationCanceledException("Phiên báo cáo đã thay đổi. Hãy mở lại báo cáo.");
    }
}
