/*
 * Builds an audit record of the attendance receipts that one operation changed, from the states
 * before and after it. The changed receipt ids are the two-way set differences of WorkData, plus
 * the WorkDataId of each changed detail. Snapshot then gathers, from each state, those receipts
 * and their group, details, workers, parts and works.
 */
using CymeLio.Core.Models;

namespace CymeLio.Application.Services;

/// <summary>Ảnh chụp trước/sau của các phiếu chấm công mà thao tác đã thay đổi.</summary>
public static class AttendanceAuditCapture
{
    public static AttendanceAuditData? Capture(AppState before, AppState after, string operation)
    {
        // Except uses the elements' default equality, so a receipt present in both states but
        // unequal shows up in both differences.
        var ids = after.WorkData.Except(before.WorkData).Concat(before.WorkData.Except(after.WorkData)).Select(r => r.Id)
            .Concat(after.WorkDataDetails.Except(before.WorkDataDetails).Concat(before.WorkDataDetails.Except(after.WorkDataDetails)).Select(d => d.WorkDataId))
            .ToHashSet();
        if (ids.Count == 0) return null;
        var title = operation switch { "attendance.create" => "Tạo chấm công", "attendance.delete" => "Xóa chấm công", _ => "Sửa ngày chấm công" };
        return new AttendanceAuditData($"{title} · {ids.Count} phiếu", Snapshot(before, ids), Snapshot(after, ids));
    }

    private static AttendanceAuditSnapshot? Snapshot(AppState state, HashSet<long> ids)
    {
        var receipts = state.WorkData.Where(r => ids.Contains(r.Id)).ToArray();
        // A state holding none of the ids, such as the before state of a create, gives a null
        // snapshot.
        if (receipts.Length == 0) return null;
        var details = state.WorkDataDetails.Where(d => ids.Contains(d.WorkDataId)).ToArray();
        var group = receipts.Select(r => r.WorkGroupDataId).FirstOrDefault(id => id > 0);
        return new AttendanceAuditSnapshot(
            state.WorkGroupData.FirstOrDefault(g => g.Id == group), receipts, details,
            state.Workers.Where(w => receipts.Any(r => r.WorkerId == w.Id)).Select(w => new AttendanceAuditWorker(w.Id, w.Code, w.FullName)).ToArray(),
            state.Parts.Where(p => receipts.Any(r => r.PartId == p.Id)).ToArray(),
            state.Works.Where(w => details.Any(d => d.WorkId == w.Id)).ToArray());
    }
}
