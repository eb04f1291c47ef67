/*
 * Restricts an application state store to the session's active factory. Reads return a projected
 * state that holds only that factory's records plus the shared lists. Updates first record which
 * factory owns each record, then run the caller's update on such a projection. The result is
 * merged back into the full state, rejecting cross-factory changes and checking that references
 * stay within the factory. A session factory id of zero or less turns scoping off, and Wrap picks
 * a subclass that keeps the optional interfaces of the wrapped store.
 */
using System.Collections;
using System.Reflection;
using System.Linq;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;

namespace CymeLio.Application.Services;

public class FactoryAppStore : IAppStore
{
    /// <summary>
    /// List-typed properties of AppState whose element type derives from Entity. The fallback id
    /// generator looks up a type's collection here with Single, so each entity type it is asked for
    /// needs exactly one such list.
    /// </summary>
    private static readonly PropertyInfo[] EntityCollections = typeof(AppState).GetProperties()
        .Where(p => p.PropertyType.IsGenericType
            && p.PropertyType.GetGenericTypeDefinition() == typeof(List<>)
            && typeof(Entity).IsAssignableFrom(p.PropertyType.GenericTypeArguments[0])).ToArray();
    /// <summary>
    /// The lists whose elements carry a FactoryId; these are the collections that Project filters
    /// and Merge replaces.
    /// </summary>
    private static readonly PropertyInfo[] FactoryCollections = typeof(AppState).GetProperties()
        .Where(p => p.PropertyType.IsGenericType
            && p.PropertyType.GetGenericTypeDefinition() == typeof(List<>)
            && typeof(FactoryEntity).IsAssignableFrom(p.PropertyType.GenericTypeArguments[0])).ToArray();
    private readonly IAppStore inner;
    private readonly CurrentSession session;

