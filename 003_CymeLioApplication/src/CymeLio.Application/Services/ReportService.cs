/*
 * Serves the Reports menu: loads state, deletes attendance records, and builds detail, trace,
 * per-department and per-row views. With a remote store, deletion is sent as a named command.
 * Otherwise it runs through ChangeAsync, where an AttendanceTraceBuilder records a validation step
 * and captures the affected records. Each read reloads state. The range views keep only active
 * records whose attendance date falls inside an inclusive range.
 */
using CymeLio.Core.Models;
using CymeLio.Core.Rules;
using CymeLio.Core.Navigation;

namespace CymeLio.Application.Services;

public sealed class ReportService(
    IAppStore store, CurrentSession session, IVietnamClock clock, IAuditWriter audit, IDeviceContextProvider device) : ServiceBase(store, session, clock, audit, device)
{
    public Task<AppState> LoadAsync() => ReadAsync(MenuId.Reports);

    public Task<int> DeleteAsync(long id, bool byGroup = false)
    {
        // The remote branch picks the command name from byGroup and returns the remote count
        // without building a local trace.
        if (Store is IRemoteAppStore remote)
            return RemoteCountAsync(remote, new(byGroup ? "reports.group.delete" : "reports.delete")
            { Id = id });
        // Filled inside the change delegate and read later by the snapshot callback, so the
        // snapshot relies on running after the delegate.
        var affected = Array.Empty<long>();
        // Record the before/after attendance bodies once inside the atomic
        // write. This covers both the direct record and the complete linked
        // receipt group that byGroup removes.
        var trace = new AttendanceTraceBuilder(
            Session, Clock, Device, "attendance.delete", $"{{\"id\":{id}}}");
        return ChangeAsync(MenuId.Reports, "attendance.delete", "Xóa chấm công #" + id, (state, actor) =>
        {
            // The permitted day window comes from the actor, platform and active factory and
            // limits what Apply may delete.
            var days = AttendanceDeletion.RequireDays(actor, Session.Platform, Session.ActiveFactoryId);
            affected = AttendanceDeletion.Apply(state, id, Clock.Now, days, byGroup: byGroup);
            trace.Step("deletion.validated",
                "Đã kiểm tra quyền và phạm vi các phiếu xóa cùng giao dịch",
                "Success");
            // The count is the number of ids Apply returned, so a group delete can report more
            // than one.
            return affected.Length;
        }, "{}", trace: trace,
        snapshot: (state, user, count) => trace.Capture(
            state, user, affected, $"{{\"deleted\":{count}}}"));
    }

    public async Task<(AppState State, WorkData Record)> DetailAsync(long id)
    {
        var state = await LoadAsync();
        // Inactive records are treated as missing, and the view is logged only after Require
        // passes.
        var record = state.WorkData.FirstOrDefault(item => item.Id == id && item.IsActive);
        Require(record is not null, "Không tìm thấy phiếu chấm công.");
        await RecordViewAsync(MenuId.Reports, "attendance", id, "Xem chấm công #" + id);
        return (state, record!);
    }

    public async Task<AttendanceTrace[]> TraceAsync(long id)
    {
        var state = await LoadAsync();
        // Unlike DetailAsync there is no IsActive check, so traces of deleted records stay
        // readable.
        Require(state.WorkData.Any(record => record.Id == id),
            "Không tìm thấy phiếu chấm công.");
        return await ReceiptTraces.ReadAsync(state, Audit, id);
    }

    public async Task<IReadOnlyList<DepartmentReport>> DepartmentsAsync(DateOnly from, DateOnly to)
    {
        // from equal to to selects a single day; a reversed range or an upper bound of
        // DateOnly.MaxValue is rejected.
        if (from > to || to == DateOnly.MaxValue) throw new ValidationException("Chọn khoảng ngày chấm công hợp lệ.");
        var state = await LoadAsync();
        // Grouping by PartId once lets each part take its rows without rescanning; a part with no
        // rows gets an empty group and zero totals.
        var rowsByPart = state.WorkData
            .Where(item => item.IsActive && item.AttendanceDate() >= from && item.AttendanceDate() <= to)
            .ToLookup(item => item.PartId);
        return state.Parts
            .OrderBy(item => item.OrderNumber)
            .Select(part =>
            {
                var rows = rowsByPart[part.Id].ToArray();
                // Each row's TotalPrice goes through WholeDong before summing, and workers are
                // counted once per part however many rows they have.
                return new DepartmentReport(part.Id, part.Name, rows.Sum(item => WageAmounts.WholeDong(item.TotalPrice)),
                    rows.Length, rows.Select(item => item.WorkerId).Distinct().Count());
            })
            .ToArray();
    }

    public async Task<IReadOnlyList<ReportRow>> RowsAsync(long partId, DateOnly from, DateOnly to)
    {
        if (from > to || to == DateOnly.MaxValue) throw new ValidationException("Chọn khoảng ngày chấm công hợp lệ.");
        var state = await LoadAsync();
        // These lookups need unique ids; ToDictionary throws on a duplicate.
        var workers = state.Workers.ToDictionary(item => item.Id);
        var users = state.Users.ToDictionary(item => item.Id);
        // An unknown partId leaves the part name empty on every row.
        var partName = state.Parts.FirstOrDefault(part => part.Id == partId)?.Name ?? "";
        // Newest attendance time comes first; rows with equal times are ordered by higher id.
        return state.WorkData
            .Where(item => item.IsActive && item.PartId == partId && item.AttendanceDate() >= from && item.AttendanceDate() <= to)
            .OrderByDescending(item => item.AttendanceTime()).ThenByDescending(item => item.Id)
            .Select(item =>
            {
                // A missing worker falls back to a numbered placeholder name and "?" initials; a
                // missing creator gives an empty name.
                workers.TryGetValue(item.WorkerId, out var worker);
                users.TryGetValue(item.CreatedByUserId, out var creator);
                return new ReportRow(item.Id, worker?.FullName ?? "Công nhân #" + item.WorkerId, worker?.Initials ?? "?",
                    partName, WageAmounts.WholeDong(item.TotalPrice), item.AttendanceTime(), creator?.FullName ?? "", item.Done)
                {
                    PayrollStatus = item.Status,
                };
            })
            .ToArray();
    }
}
