/*
 * Works out how many days back a user may delete attendance, checks a record's creation times
 * against that window, and soft-deletes the record or its whole group. Callers get the window from
 * RequireDays and pass it to Apply. Apply checks the rows, collects their creation times with
 * CreationTimes, and checks them with RequireWindow before it flags anything. Rows, their details
 * and the group header are marked IsDeleted = 1, and none are removed from state.
 */
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;

namespace CymeLio.Application.Services;

public static class AttendanceDeletion
{
    /// <summary>
    /// Permission tiers are checked from highest to lowest, so a user holding several tiers gets
    /// the largest window (45, then 7, then 3). A user with none gets 0.
    /// </summary>
    public static int AllowedDays(AppUser user, AppPlatform platform, long? factoryId) =>
        Access.CanPerform(user, ActionPermission.DeleteAttendance45Days, platform, factoryId) ? 45 :
        Access.CanPerform(user, ActionPermission.DeleteAttendance7Days, platform, factoryId) ? 7 :
        Access.CanPerform(user, ActionPermission.DeleteAttendance, platform, factoryId) ? 3 : 0;

    public static int RequireDays(AppUser user, AppPlatform platform, long? factoryId)
    {
        var days = AllowedDays(user, platform, factoryId);
        // A result of 0 means the user has no delete permission at all, so the call fails here
        // instead of returning an unusable window.
        if (days <= 0) throw new PermissionException("Bạn không có quyền xóa chấm công.");
        return days;
    }

    public static DateTime[] CreationTimes(AppState state, WorkData record)
    {
        // A record with no group is judged only by its own creation time.
        if (record.WorkGroupDataId == 0) return [record.CreatedDateTime];
        var group = state.WorkGroupData.FirstOrDefault(g => g.Id == record.WorkGroupDataId);
        var result = new List<DateTime>();
        result.AddRange(state.WorkData.Where(r => r.WorkGroupDataId == record.WorkGroupDataId).Select(r => r.CreatedDateTime));
        // When the group header is missing, default is added, and IsWithinWindow rejects default,
        // so a dangling group id always fails the window check.
        result.Add(group?.CreatedDateTime ?? default);
        return result.ToArray();
    }

    public static bool IsWithinWindow(IReadOnlyCollection<DateTime> created, DateTime now, int days) =>
        days > 0 && created.Count > 0 && created.All(time =>
        {
            // Age is counted in whole calendar days. With days = 3, a record created yesterday has
            // age 1 and passes, one created three days ago has age 3 and fails, and a future date
            // gives a negative age and fails.
            var age = (now.Date - time.Date).Days;
            return time != default && age >= 0 && age < days;
        });

    public static void RequireWindow(IReadOnlyCollection<DateTime> created, DateTime now, int days)
    {
        if (!IsWithinWindow(created, now, days))
            throw new ValidationException($"Chỉ được xóa phiếu tạo trong {days} ngày gần nhất theo giờ Việt Nam.");
    }

    internal static long[] Apply(AppState state, long id, DateTime now,
        int days, long? partId = null, bool byGroup = false)
    {
        // If the group header is active, member rows match even when they are inactive themselves.
        var liveHeader = byGroup && state.WorkGroupData.Any(
            g => g.Id == id && g.IsActive);
        var record = state.WorkData.FirstOrDefault(r =>
            (byGroup ? r.WorkGroupDataId == id :
            r.Id == id) &&
            (r.IsActive || liveHeader) &&
            (partId == null || r.PartId == partId)) ??
            throw new ValidationException(
                "Không tìm thấy phiếu chấm công.");
        if (byGroup && !state.WorkGroupData.Any(
            g => g.Id == id))
            throw new ValidationException(
                "Không tìm thấy phiếu tổng chấm công.");
        // Every row sharing the group is taken, active or not, so the consistency, lock and window
        // checks cover the whole group.
        var rows = state.WorkData.Where(r => record.WorkGroupDataId > 0
            ? r.WorkGroupDataId == record.WorkGroupDataId
            : r.Id == id).ToArray();
        // All rows must share the first record's part and factory; otherwise nothing is deleted.
        if (rows.Any(r => r.PartId != record.PartId ||
            r.FactoryId != record.FactoryId))
            throw new ValidationException("Phiếu nhóm có dữ liệu bộ phận hoặc xưởng mâu thuẫn. Cần đối chiếu trước khi xóa.");
        if (rows.Any(r => r.IsLockedForPayroll()))
            throw new ValidationException("Phiếu đã khóa theo trạng thái lương. Không thể xóa.");
        RequireWindow(CreationTimes(state, record), now, days);
        var ids = rows.Select(r => r.Id).ToHashSet();
        foreach (var row in rows) row.IsDeleted = 1;
        foreach (var detail in state.WorkDataDetails.Where(d => ids.Contains(d.WorkDataId)))
            detail.IsDeleted = 1;
        var group = state.WorkGroupData.FirstOrDefault(g => g.Id == record.WorkGroupDataId);
        if (group is not null) group.IsDeleted = 1;
        // Returns the ids of every row flagged, including rows that were already inactive.
        return rows.Select(row => row.Id).ToArray();
    }
}
