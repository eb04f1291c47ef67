/*
 * Builds one worker's attendance history, limited to what the current user may see. LoadAsync
 * reads app state, requires Workers access and finds the worker. It then maps each permitted part
 * of an attendance department to that department's menu, scoped to the active factory. Active work
 * records for those parts are kept newest id first, with creator, machine and serial resolved
 * through id dictionaries. The view is recorded before the worker, reachable departments and
 * entries are returned, while CanViewHistory checks the same pair of permissions statically.
 */
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;

namespace CymeLio.Application.Services;

public sealed record WorkerAttendanceEntry(long Id, MenuId Menu, DateTime AttendanceTime, DateTime CreatedAt, string Creator, string Equipment, decimal Amount, int Done)
{
    public long FactoryId { get; init; }
    public long PartId { get; init; }
    public long CreatorId { get; init; }
    public long MachineId { get; init; }
    public long SerialId { get; init; }
    public long WorkGroupDataId { get; init; }
    public int? PayrollStatus { get; init; }
}

public sealed record WorkerAttendanceData(Worker Worker, IReadOnlyList<MenuDefinition> Departments, IReadOnlyList<WorkerAttendanceEntry> Entries);

public sealed class WorkerAttendanceService : ServiceBase
{
    public WorkerAttendanceService(IAppStore store, CurrentSession session, IVietnamClock clock, IAuditWriter audit, IDeviceContextProvider device) : base(store, session, clock, audit, device) { }

    public static bool CanViewHistory(AppUser user, AppPlatform platform, long? factory)
    {
        // Both the Workers menu and at least one attendance menu must be allowed for the same
        // scope.
        bool Allowed(long? scope) => Access.Can(user, MenuId.Workers, platform, scope)
            && MenuCatalog.All.Any(menu => MenuCatalog.IsAttendance(menu.Id) && Access.Can(user, menu.Id, platform, scope));
        // With no positive factory and some grants, any single granted factory suffices: grants
        // for factories 3 and 7 pass if either factory passes. A null user falls through to
        // Allowed(factory).
        if (factory is not > 0 && user?.FactoryGrants.Length > 0)
            return user.FactoryGrants.Any(grant => Allowed(grant.FactoryId));
        return Allowed(factory);
    }

    public async Task<WorkerAttendanceData> LoadAsync(long workerId, Action<Func<Task>>? observations = null, CancellationToken cancellation = default)
    {
        AppState state = await ReadAsync(MenuId.Workers, null, observations, cancellation);
        // Stops before any filtering or auditing if cancellation arrived during the read.
        cancellation.ThrowIfCancellationRequested();
        AppUser user = Access.Require(state, Session, MenuId.Workers);
        Worker? worker = state.Workers.FirstOrDefault(item => item.Id == workerId);
        Require(worker is not null, "Không tìm thấy công nhân.");
        IEnumerable<MenuDefinition> departments = MenuCatalog.All.Where(menu => MenuCatalog.IsAttendance(menu.Id));
        // The scope is null only when DatabaseId is empty and the user has no grants; otherwise it
        // is the part's factory. An ActiveFactoryId of 0 admits parts of every factory. A part id
        // matching two attendance menus would make ToDictionary throw.
        Dictionary<long, MenuId> permittedParts = departments.SelectMany(menu => state.Parts.Where(part => part.DepartmentCode == menu.PartCode && (Session.ActiveFactoryId == 0 || part.FactoryId == Session.ActiveFactoryId) && Access.Can(user, MenuId.Workers, Session.Platform, state.DatabaseId == Guid.Empty && user.FactoryGrants.Length == 0 ? null : part.FactoryId) && Access.Can(user, menu.Id, Session.Platform, state.DatabaseId == Guid.Empty && user.FactoryGrants.Length == 0 ? null : part.FactoryId)).Select(part => (part.Id, menu.Id))).ToDictionary(item => item.Item1, item => item.Item2);
        HashSet<MenuId> permittedMenus = permittedParts.Values.ToHashSet();
        // Duplicate ids in users, machines or serials make these ToDictionary calls throw.
        Dictionary<long, AppUser> users = state.Users.ToDictionary(item => item.Id);
        Dictionary<long, Machine> machines = state.Machines.ToDictionary(item => item.Id);
        Dictionary<long, Serial> serials = state.Serials.ToDictionary(item => item.Id);
        // Missing creators give an empty name. Equipment joins only non-blank machine and serial
        // names, so machine "M1" with no serial gives "M1".
        WorkerAttendanceEntry[] entries = state.WorkData.Where(receipt => receipt.WorkerId == workerId && receipt.IsActive && permittedParts.ContainsKey(receipt.PartId)).OrderByDescending(receipt => receipt.Id).Select(receipt => new WorkerAttendanceEntry(receipt.Id, permittedParts[receipt.PartId], receipt.AttendanceTime(), receipt.CreatedDateTime, users.GetValueOrDefault(receipt.CreatedByUserId)?.FullName ?? "", string.Join(" · ", new[] { machines.GetValueOrDefault(receipt.MachineId)?.Name, serials.GetValueOrDefault(receipt.SerialId)?.Name }.Where(value => !string.IsNullOrWhiteSpace(value))), WageAmounts.WholeDong(receipt.TotalPrice), receipt.Done) { FactoryId = receipt.FactoryId, PartId = receipt.PartId, CreatorId = receipt.CreatedByUserId, MachineId = receipt.MachineId, SerialId = receipt.SerialId, WorkGroupDataId = receipt.WorkGroupDataId, PayrollStatus = receipt.Status }).ToArray();
        // Logged only after the entries are built, so earlier failures record nothing.
        await RecordLoadedViewAsync(state, MenuId.Workers, "workers.attendance", workerId, $"Xem lịch sử chấm công công nhân #{workerId}", observations);
        // Only departments with at least one permitted part are returned.
        return new WorkerAttendanceData(worker!, departments.Where(menu => permittedMenus.Contains(menu.Id)).ToArray(), entries);
    }
}
