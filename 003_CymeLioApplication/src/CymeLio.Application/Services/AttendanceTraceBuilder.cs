/*
 * Builds the diagnostic trace record for one attendance save or edit. The constructor fixes the
 * trace identity from the current session, including request id, actor, start time and whether the
 * work runs on the client or in the CRM server, and logs the first step. Step appends numbered
 * entries to one shared list, timed against a stopwatch started with the builder. Capture then
 * returns a copy with receipt snapshots and the actor. Complete takes that copy and adds durations
 * and a clock-change flag, while Failed builds a failure record straight from the identity; each
 * returned trace gets its own copy of the steps so far.
 */
using System.Diagnostics;

using System.Text.Json.Nodes;
using CymeLio.Core.Models;
using CymeLio.Core.Rules;

namespace CymeLio.Application.Services;

/// <summary>
/// Dựng hồ sơ chẩn đoán cho đúng một lần lưu/sửa. Thời gian monotonic do tiến trình đang chứng kiến
/// quyết định; đồng hồ tường được giữ riêng để phát hiện giờ hệ thống đổi giữa chừng.
/// </summary>
public sealed class AttendanceTraceBuilder
{
    /// <summary>
    /// Starts at construction, so step times and the fallback duration count from when the builder
    /// was created, independent of wall-clock changes.
    /// </summary>
    private readonly Stopwatch _watch = Stopwatch.StartNew();
    private readonly List<TraceStep> _steps = [];
    private readonly CurrentSession _session;
    private readonly IVietnamClock _clock;
    /// <summary>
    /// Milliseconds already spent before this builder existed: the workflow's elapsed time, or else
    /// the session's operation time. It is added to the stopwatch only when no workflow is
    /// attached.
    /// </summary>
    private readonly double? _workflowOffset;
    private readonly AttendanceTrace _identity;
    private readonly AttendanceWorkflow? _workflow;

    public string RequestId => _identity.RequestId;

    public AttendanceTraceBuilder(
        CurrentSession session,
        IVietnamClock clock,
        IDeviceContextProvider device,
        string operation,
        string request)
    {
        _session = session; _clock = clock; var workflow = session.ActiveAttendance; _workflow = workflow;
        _workflowOffset = workflow?.ElapsedMilliseconds ?? session.OperationElapsedMs;
        DeviceContext probe;
        // A failing device probe falls back to a placeholder context, so building the trace never
        // fails on that.
        try { probe = device.Get(); } catch (Exception) { probe = new DeviceContext("", "Không xác định", "unknown", ""); }

        var now = clock.Now;
        _identity = new AttendanceTrace
        {
            Id = Guid.NewGuid(),
            FactoryId = session.ActiveFactoryId <= 0 ? null : session.ActiveFactoryId,
            SessionId = session.SessionId,
            AppSessionId = session.AppSessionId,
            SourceDatabaseId = session.DatabaseId == Guid.Empty ? null : session.DatabaseId,
            RequestId = session.CommandRequestId ?? Guid.NewGuid().ToString("N"),
            CorrelationId = session.CorrelationId,
            Operation = operation,
            Application = session.Application,
            Device = probe,
            ActorId = session.User?.Id ?? 0,
            ActorAccount = session.User?.UserName ?? "",
            ActorName = session.User?.FullName ?? "",
            StartedAt = workflow?.Summary?.StartedAt ?? session.OperationStartedAt ?? now,
            RequestBody = request,
            ProcessingLocation = session.CommandRequestId is null ? "Client.Local" : "Server.CRM",
            BusinessServerCall = session.CommandRequestId is null ? "NotCalled" : "Called"
        };
        // Always step 1, whichever source created the request.
        Step("request.created", session.CommandRequestId is null
             ? "Đã nhận yêu cầu nghiệp vụ trên client"
             : "CRM đã nhận yêu cầu chấm công");
    }

    /// <summary>
    /// Numbers follow list order starting at 1, and each step keeps both the wall-clock time and
    /// the stopwatch milliseconds.
    /// </summary>
    public void Step(string name, string detail, string outcome = "Success") =>
        _steps.Add(new TraceStep(
            _steps.Count + 1, name, _identity.ProcessingLocation, _clock.Now,
            _watch.Elapsed.TotalMilliseconds, outcome, detail));

