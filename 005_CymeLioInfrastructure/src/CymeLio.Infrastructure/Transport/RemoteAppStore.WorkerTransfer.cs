/*
 * Runs a worker transfer between factories as a journaled command. Under a gate, the request is
 * read from or written to a transfer journal keyed by the worker's scope, then validated and sent
 * under the journal's source factory. The journal is completed only when the server rejects that
 * exact request id or replies with a worker matching the journal. Ownership of the scope by the
 * captured session is rechecked after each await, so a session change mid-transfer stops further
 * journal or network work.
 */
using System.Net;
using System.Net.Http.Json;
using CymeLio.Core.Models;
using CymeLio.Core.Rules;
using CymeLio.Application;
using CymeLio.Application.Reporting;
using CymeLio.Application.Services;

namespace CymeLio.Infrastructure.Transport;

/// <summary>
/// A client-only store: reads and decisions come from the server.
/// </summary>
public sealed partial class RemoteAppStore : IRemoteAppStore, IAppStore, IDailyProductionStore, IAttendanceReadStore,
    IAttendanceDateStore, IAttendanceDeleteStore, IDeviceAccessStore, IWorkerTransferStore, IDisposable,
    IProductLotStore, IWorkImportCreation, IWorkImportOperations
{
    private async Task<WorkerSaveResult> RunWorkerTransferAsync(RemoteCall call)
    {
        var workerId = call.Id;
        var scope = TransferScope(workerId);
        // Session and factory are captured before waiting on the gate, so every later ownership
        // check compares against the values at call start.
        var sessionId = _session.ServerSessionId;
        var owner = _session.ActiveFactoryId;
        // One transfer runs at a time; the finally releases the gate on every exit, including
        // throws.
        await _transferGate.WaitAsync();
        try
        {
            RequireTransferOwner(scope, sessionId, workerId);
            var transferJournal = TransferJournal;
            if (transferJournal is null)
                throw new ValidationException("Chưa cấu hình nơi giữ yêu cầu chuyển xưởng.");
            var pending = await transferJournal.ReadAsync(scope);
            RequireTransferOwner(scope, sessionId, workerId);
            // A pending journal from an earlier attempt wins over the new call, so a retry resends
            // the original request, RequestId included; a fresh call is stamped with the current
            // factory and database.
            var journal = pending ?? call with
            {
                FactoryId = owner,
                DatabaseId = _session.DatabaseId
            };
            // Only factories 1 and 5 pass, and they must differ: 1 to 5 passes while 5 to 5
            // throws. Nothing is deleted here, so a mismatched stored journal stays.
            if (journal.Operation != "workers.transfer"
                    || journal.DatabaseId != _session.DatabaseId
                    || journal.Id != workerId || journal.Id <= 0
                    || journal.FactoryId is not (1 or 5) || journal.TargetFactoryId is not (1 or 5)
                    || journal.TargetFactoryId == journal.FactoryId
                    || string.IsNullOrWhiteSpace(journal.ExpectedWorkerVersion) || journal.Ids.Length == 0
                    || journal.Ids.Any(id => id <= 0))
            {
                throw new ValidationException("Yêu cầu chuyển xưởng không thuộc dữ liệu hiện tại. Giữ lại để đối chiếu.");
            }
            // When no journal exists, record the command before it is sent.
            if (pending is null)
                await transferJournal.WriteAsync(scope, journal);
            RequireTransferOwner(scope, sessionId, workerId);
            using var factoryScope = _session.UseFactory(journal.FactoryId);
            using var response = await SendCommandAsync(journal);
            RequireTransferOwner(scope, sessionId, workerId);
            // A 400 or 409 counts as a definite refusal only when both headers name this request
            // id as rejected; the journal is then completed before EnsureAsync examines the
            // response.
            if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Conflict
                && response.Headers.TryGetValues("X-Worker-Transfer-Outcome", out var outcomes)
                && outcomes.SingleOrDefault() == "rejected"
                && response.Headers.TryGetValues("X-Worker-Transfer-Request", out var rejectedRequests)
                && rejectedRequests.SingleOrDefault() == journal.RequestId.ToString("D"))
            {
                await transferJournal.CompleteAsync(scope);
            }
            await EnsureAsync(response, false);
            var reply = await response.Content.ReadFromJsonAsync(RemoteJson.Default.RemoteReply);
            var worker = reply?.Worker;
            RequireTransferOwner(scope, sessionId, workerId);
            // Release a pending journal only after the reply carries the same worker
            // identity, target factory and department ids as the journal.
            if (worker is not null
                && worker.Worker.Id == journal.Id && worker.Worker.FactoryId == journal.TargetFactoryId
                && (worker.Worker.PartId <= 0
                    ? worker.DepartmentLinks is { } links
                      && links.All(p => p.WorkerId == journal.Id && p.PartId > 0)
                      && links.Where(p => p.IsActive).Select(p => p.PartId).Order().SequenceEqual(journal.Ids.Order())
                    : worker.Worker.DepartmentIds().SequenceEqual(journal.Ids)))
            {
                await transferJournal.CompleteAsync(scope);
                return worker;
            }
            // A malformed or nonmatching reply is not a refused command: the journal
            // is kept so the request can be sent again.
            throw new IOException("Chưa xác định kết quả chuyển xưởng. Yêu cầu đã được giữ để xác minh lại.");
        }
        finally { _transferGate.Release(); }
    }
}
