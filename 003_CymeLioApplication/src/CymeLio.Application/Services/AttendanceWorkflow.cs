/*
 * Tracks one attendance entry session from start to completion, cancellation or abandonment. Start
 * builds an immutable summary and registers the instance as the session's active attendance,
 * abandoning any previous one. Each user action replaces Summary through with-copies and calls
 * Step, which queues an audit entry carrying the serialized summary. FlushAsync drains that queue
 * to the writer one entry at a time. Completed, CancelEmptySelection and Abandon set a final
 * status and unregister the instance. While SaveStarted has marked a save in progress, Abandon
 * only records the request, and Failed carries it out later.
 */
using System.Text.Json;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;

namespace CymeLio.Application.Services;

/// <summary>
/// Đồng hồ thời gian thực của một lượt chấm công. Sự kiện chỉ được ghi khi hành vi thay đổi trạng
/// thái; lượt đang lưu vẫn tiếp tục khi người dùng đã rời đi.
/// </summary>
public sealed class AttendanceWorkflow(CurrentSession session, IAuditWriter writer, IVietnamClock clock,
    IDeviceContextProvider device, MenuId menu, TimeProvider? timeProvider = null)
{
    /// <summary>
    /// Timestamps come from this provider, so elapsed times are monotonic and can be driven from
    /// tests.
    /// </summary>
    private readonly TimeProvider _time = timeProvider ?? TimeProvider.System;
    private readonly Queue<AuditEntry> _pending = [];
    private readonly SemaphoreSlim _flush = new(1, 1);
    private long _started, _saveStarted; private bool _inputRecorded, _saving, _leaveRequested;
    public AttendanceSessionSummary? Summary { get; private set; }
    public bool Active => Summary?.Status == "InProgress";
    public string? Id => Active ? Summary!.SessionId : null;

    public void Start(string reason)
    {
        // Starting again while active is a no-op, keeping the same session id.
        if (Active) return;
        session.ActiveAttendance?.Abandon("Bắt đầu lượt chấm công khác");
        // Clears the flags left by any earlier round on this instance.
        _started = _time.GetTimestamp(); _inputRecorded = _saving = _leaveRequested = false;
        DeviceContext probe; try { probe = device.Get(); }
        catch (Exception) { probe = new DeviceContext("", "Không xác định", "unknown", ""); }
        Summary = new AttendanceSessionSummary {
            FactoryId = session.ActiveFactoryId <= 0 ? null : session.ActiveFactoryId,
            SessionId = Guid.NewGuid().ToString("N"), AppSessionId = session.AppSessionId,
            Application = session.Application, SourceDatabaseId = session.DatabaseId == Guid.Empty ? null : session.DatabaseId,
            UserId = session.User?.Id ?? 0, AccountName = session.User?.UserName ?? "", UserName = session.User?.FullName ?? "",
            Device = probe, MenuId = (int)menu, Department = MenuCatalog.Get(menu).Title, StartedAt = clock.Now };
        session.ActiveAttendance = this;
        Step("started", reason);
    }

    /// <summary>Bảo đảm thao tác lưu nằm trong đúng phiên đang hoạt động.</summary>
    public IDisposable? Enter() => Active ? session.UseSession(Summary!.SessionId) : null;
    /// <summary>
    /// Clamped at zero so a duration is never negative.
    /// </summary>
    private long Elapsed => Math.Max(0, (long)_time.GetElapsedTime(_started).TotalMilliseconds);
    public long ElapsedMilliseconds => Elapsed;

    public void WorkersSelected(long[] ids)
    {
        if (!Active) Start("Bắt đầu chọn công nhân");
        Summary = Summary! with { WorkerIds = [.. ids.Distinct()] };
        Step("workers_selected", $"Đã chọn {ids.Length} công nhân");
    }

    public void InputStarted()
    {
        if (!Active) Start("Bắt đầu nhập trước khi chọn công nhân");
        // Only the first input event is logged; the flush is started but not awaited.
        if (_inputRecorded) return;
        _inputRecorded = true; Step("input_started", "Bắt đầu nhập thông tin chấm công");
        FlushAsync();
    }

    public void SaveClicked()
    {
        if (!Active) Start("Bấm lưu dữ liệu đang nhập");
        // Entry time is fixed at the first click only, while the attempt count rises on every
        // click.
        Summary = Summary! with { EntryDurationMs = Summary!.EntryDurationMs ?? Elapsed,
            SaveAttempts = Summary.SaveAttempts + 1 };
        Step("save_clicked", $"Bấm lưu · lần {Summary.SaveAttempts}");
    }

    public void SaveCancelled() => Step("save_cancelled", "Chưa xác nhận lưu; giữ lượt để tiếp tục nhập");
    public void SaveStarted() { _saving = true; _saveStarted = _time.GetTimestamp(); }

    public void Failed(string reason)
    {
        if (!Active) return; _saving = false; Step("attempt_failed", "Chưa lưu được · " + reason);
        // A leave that arrived during the save is applied now that the save has failed.
        if (_leaveRequested) Abandon("Rời màn hình sau lần lưu chưa hoàn tất");
    }

    public void Completed(AttendanceResult result)
    {
        if (!Active) return; _saving = false;
        Summary = Summary! with { WorkDataIds = result.WorkDataIds, WorkGroupDataId = result.WorkGroupDataId,
            SaveDurationMs = Math.Max(0, (long)_time.GetElapsedTime(_saveStarted).TotalMilliseconds),
            TotalDurationMs = Elapsed, FinishedAt = clock.Now, Status = "Completed" };
        Step("completed", $"Đã lưu {result.WorkDataIds.Length} phiếu");
        Detach();
    }

    public void CancelEmptySelection()
    {
        // Cancels only when nothing was typed and no worker is selected.
        if (!Active || _inputRecorded || Summary!.WorkerIds.Length != 0) return;
        Summary = Summary with { Status = "Cancelled", FinishedAt = clock.Now };
        Step("cancelled", "Đóng chọn công nhân khi chưa có dữ liệu"); Detach();
    }

    public void Abandon(string reason)
    {
        if (!Active) return;
        // Abandoning mid-save is deferred; Failed completes it, while Completed clears the save
        // flag and finishes normally instead.
        if (_saving) { _leaveRequested = true; return; }
        Summary = Summary! with { Status = "Abandoned", FinishedAt = clock.Now };
        Step("abandoned", reason);
        Detach(); FlushAsync();
    }

    /// <summary>
    /// Unregisters only if still the registered instance, so a newer workflow is left in place.
    /// </summary>
    private void Detach() { if (ReferenceEquals(session.ActiveAttendance, this)) session.ActiveAttendance = null; }

    private void Step(string name, string note)
    {
        if (Summary is null) return;
        // Each step raises Revision by one and refreshes the elapsed time.
        Summary = Summary with { LastActivityAt = clock.Now, ElapsedMs = Elapsed, Revision = Summary.Revision + 1, Note = note };
        var entry = new AuditEntry(Guid.NewGuid(), clock.Now, Summary.UserId, "attendance.session." + name,
            Summary.Department + " · " + note, Summary.Device,
            name is not ("attempt_failed" or "abandoned" or "cancelled"),
            JsonSerializer.Serialize(Summary, AttendanceSessionJson.Default.AttendanceSessionSummary), "{}", session.CorrelationId) {
            FactoryId = Summary.FactoryId,
            SourceDatabaseId = Summary.SourceDatabaseId,
            Application = Summary.Application, UserName = Summary.UserName, AccountName = Summary.AccountName,
            SessionId = Summary.SessionId, AppSessionId = Summary.AppSessionId, DurationMs = Summary.ElapsedMs };
        // Locked because FlushAsync reads the queue from another flow.
        lock (_pending) _pending.Enqueue(entry);
    }

    /// <summary>Lỗi ghi lưu vết không được làm hỏng giao dịch nghiệp vụ; lượt vẫn có bản ghi trong bộ nhớ.</summary>
    public async Task FlushAsync()
    {
        if (writer is null) return;
        await _flush.WaitAsync();
        try
        {
            while (true)
            {
                AuditEntry? entry;
                // Peeks before writing and removes the entry only after a successful write, so a
                // failed write leaves it and the rest queued for the next flush; the semaphore
                // keeps concurrent flushes from writing an entry twice.
                lock (_pending) entry = _pending.TryPeek(out var next) ? next : null;
                if (entry is null) break;
                try { await writer.WriteAsync(entry); }
                catch (Exception) { return; }
                lock (_pending) _pending.Dequeue();
            }
        }
        finally { _flush.Release(); }
    }
}