    public AttendanceTrace Capture(AppState state, AppUser actor, IEnumerable<long> ids, string response)
    {
        // A set, so duplicate ids collapse, and ids not in state.WorkData produce no receipt.
        var selected = ids.ToHashSet();
        // Missing lookups fall back to empty text, and a missing worker is named by id, e.g.
        // worker 42 becomes "#42". The boolean passed is the inverse of IsActive, and each line
        // amount is WholeDong(Number × Price).
        var receipts = state.WorkData.Where(r => selected.Contains(r.Id)).Select(r => new AttendanceReceiptSnapshot(
            r.Id, r.WorkerId,
            state.Workers.FirstOrDefault(w => w.Id == r.WorkerId)?.Code ?? "",
            state.Workers.FirstOrDefault(w => w.Id == r.WorkerId)?.FullName ?? "#" + r.WorkerId,
            state.Parts.FirstOrDefault(p => p.Id == r.PartId)?.Name ?? "",
            state.Machines.FirstOrDefault(m => m.Id == r.MachineId)?.Name ?? "",
            state.Serials.FirstOrDefault(s => s.Id == r.SerialId)?.Name ?? "",
            r.WorkGroupDataId, !r.IsActive, r.TotalPrice, r.Note, r.Description,
            state.WorkDataDetails.Where(d => d.WorkDataId == r.Id).Select(d =>
                new AttendanceReceiptLine(d.WorkId, d.ProductName(state.Works.FirstOrDefault(w => w.Id == d.WorkId)),
                    d.Number, d.Price, WageAmounts.WholeDong(d.Number * d.Price))
                { Unit = d.WorkUnitSnapshot }).ToArray())).ToArray();

        Step("transaction.recorded", "Phiếu, bản chụp và audit được chuẩn bị để ghi cùng giao dịch");
        // The actor passed in replaces the session user captured at construction.
        return _identity with
        {
            ActorId = actor.Id,
            ActorAccount = actor.UserName,
            ActorName = actor.FullName,
            CorrelationId = _session.CorrelationId,
            RecordedAt = _clock.Now,
            Receipts = receipts,
            ResponseBody = response,
            Steps = [.. _steps]
        };
    }

    public AttendanceTrace Complete(AttendanceTrace recorded, bool committed = false)
    {
        // Trong phiên CRM, transaction.commit thuộc tiến trình máy chủ; Client chỉ báo việc commit đã
        // được chuẩn bị.
        Step(_session.CommandRequestId is null || committed ? "transaction.committed" : "transaction.prepared",
             _session.CommandRequestId is null || committed
                 ? "Kho dữ liệu đã xác nhận lưu giao dịch thành công"
                 : "Hồ sơ chờ commit cùng phiếu chấm công trong CRM");
        var now = _clock.Now;
        // With a workflow its own elapsed time wins; otherwise, e.g., offset 1500 + stopwatch 800
        // = 2300 ms.
        var duration = _workflow?.ElapsedMilliseconds ?? _watch.Elapsed.TotalMilliseconds + _workflowOffset.GetValueOrDefault();
        var wall = (now - recorded.StartedAt).TotalMilliseconds;
        // Marks the clock as changed when wall time runs backwards or differs from the monotonic
        // duration by more than 2000 ms, e.g. 2300 vs 5000 gives 2700 and sets it.
        return recorded with
        {
            Revision = 2,
            FinishedAt = now,
            RecordedAt = now,
            DurationMs = duration,
            WallDurationMs = wall,
            ClockChanged = wall < 0 || Math.Abs(wall - duration) > 2000,
            Outcome = "Succeeded",
            Steps = [.. _steps]
        };
    }

    /// <summary>
    /// Starts from the identity, not from a captured trace, so a failure record carries no receipts
    /// and keeps the session actor.
    /// </summary>
    public AttendanceTrace Failed(Exception error)
    {
        Step("operation.failed", $"{error.GetType().Name}: {error.Message}", "Failure");
        var finished = _clock.Now;
        return _identity with
        {
            Outcome = "Failed",
            CorrelationId = _session.CorrelationId,
            RecordedAt = finished,
            FinishedAt = finished,
            DurationMs = _workflow?.ElapsedMilliseconds ??
                (_watch.Elapsed.TotalMilliseconds + _workflowOffset.GetValueOrDefault()),
            WallDurationMs = (finished - _identity.StartedAt).TotalMilliseconds,
            Steps = [.. _steps],
            ResponseBody = new JsonObject
            {
                ["outcome"] = "Failed",
                ["exceptionType"] = error.GetType().Name,
                ["message"] = error.Message
            }.ToJsonString()
        };
    }
}
