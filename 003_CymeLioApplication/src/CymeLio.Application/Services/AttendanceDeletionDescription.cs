/*
 * Builds the confirmation text for a deletion. It has a header line, then one line per active row
 * of the record or its group in id order, each showing the worker's code and name, and a closing
 * note that rows are only flagged as deleted. A worker missing from state is shown by its id.
 */
using CymeLio.Core.Models;

namespace CymeLio.Application.Services;

public static class AttendanceDeletionDescription
{
    public static string Describe(AppState state, WorkData record)
    {
        // Only active rows are listed, so the count in the header can be smaller than the number
        // of rows Apply flags.
        var rows = state.WorkData
            .Where(r => r.IsActive && (record.WorkGroupDataId > 0
                ? r.WorkGroupDataId == record.WorkGroupDataId
                : r.Id == record.Id))
            .OrderBy(r => r.Id).ToArray();
        // ToDictionary throws if two workers share an Id.
        var people = state.Workers.ToDictionary(w => w.Id);
        return (record.WorkGroupDataId > 0
                ? $"Xóa phiếu tổng #{record.WorkGroupDataId} và toàn bộ {rows.Length} phiếu công nhân."
                : $"Xóa phiếu #{record.Id}.") + "\n" +
            string.Join("\n", rows.Select(r => $"Phiếu #{r.Id} · {
                (people.TryGetValue(r.WorkerId, out var w) ? w.Code + " · " + w.FullName : "Công nhân #" + r.WorkerId)}")) +
            "\nChỉ đánh dấu đã xóa (IsDeleted = 1), giữ dữ liệu và nhật ký đối chiếu.";
    }
}
