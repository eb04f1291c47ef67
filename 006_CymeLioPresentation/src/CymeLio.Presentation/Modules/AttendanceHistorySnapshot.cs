/*
 * Builds narrow per-receipt AppState slices from one full AppState. The constructor indexes the
 * state's collections into dictionaries and lookups once. Remove drops receipts so later slices
 * skip them. ForReceipt then assembles a state holding only the rows tied to one active receipt in
 * one factory.
 */
using System.Collections.Immutable;
using CymeLio.Application.Services;
using CymeLio.Core;
using CymeLio.Core.Models;

namespace CymeLio.Presentation.Modules;

internal sealed class AttendanceHistorySnapshot
{
    /// <summary>
    /// Shared with Remove. A removed id leaves this dictionary but stays in _members, so _removed
    /// is what filters it out there.
    /// </summary>
    private readonly Dictionary<long,WorkData> _receipts;
    private readonly HashSet<long> _removed=new();
    private readonly ILookup<(long Factory,long Part,long GroupData),WorkData> _members;
    private readonly Dictionary<(long Factory,long Id),WorkGroupData> _groups;
    private readonly ILookup<long,WorkDataDetail> _lines;
    private readonly Dictionary<long,Work> _works;
    private readonly Dictionary<long,Worker> _workers;
    private readonly Dictionary<long,AppUser> _users;
    private readonly Dictionary<long,Machine> _machines;
    private readonly Dictionary<long,Serial> _serials;
    private readonly List<Factory> _factories;
    private readonly List<Part> _parts;
    private readonly Guid _database;
    public AttendanceHistorySnapshot(AppState state)
    {
        _receipts=state.WorkData.ToDictionary(row=>row.Id);
        // Additional group receipts can appear as group members but never as the receipt looked up
        // by ForReceipt. Rows with a group id of zero or less are not indexed.
        _members=state.WorkData.Concat(state.AttendanceHistory?.AdditionalGroupReceipts??Array.Empty<WorkData>()).Where(row=>row.WorkGroupDataId>0)
            .ToLookup(row=>(row.FactoryId,row.PartId,row.WorkGroupDataId));
        // ToDictionary throws if two rows share a key, here the same factory and id.
        _groups=state.WorkGroupData.ToDictionary(row=>(row.FactoryId,row.Id));
        _lines=state.WorkDataDetails.ToLookup(row=>row.WorkDataId);
        _works=state.Works.ToDictionary(row=>row.Id);
        _workers=state.Workers.ToDictionary(row=>row.Id);
        _users=state.Users.ToDictionary(row=>row.Id);
        _machines=state.Machines.ToDictionary(row=>row.Id);
        _serials=state.Serials.ToDictionary(row=>row.Id);
        _factories=state.Factories;
        _parts=state.Parts;
        _database=state.DatabaseId;
    }
    public void Remove(IEnumerable<long> ids){foreach(long id in ids){_receipts.Remove(id);_removed.Add(id);}}
    public AppState? ForReceipt(long id,long factory,long actorId)
    {
        // Returns null when the receipt is missing, removed or inactive, belongs to another
        // factory, or the actor is not a known user.
        if(!_receipts.TryGetValue(id,out WorkData? receipt)||!receipt.IsActive||receipt.FactoryId!=factory||!_users.ContainsKey(actorId)) return null;
        WorkGroupData? group=_groups.GetValueOrDefault((factory,receipt.WorkGroupDataId));
        List<WorkDataDetail> details=_lines[id].ToList();
        // An ungrouped receipt yields only itself. A grouped one yields every non-removed member
        // with the same factory, part and group, ordered by id.
        return new AppState
        {
            DatabaseId=_database,
            Factories=_factories.Where(row=>row.Id==factory).ToList(),
            Parts=_parts.Where(row=>row.Id==receipt.PartId&&row.FactoryId==factory).ToList(),
            WorkData=receipt.WorkGroupDataId<=0 ? [receipt] : _members[(factory,receipt.PartId,receipt.WorkGroupDataId)].Where(row=>!_removed.Contains(row.Id)).OrderBy(row=>row.Id).ToList(),
            WorkGroupData=group is null?[]:[group],
            WorkDataDetails=details,
            Works=Find(_works,details.Select(line=>line.WorkId)),
            Workers=Find(_workers,(group?.WorkerIds??[]).Append(receipt.WorkerId)),
            Users=Find(_users,[actorId,receipt.CreatedByUserId]),
            Machines=Find(_machines,[receipt.MachineId]),
            Serials=Find(_serials,[receipt.SerialId])
        };
    }
    /// <summary>
    /// Duplicates collapse and unknown ids are skipped. For example, ids [5,5,9] with only 5
    /// present give one item.
    /// </summary>
    private static List<T> Find<T>(Dictionary<long,T> items,IEnumerable<long> ids)=>ids.Distinct().Where(items.ContainsKey).Select(id=>items[id]).ToList();
}