    public FactoryAppStore(IAppStore inner, CurrentSession session) { this.inner = inner; this.session = session; }
    protected IAppStore Inner => inner;
    /// <summary>
    /// Cases are tried in order, so the first matching interface decides the wrapper. Remote stores
    /// are returned unwrapped, and a store that is both commit-tracing and provisioning gets the
    /// class implementing both.
    /// </summary>
    public static IAppStore Wrap(IAppStore inner, CurrentSession session) => inner switch
    {
        IRemoteAppStore => inner,
        IAttendanceReadStore => new AttendanceReadFactoryStore(inner, session),
        ICommitTraceStore when inner is IDeviceProvisioningStore => new ProvisioningDeferredFactoryStore(inner, session),
        ICommitTraceStore => new DeferredFactoryStore(inner, session),
        IDeviceProvisioningStore => new ProvisioningFactoryStore(inner, session),
        _ => new FactoryAppStore(inner, session)
    };
    public async Task<AppState> ReadAsync(CancellationToken cancellationToken = default)
    {
        // Read once per call, so scoping uses the factory that was active when the call started.
        var factoryId = session.ActiveFactoryId;
        var state = await inner.ReadAsync(cancellationToken);
        return factoryId > 0 ? Project(state, factoryId) : state;
    }
    public Task<T> UpdateAsync<T>(Func<AppState, T> update, CancellationToken cancellationToken = default)
    {
        // Captured before the inner update runs, so the lambda scopes with this value even if the
        // session changes in the meantime.
        var factoryId = session.ActiveFactoryId;
        return inner.UpdateAsync(state =>
        {
            if (factoryId <= 0) return update(state);
            // Maps each factory-scoped record's id to its owning factory before the update can
            // change any FactoryId. Merge uses this map to tell existing records from new ones and
            // to detect ownership changes.
            var owners = FactoryCollections.ToDictionary(p => p, p => ((IList)p.GetValue(state)!)
                .Cast<FactoryEntity>().ToDictionary(e => e.Id, e => e.FactoryId));
            var scopedState = Project(state, factoryId);
            var result = update(scopedState);
            // Merge writes the scoped lists back into the state the inner store passed in. If it
            // throws, the exception leaves the inner update and no result is returned.
            Merge(state, scopedState, factoryId, owners);
            return result;
        }, cancellationToken);
    }
    public static AppState Project(AppState source, long factoryId)
    {
        // An empty factory list skips the check; otherwise the id must name an active factory.
        if (source.Factories.Count > 0 && !source.Factories.Any(f => f.Id == factoryId && f.IsActived)) throw new PermissionException("Xưởng không tồn tại hoặc đã ngừng sử dụng.");
        // Holds the last id handed out per type by the fallback generator, shared by all its calls
        // on this projection.
        var counter = new Dictionary<Type, long>();
        var scoped = new AppState
        {
            SchemaVersion = source.SchemaVersion,
            DatabaseId = source.DatabaseId,
            Factories = source.Factories,//xưởng dùng chung
            Users = source.Users,//tài khoản dùng chung
            UserTypes = source.UserTypes,//quyền dùng chung
            PendingAudit = source.PendingAudit,
            AttendanceTraces = source.AttendanceTraces,
            IdGenerator = source.IdGenerator ?? (t =>
            {
                // The first call for a type starts from the largest id in the full source list,
                // not the projection, so new ids don't clash with other factories' records. For
                // ids 3 and 7 it returns 8, then 9, and an empty list gives 0, so the first id is
                // 1. checked makes overflow throw.
                if (!counter.TryGetValue(t, out var v)) v = ((IList)EntityCollections.Single(p => p.PropertyType.GenericTypeArguments[0] == t)
                .GetValue(source)!).Cast<Entity>().Select(e => e.Id).DefaultIfEmpty().Max();
                return counter[t] = checked(v + 1);
            })
        };
        // Workers tied to this factory by membership or by work records, even when their FactoryId
        // names another factory.
        var historicalWorkers = source.WorkerFactoryMemberships.Where(m => m.FactoryId == factoryId).Select(m => m.WorkerId)
            .Concat(source.WorkData.Where(r => r.FactoryId == factoryId).Select(r => r.WorkerId)).ToHashSet();
        foreach (var property in FactoryCollections)
        {
            var target = (IList)property.GetValue(scoped)!;
            // This factory's records are added by reference, so the update edits them in place.
            // Historical workers from other factories are shallow record copies, so Merge can
            // compare them with the stored originals.
            foreach (var item in ((IList)property.GetValue(source)!).Cast<FactoryEntity>()
                .Where(e => e.FactoryId == factoryId || (e is Worker && historicalWorkers.Contains(e.Id)))) target.Add(item.FactoryId == factoryId ? item : item with { });
        }
        // Pause entries are kept only for keys that are ids of group details in the projection.
        var members = scoped.WorkerGroupDetails.Select(m => m.Id).ToHashSet();
        scoped.GroupPauseUntil = source.GroupPauseUntil.Where(p => members.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value);
        return scoped;
    }
    private static void Merge(AppState target, AppState scoped, long factoryId, Dictionary<PropertyInfo, Dictionary<long, long>> owners)
    {
        // Taken before the lists are replaced, so pause entries of group details that the update
        // deleted are removed as well.
        var groupMembers = target.WorkerGroupDetails.Where(m => m.FactoryId == factoryId).Select(m => m.Id).ToHashSet();
        foreach (var property in FactoryCollections)
        {
            var original = (IList)property.GetValue(target)!;
            var originalOwners = owners[property];
            var items = ((IList)property.GetValue(scoped)!).Cast<FactoryEntity>().ToArray();
            if (property.Name == "Workers")
            {
                // Workers owned by another factory were visible only as copies. Any change to one
                // is caught by record equality with the stored worker and rejected, and the
                // unchanged ones are then dropped so they are not moved.
                foreach (var worker in items.Where(w => originalOwners.TryGetValue(w.Id, out var owner) && owner != factoryId))
                {
                    if (!Equals(worker, original.Cast<FactoryEntity>().Single(w => w.Id == worker.Id)))
                        throw new ValidationException("Hồ sơ công nhân đã chuyển xưởng. Hãy tải lại tại xưởng hiện tại.");
                }
                items = items.Where(w => !originalOwners.TryGetValue(w.Id, out var owner) || owner == factoryId).ToArray();
            }
            foreach (var item in items)
            {
                // Rejects a record whose id the snapshot assigns to another factory, such as one
                // the update added with an id owned elsewhere.
                if (originalOwners.TryGetValue(item.Id, out var owner) && owner != factoryId) throw new ValidationException("Dữ liệu không thuộc xưởng đang thao tác.");
                // Existing records must keep their factory. New records, whose ids are absent from
                // the snapshot, are stamped with the active factory on the next line.
                if (originalOwners.ContainsKey(item.Id) && item.FactoryId != factoryId) throw new ValidationException("Không được chuyển dữ liệu đã lưu sang xưởng khác.");
                item.FactoryId = factoryId;
            }
            // Walks backwards so RemoveAt does not shift indexes not yet visited. All of this
            // factory's records are removed and the scoped list is appended, so they end up after
            // other factories' records, in scoped order.
            for (var i = original.Count - 1; i >= 0; i--) if (((FactoryEntity)original[i]!).FactoryId == factoryId) original.RemoveAt(i);
            foreach (var item in items) original.Add(item);
        }
        foreach (var id in groupMembers)
            target.GroupPauseUntil.Remove(id);
        foreach (var p in scoped.GroupPauseUntil) target.GroupPauseUntil[p.Key] = p.Value;
        // Shared lists are assigned back in case the update replaced them instead of editing them.
        target.Users = scoped.Users;
        target.UserTypes = scoped.UserTypes;
        target.PendingAudit = scoped.PendingAudit;
        target.AttendanceTraces = scoped.AttendanceTraces;
        // Runs on the merged full state, so references are checked against what will be stored.
        ValidateReferences(target, factoryId);
    }
    public static void ValidateReferences(AppState state, long factoryId)
    {
        // Builds the ids of this factory's records per element type. Workers also gain those with
        // a membership here, so a historical worker stays a valid reference.
        var ids = FactoryCollections.ToDictionary(p => p.PropertyType.GenericTypeArguments[0], p => ((IList)p.GetValue(state)!)
            .Cast<FactoryEntity>().Where(e => e.FactoryId == factoryId).Select(e => e.Id).ToHashSet());
        ids[typeof(Worker)].UnionWith(state.WorkerFactoryMemberships.Where(m => m.FactoryId == factoryId).Select(m => m.WorkerId));
        // Optional references accept 0 as none; any other id must be in the set for its type. A
        // WorkData with MachineId 0 passes, but MachineId 5 fails unless machine 5 belongs to this
        // factory.
        void Check<T>(long id, bool optional = false) where T : FactoryEntity { if (!(optional && id == 0) && !ids[typeof(T)].Contains(id)) throw new ValidationException("Dữ liệu liên quan không thuộc cùng xưởng."); }
        foreach (var w in state.Workers.Where(w => w.FactoryId == factoryId)) { Check<Part>(w.PartId, true); Check<Part>(w.SubPartId, true); }
        foreach (var e in state.WorkerGroups.Where(e => e.FactoryId == factoryId)) Check<Part>(e.PartId);
        foreach (var e in state.WorkerGroupDetails.Where(e => e.FactoryId == factoryId)) { Check<WorkerGroup>(e.WorkerGroupId); Check<Worker>(e.WorkerId); }
        foreach (var e in state.Machines.Where(e => e.FactoryId == factoryId)) Check<Part>(e.PartId);
        // Serial PartId is nullable, so null and non-positive values are skipped.
        foreach (var e in state.Serials.Where(e => e.FactoryId == factoryId && e.PartId is > 0)) Check<Part>(e.PartId!.Value);
        foreach (var e in state.Works.Where(e => e.FactoryId == factoryId)) Check<Part>(e.PartId);
        foreach (var e in state.WorkGroupData.Where(e => e.FactoryId == factoryId)) { Check<WorkerGroup>(e.WorkerGroupId, true); foreach (var id in e.WorkerIds) Check<Worker>(id); }
        foreach (var e in state.WorkData.Where(e => e.FactoryId == factoryId)) { Check<Part>(e.PartId); Check<Worker>(e.WorkerId); Check<WorkGroupData>(e.WorkGroupDataId, true); Check<Machine>(e.MachineId, true); Check<Serial>(e.SerialId, true); }
        foreach (var e in state.WorkDataDetails.Where(e => e.FactoryId == factoryId)) { Check<WorkData>(e.WorkDataId); Check<Work>(e.WorkId); }
    }
    /// <summary>
    /// Attendance and receipt reads go straight to the wrapped store without passing through
    /// Project; only ReadAsync and UpdateAsync are scoped.
    /// </summary>
    private sealed class AttendanceReadFactoryStore(IAppStore store, CurrentSession session) : FactoryAppStore(store, session), IAttendanceReadStore
    {
        public Task<AppState> ReadAttendanceAsync(MenuId menu, DateOnly from, DateOnly to) => ((IAttendanceReadStore)Inner).ReadAttendanceAsync(menu, from, to);
        public Task<AppState> ReadAttendanceWithDetailsAsync(MenuId menu, DateOnly from, DateOnly to) => ((IAttendanceReadStore)Inner).ReadAttendanceWithDetailsAsync(menu, from, to);
        public bool CanUseAttendanceHistory(AppUser actor) => ((IAttendanceReadStore)Inner).CanUseAttendanceHistory(actor);
        public Task<AppState> ReadReceiptAsync(MenuId menu, long id) => ((IAttendanceReadStore)Inner).ReadReceiptAsync(menu, id);
        public Task<AppState> ReadReceiptAsync(MenuId menu, long id, CancellationToken cancellation) => ((IAttendanceReadStore)Inner).ReadReceiptAsync(menu, id, cancellation);
    }
    /// <summary>
    /// Forwards AfterCommit to the wrapped store, while reads and updates stay scoped by the base
    /// class.
    /// </summary>
    private sealed class DeferredFactoryStore(IAppStore store, CurrentSession session) : FactoryAppStore(store, session), ICommitTraceStore
    {
        public void AfterCommit(Func<AuditEntry> completion) => ((ICommitTraceStore)Inner).AfterCommit(completion);
    }
    private sealed class ProvisioningDeferredFactoryStore(IAppStore store, CurrentSession session) : FactoryAppStore(store, session), ICommitTraceStore, IDeviceProvisioningStore
    {
        public void AfterCommit(Func<AuditEntry> completion) => ((ICommitTraceStore)Inner).AfterCommit(completion);
    }
    /// <summary>
    /// Implements IDeviceProvisioningStore with no members of its own, so the wrapped store still
    /// presents that interface.
    /// </summary>
    private sealed class ProvisioningFactoryStore(IAppStore store, CurrentSession session) : FactoryAppStore(store, session), IDeviceProvisioningStore;
}
