/*
 * Manages packing worker groups: it reads app state, reports each group member's working or paused
 * state, saves group membership, and pauses or resumes members. Every mutating method has two
 * paths. When the store is an IRemoteAppStore, it sends a named RemoteCall and returns the
 * server's result. Otherwise it validates and edits the shared AppState inside ChangeAsync under a
 * menu id and audit text. PackingWorkers defines which workers are eligible, and every validation
 * and state report goes through it, so changing that filter changes all of them.
 */
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;

namespace CymeLio.Application.Services;

public sealed class GroupService(
    IAppStore store,
    CurrentSession session,
    IVietnamClock clock,
    IAuditWriter audit,
    IDeviceContextProvider device)
    : ServiceBase(store, session, clock, audit, device)
{
    /// <summary>
    /// A temporary-leave read uses the TemporaryLeave menu id; otherwise the Groups menu id is
    /// used.
    /// </summary>
    public Task<AppState> LoadAsync(bool temporaryLeave = false)
        => ReadAsync(temporaryLeave ? MenuId.TemporaryLeave : MenuId.Groups);

    public async Task<GroupWorkState> LoadWorkStateAsync(long groupId)
    {
        // Reads under the TemporaryLeave menu id, the same one the non-WPF pause and resume path
        // uses.
        var state = await LoadAsync(true);
        return DescribeWorkState(state, groupId);
    }

    public static bool CanSetMemberWorking(
        AppUser? user,
        AppPlatform platform,
        long factory)
    {
        // Off WPF, a single menu check decides. On WPF, four checks must all pass: a positive
        // factory id, Packing menu access, the PackingConfirmWorking action, and a grant for
        // exactly that factory that either belongs to an admin or lists the TemporaryLeave menu
        // id.
        if (platform != AppPlatform.Wpf) return Access.Can(user, MenuId.TemporaryLeave, platform, factory);
        return factory > 0 && Access.Can(user, MenuId.Packing, platform, factory)
            && Access.CanPerform(user, ActionPermission.PackingConfirmWorking, platform, factory)
            && user!.FactoryGrants.Any(grant => grant.FactoryId == factory
                && (user.IsAdmin || grant.PermissionIds.Contains((int)MenuId.TemporaryLeave)));
    }

    public static void RequireSetMemberWorking(
        AppUser? user,
        AppPlatform platform,
        long factory)
    {
        if (!CanSetMemberWorking(user, platform, factory))
            throw new PermissionException("Bạn không có quyền xác nhận tạm nghỉ Đóng gói tại xưởng này.");
    }

    public async Task<GroupWorkState> SetMemberWorkingAsync(
        long groupId,
        long workerId,
        bool isWorking,
        DateTime? expectedPauseUntil = null)
    {
        // The remote call wraps the single worker id in an array. A response without a GroupState
        // is treated as an error rather than returning a partial result.
        if (Store is IRemoteAppStore remote)
        {
            var response = await remote.InvokeAsync(new RemoteCall("groups.member.working")
            {
                Id = groupId,
                Ids = [workerId],
                IsWorking = isWorking,
                ExpectedPauseUntil = expectedPauseUntil
            });
            return response.GroupState ?? throw new InvalidOperationException("Máy chủ chưa trả về trạng thái công nhân.");
        }

        // WPF clients confirm working status from the Packing screen, so the change is recorded
        // under that menu. Other platforms use TemporaryLeave.
        var menu = Session.Platform == AppPlatform.Wpf
            ? MenuId.Packing
            : MenuId.TemporaryLeave;
        return await ChangeAsync(menu, "groups.member.working",
            (isWorking ? "Xác nhận đang làm: " : "Xác nhận tạm nghỉ: ") + workerId + ", nhóm " + groupId,
            (state, actor) =>
            {
                // Permission is checked inside the change against the session's active factory,
                // not against any factory passed by the caller.
                RequireSetMemberWorking(actor, Session.Platform, Session.ActiveFactoryId);
                var pauseUntil = VietnamTime.NextPackingResume(Clock.Now);
                // A pause must carry the resume time the caller was shown, whenever one was
                // supplied and always on WPF. If the next packing resume computed now differs, a
                // new work period has started and the caller must confirm again. On WPF, pausing
                // with a null expected time never matches, so it fails.
                if (!isWorking && (expectedPauseUntil.HasValue || Session.Platform == AppPlatform.Wpf))
                    Require(expectedPauseUntil == pauseUntil,
                        "Đã sang kỳ làm việc mới. Hãy xác nhận lại thời điểm tạm nghỉ.");

                Require(state.WorkerGroups.Any(group => group.Id == groupId && group.IsActive),
                    "Nhóm không còn sử dụng.");
                Require(PackingWorkers(state).Any(item => item.Id == workerId),
                    "Công nhân không còn sử dụng hoặc không thuộc Đóng gói.");
                // SingleOrDefault requires at most one detail row per group and worker pair.
                // IsDeleted values other than 0 or 1 count as no longer in the group.
                var member = state.WorkerGroupDetails.SingleOrDefault(item =>
                    item.WorkerGroupId == groupId && item.WorkerId == workerId);
                Require(member is not null && member.IsDeleted is 0 or 1,
                    "Công nhân không còn thuộc nhóm.");

                // When the member is already in the requested state, nothing is written, so the
                // stored pause time is kept. Resuming clears the pause entry; pausing records the
                // fresh resume time.
                if (member!.IsActive != isWorking)
                {
                    member.IsDeleted = isWorking ? 0 : 1;
                    if (isWorking) state.GroupPauseUntil.Remove(member.Id);
                    else state.GroupPauseUntil[member.Id] = pauseUntil;
                }
                return DescribeWorkState(state, groupId);
            });
    }

    public static GroupWorkState DescribeWorkState(AppState state, long groupId)
    {
        // Inactive groups are still described. Only a missing id is rejected.
        var group = state.WorkerGroups.FirstOrDefault(item => item.Id == groupId)
            ?? throw new ValidationException("Không tìm thấy nhóm.");
        var eligible = PackingWorkers(state).Select(worker => worker.Id).ToHashSet();
        // ToDictionary needs unique worker ids. Members whose worker record is missing fall back
        // to "#id" labels.
        var workers = state.Workers.ToDictionary(worker => worker.Id);
        var members = state.WorkerGroupDetails.Where(item => item.WorkerGroupId == groupId)
            .Select(member =>
            {
                workers.TryGetValue(member.WorkerId, out var worker);
                // Working requires eligibility as well as IsActive. A pause time is reported only
                // for inactive members that have an entry in GroupPauseUntil. The status text is
                // checked in order: missing record, inactive worker, not eligible, and empty when
                // the member is fine.
                var eligibleWorker = eligible.Contains(member.WorkerId) && member.IsDeleted is 0 or 1;
                return new GroupMemberWorkState(
                    member.WorkerId,
                    worker?.Code ?? "#" + member.WorkerId,
                    worker?.FullName ?? "Công nhân #" + member.WorkerId,
                    eligibleWorker,
                    eligibleWorker && member.IsActive,
                    !member.IsActive && state.GroupPauseUntil.TryGetValue(member.Id, out var pauseUntil)
                        ? pauseUntil : null,
                    worker is null ? "Không tìm thấy hồ sơ" :
                    !worker.IsActive ? "Ngừng sử dụng" : !eligibleWorker ? "Không thuộc Đóng gói" : "");
            })
            .ToArray();
        return new GroupWorkState(group.Id, group.Code, group.Name, group.IsActive, members);
    }

    public static IReadOnlyList<Worker> PackingWorkers(AppState state)
    {
        // Only the first active part with department code "DG" counts. If there is none, no worker
        // is eligible.
        var part = state.Parts.FirstOrDefault(item =>
            item.DepartmentCode == "DG" && item.IsActive);
        if (part is null) return [];
        // Eligible workers are active, in that part's factory, and working in that part, sorted by
        // full name.
        return [.. state.Workers
            .Where(item => item.IsActive && item.FactoryId == part.FactoryId && item.WorksIn(part.Id))
            .OrderBy(item => item.FullName)];
    }

    public static IReadOnlyList<Worker> UngroupedPackingWorkers(AppState state)
    {
        // Any detail row marks a worker as assigned, whatever its IsDeleted value or the state of
        // its group.
        var assigned = state.WorkerGroupDetails.Select(item => item.WorkerId).ToHashSet();
        return [.. PackingWorkers(state).Where(worker => !assigned.Contains(worker.Id))];
    }

    public Task<long> SaveAsync(WorkerGroup group, IReadOnlyCollection<long> workerIds)
    {
        if (Store is IRemoteAppStore remote)
            return RemoteIdAsync(remote, new RemoteCall("groups.save")
            {
                Group = group,
                Ids = [.. workerIds]
            });

        // Group edits are recorded under the Groups menu, separate from pause and resume.
        return ChangeAsync(MenuId.Groups, "groups.save",
            "Lưu nhóm " + group.Name + ", " + workerIds.Count + " thành viên", (state, _) =>
        {
            var part = state.Parts.FirstOrDefault(item => item.DepartmentCode == "DG" && item.IsActive);
            Require(part is not null, "Bộ phận Đóng gói không còn sử dụng.");
            Require(!string.IsNullOrWhiteSpace(group.Code) && !string.IsNullOrWhiteSpace(group.Name),
                "Nhập mã và tên nhóm.");
            // Codes are unique among active groups other than this one, compared
            // case-insensitively against the trimmed input.
            Require(state.WorkerGroups.All(item => item.Id == group.Id || !item.IsActive
                || !string.Equals(item.Code, group.Code.Trim(), StringComparison.OrdinalIgnoreCase)),
                "Mã nhóm đã tồn tại.");
            var selected = workerIds.Distinct().ToArray();
            var eligible = PackingWorkers(state).Select(item => item.Id).ToHashSet();
            Require(selected.All(eligible.Contains),
                "Chỉ thêm công nhân đang sử dụng thuộc bộ phận Đóng gói.");
            var existing = state.WorkerGroups.FirstOrDefault(item => item.Id == group.Id);
            // An Id of 0 means a new group. Any other id must already exist.
            Require(group.Id == 0 || existing is not null, "Không tìm thấy nhóm.");
            // For a new group, every existing membership blocks a worker. For an edit, only
            // memberships in other groups do. Offending workers are listed as code and name.
            var assignedElsewhere = state.WorkerGroupDetails
                .Where(item => group.Id == 0 || item.WorkerGroupId != group.Id)
                .Select(item => item.WorkerId).ToHashSet();
            var occupied = state.Workers.Where(worker => selected.Contains(worker.Id)
                && assignedElsewhere.Contains(worker.Id)).ToArray();
            Require(occupied.Length == 0,
                "Công nhân đã thuộc nhóm khác: " + string.Join(", ", occupied.Select(worker =>
                    worker.Code + " · " + worker.FullName)) + ". Vui lòng chọn lại.");

            // An existing group keeps its id and its record is replaced. A new one gets an id from
            // AllocateId.
            var id = existing?.Id ?? state.AllocateId(state.WorkerGroups);
            if (existing is not null) state.WorkerGroups.Remove(existing);
            if (Session.ActiveFactoryId > 0 && group.FactoryId != Session.ActiveFactoryId)
                throw new ValidationException("Nhóm không thuộc xưởng đang thao tác.");
            // FactoryId and PartId are always taken from the packing part, and the code and name
            // are stored trimmed.
            state.WorkerGroups.Add(group with
            {
                Id = id,
                FactoryId = part!.FactoryId,
                PartId = part.Id,
                Code = group.Code.Trim(),
                Name = group.Name.Trim()
            });
            // Membership is synced by difference. For example, if the group holds workers {5, 7}
            // and [7, 9] is selected, 5's row and its pause entry are dropped, 7 keeps its row and
            // pause state, and 9 gets a new row.
            foreach (var old in state.WorkerGroupDetails.Where(item => item.WorkerGroupId == id
                && !selected.Contains(item.WorkerId)).ToArray())
            {
                state.WorkerGroupDetails.Remove(old);
                state.GroupPauseUntil.Remove(old.Id);
            }
            foreach (var workerId in selected.Where(workerId => !state.WorkerGroupDetails.Any(item =>
                item.WorkerGroupId == id && item.WorkerId == workerId)))
                state.WorkerGroupDetails.Add(new WorkerGroupDetail
                {
                    Id = state.AllocateId(state.WorkerGroupDetails),
                    FactoryId = part.FactoryId,
                    WorkerGroupId = id,
                    WorkerId = workerId
                });
            return id;
        });
    }

    /// <summary>
    /// The remote path returns the server's count of paused workers.
    /// </summary>
    public Task<int> PauseAsync(long groupId, IReadOnlyCollection<long> workerIds)
    {
        if (Store is IRemoteAppStore remote)
            return RemoteCountAsync(remote, new RemoteCall("groups.pause")
            {
                Id = groupId,
                Ids = [.. workerIds]
            });

        return ChangeAsync(MenuId.TemporaryLeave, "groups.pause",
            "Xác nhận tạm nghỉ " + workerIds.Count + " công nhân trong nhóm " + groupId,
            (state, _) =>
        {
            Require(state.WorkerGroups.Any(item => item.Id == groupId && item.IsActive),
                "Nhóm không còn sử dụng.");
            // Duplicate ids are collapsed before the non-empty and eligibility checks.
            var selected = workerIds.Distinct().ToArray();
            Require(selected.Length > 0, "Chọn ít nhất một công nhân tạm nghỉ.");
            var eligible = PackingWorkers(state).Select(item => item.Id).ToHashSet();
            Require(selected.All(eligible.Contains), "Chỉ xác nhận tạm nghỉ cho công nhân đang sử dụng thuộc Đóng gói.");
            var members = state.WorkerGroupDetails.Where(item =>
                item.WorkerGroupId == groupId && item.IsActive && selected.Contains(item.WorkerId)).ToArray();
            // The pause is all or nothing. For example, with [3, 3, 4] the distinct set is [3, 4];
            // if 4 is already paused, only one member matches against two selected, so nothing is
            // paused.
            Require(members.Length == selected.Length, "Có công nhân không thuộc nhóm hoặc đã tạm nghỉ.");
            // Unlike SetMemberWorkingAsync, there is no caller-confirmed resume time. Every
            // selected member gets the same next packing resume computed here.
            var until = VietnamTime.NextPackingResume(Clock.Now);
            foreach (var member in members)
            {
                member.IsDeleted = 1;
                state.GroupPauseUntil[member.Id] = until;
            }
            return members.Length;
        });
    }
}
