/*
 * Builds audit records that follow one attendance entry session through its stages, and passes
 * them to the presentation context's audit store. Capture advances the audit state kept on the
 * draft (revision, save attempts, first entry duration) and measures elapsed time from the session
 * start. It then packs a JSON session summary and an optional error summary into an AuditEntry.
 * Capture returns null instead of throwing when auditing is unavailable or a step inside its try
 * block fails. WriteAsync ignores that null and only traces storage errors.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using CymeLio.Application;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Presentation;
using CymeLio.Wpf.ViewModels;

namespace CymeLio.Wpf.Services;

internal sealed class AttendanceEntryAudit(
    PresentationContext ui,
    MenuId menu,
    long factory)
{
    // 366 days in milliseconds.
    private const long MaxElapsedMs = 31_622_400_000L;
    /// <summary>
    /// Actor and session identifiers are copied once at construction. A missing user gives Id 0,
    /// which makes Capture skip auditing.
    /// </summary>
    private readonly (long Id, string Name, string Account) _actor = (
        ui.Session.User?.Id ?? 0,
        ui.Session.User?.FullName ?? "",
        ui.Session.User?.UserName ?? "");
    private readonly Guid _database = ui.Session.DatabaseId;
    private readonly Guid _serverSession = ui.Session.ServerSessionId;
    private readonly string _appSession = ui.Session.AppSessionId;

    public AuditEntry? Capture(
        AttendanceEntryDraft draft,
        long[] workers,
        string stage,
        string description,
        AttendanceResult? receipt = null,
        Exception? error = null,
        long? saveDurationMs = null)
    {
            // Auditing needs an audit store, a signed-in user, and non-empty database and server
            // session ids. Without all of them no entry is built.
            if (ui.Audit == null || _actor.Id <= 0
                || _database == Guid.Empty || _serverSession == Guid.Empty)
            {
                return null;
            }
            try
            {
            DeviceContext device = ui.Device.Get();
                DateTime observedAt = ui.Clock.Now;
                // The first capture for a draft starts its audit state at the current time, with
                // zero revision and zero attempts.
                AttendanceEntryAuditState previous =
                    draft.Audit ?? new(observedAt, 0, 0, null);
                // If the clock reads earlier than the recorded start, the start time is used
                // instead, so elapsed time cannot go negative.
                DateTime lastActivityAt = observedAt < previous.StartedAt
                    ? previous.StartedAt
                    : observedAt;
            // Elapsed time is floored at any recorded entry duration and capped at 366 days. For
            // example, a start at 10:00:00 and activity at 10:05:00 give 300000 ms, but a recorded
            // entry duration of 400000 ms lifts the result to 400000.
            long elapsed = Math.Clamp(
                (long)(lastActivityAt - previous.StartedAt).TotalMilliseconds,
                previous.EntryDurationMs ?? 0,
                MaxElapsedMs);
                // Each capture raises the revision under checked arithmetic, so an overflow falls
                // into the catch and yields null. Only the save_clicked stage counts an attempt.
                // The entry duration is fixed at the first save click and kept unchanged
                // afterwards.
                draft.Audit = previous with
                {
                    Revision = checked(previous.Revision + 1),
                    SaveAttempts = previous.SaveAttempts
                        + (stage == "save_clicked" ? 1 : 0),
                    EntryDurationMs = previous.EntryDurationMs
                        ?? (stage == "save_clicked" ? elapsed : null),
                };
                previous = draft.Audit;
                string payloadSession = draft.Workflow.ToString("N");
                // The request id comes from a pending remote save when there is one, and is empty
                // otherwise.
                string requestSession = draft.Pending?.RequestId.ToString("N") ?? "";
                // A receipt marks the session Completed whatever the stage is. Only Completed and
                // Cancelled sessions get a FinishedAt.
                string status = receipt != null ? "Completed"
                    : stage == "cancelled" ? "Cancelled"
                    : "InProgress";
                // Worker ids come first from the ids the pending save expected, then from the ids
                // it carried, then from the caller's list. Save duration is capped at elapsed
                // time, and total duration is reported only when there is a receipt.
                var session = new AttendanceSessionSummary
                {
                    SessionId = payloadSession,
                    AppSessionId = _appSession,
                    Application = "WPFApp",
                    UserId = _actor.Id,
                    UserName = _actor.Name,
                    AccountName = _actor.Account,
                    Device = device,
                    FactoryId = factory,
                    SourceDatabaseId = _database,
                    MenuId = (int)menu,
                    Department = MenuCatalog.Get(menu).Title,
                    StartedAt = previous.StartedAt,
                    LastActivityAt = lastActivityAt,
                    FinishedAt = status == "InProgress" ? null : lastActivityAt,
                    Status = status,
                    ElapsedMs = elapsed,
                    EntryDurationMs = previous.EntryDurationMs,
                    SaveDurationMs = saveDurationMs.HasValue
                        ? Math.Min(saveDurationMs.Value, elapsed) : null,
                    TotalDurationMs = receipt != null ? elapsed : null,
                    Revision = previous.Revision,
                    SaveAttempts = previous.SaveAttempts,
                    WorkerIds = draft.Pending?.Attendance?.ExpectedWorkerIds
                        ?? draft.Pending?.Attendance?.WorkerIds
                        ?? workers,
                    WorkDataIds = receipt?.WorkDataIds ?? [],
                    WorkGroupDataId = receipt?.WorkGroupDataId ?? 0,
                    Note = description,
                };
                // Error details hold only the draft step, whether a remote request was pending,
                // the exception type name and any HTTP status code. The exception message is not
                // recorded. Without an error the response is an empty JSON object.
                string failure = error is null ? "{}" : JsonSerializer.Serialize(new
                {
                    Step = draft.Step.ToString(),
                    Remote = draft.Pending != null,
                    Kind = error.GetType().Name,
                    Status = error is HttpRequestException http ? (int?)http.StatusCode : null,
                });
                // The last positional argument uses the request id, or the workflow id when there
                // is no request id.
                return new(
                    Id: Guid.NewGuid(),
                    Time: lastActivityAt,
                    UserId: _actor.Id,
                    Operation: "attendance.session." + stage,
                    Description: description,
                    Device: device,
                    Success: error == null,
                    Request: JsonSerializer.Serialize(
                        session,
                        AttendanceSessionJson.Default.AttendanceSessionSummary),
                    Response: failure,
                    requestSession.Length == 0 ? payloadSession : requestSession)
                {
                    FactoryId = factory,
                    SourceDatabaseId = _database,
                    ServerSessionId = _serverSession.ToString("D"),
                    SessionId = payloadSession,
                    AppSessionId = _appSession,
                    RequestId = requestSession,
                    Application = session.Application,
                    UserName = _actor.Name,
                    AccountName = _actor.Account,
                    DeviceInfo = AuditDeviceInfo.FromDevice(device),
                    DurationMs = elapsed,
                };
            }
            catch (Exception exception)
            {
                Trace.WriteLine("Attendance audit capture: " + exception.GetType().Name);
                return null;
            }
    }

    public async Task WriteAsync(AuditEntry entry)
    {
        // Accepts the null that Capture returns when auditing is skipped or fails.
        if (entry is null) return;
        try
        {
            await ui.Audit.WriteAsync(entry);
        }
        catch (Exception exception)
        {
            Trace.WriteLine("Attendance audit storage: " + exception.GetType().Name);
        }
    }
}
