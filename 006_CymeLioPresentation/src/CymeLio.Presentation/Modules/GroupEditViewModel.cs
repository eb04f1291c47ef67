/*
 * Edits one worker group together with the set of worker ids chosen as its members. LoadAsync runs
 * once per instance and loads the application state. For an existing group it copies the group
 * record into Draft and seeds _selected from that group's detail rows, then registers an edit
 * snapshot with a matching restore action. AddMembersCommand and each row's remove command change
 * only _selected and then call RebuildMembers, which turns _selected and the cached state into
 * display rows. SaveCommand sends Draft and _selected to GroupService in one call.
 */
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;
namespace CymeLio.Presentation.Modules;

public sealed class GroupEditViewModel:ViewModelBase
{
    private readonly long id;private readonly GroupService service;
    /// <summary>
    /// Optional selector for picking members; when it is null, the shared multi-select dialog is
    /// used instead.
    /// </summary>
    private readonly Func<IReadOnlyList<SelectionOption>,Task<long[]?>>? selectMembers;
    private bool _loaded;private AppState _state=null!;private WorkerGroup _draft=new();private bool _active=true;
    /// <summary>
    /// Worker ids currently chosen for the group; Members and the save call are both derived from
    /// this set.
    /// </summary>
    private readonly HashSet<long> _selected=[];public GroupEditViewModel(long id,GroupService service,PresentationContext ui,Func<IReadOnlyList<SelectionOption>,Task<long[]?>>? selectMembers=null):base(ui){this.id=id;this.service=service;this.selectMembers=selectMembers;Members=[];}
    /// <summary>
    /// An id of zero or below is treated as a new group, so a placeholder is shown in place of a
    /// real identifier.
    /// </summary>
    public string IdText=>Display.RecordId(id);public string GroupId=>id<=0?"Tự động":Display.Identifier(id);public string Subtitle=>id<=0?"Tạo nhóm công nhân mới":$"{Draft.Name} · {Draft.Code}";public WorkerGroup Draft{get=>_draft;private set{if(Set(ref _draft,value))Changed(nameof(Subtitle));}}public bool IsActive{get=>_active;set=>Set(ref _active,value);}
    public string Title=>id!=0?"Sửa nhóm":"Thêm nhóm";public System.Collections.ObjectModel.ObservableCollection<ListRow> Members{get;}
    public string MembersText=> "Thành viên · "+Members.Count;public AsyncCommand AddMembersCommand=>Command(async()=>{
        var state=await service.LoadAsync(false);
        var options=GroupService.UngroupedPackingWorkers(state)
            .Where(worker=>!_selected.Contains(worker.Id))
            .Select(worker=>new SelectionOption(worker.Id,worker.FullName,worker.Code,"",false,true)).ToArray();
        var selected=selectMembers is null
            ? await Ui.Dialogs.SelectManyAsync("Thêm thành viên",options)
            : await selectMembers(options);
        // A null result means the picker was cancelled, so the selection stays unchanged.
        if(selected is null)return;
        var allowed=options.Select(option=>option.Id).ToHashSet();
        // Every returned id must be one of the offered options, so a picker that returns a worker
        // who was not offered rejects the whole selection.
        if(selected.Any(workerId=>!allowed.Contains(workerId)))
            throw new ValidationException("Công nhân không còn phù hợp. Vui lòng chọn lại.");
        // The freshly loaded state replaces _state so RebuildMembers can resolve names and
        // statuses for the newly added workers.
        _state=state;foreach(var id in selected)_selected.Add(id);RebuildMembers();
    });
    /// <summary>
    /// IsActive is stored inversely: active gives IsDeleted 0, and inactive gives 1.
    /// </summary>
    public AsyncCommand SaveCommand=>Command(async()=>{if(string.IsNullOrWhiteSpace(Draft.Name))throw new ValidationException("Nhập tên nhóm.");if(string.IsNullOrWhiteSpace(Draft.Code))throw new ValidationException("Nhập mã nhóm.");if(!await ConfirmSaveAsync("Lưu thông tin nhóm và danh sách thành viên đã chọn?"))return;Draft.IsDeleted=IsActive?(byte)0:(byte)1;await service.SaveAsync(Draft,_selected);await CompleteEditAsync();});
    /// <summary>
    /// The group is copied with `with{}`, so edits do not change the loaded state; First throws if
    /// the id is not found. The snapshot holds the ids sorted, so the order in which they were
    /// added does not count as an edit, and the restore action rebuilds _selected and the rows from
    /// the snapshot.
    /// </summary>
    public override Task LoadAsync()=>RunAsync(async()=>{if(_loaded)return;_state=await service.LoadAsync(false);if(id>0){Draft=_state.WorkerGroups.First(item=>item.Id==id)with{};IsActive=Draft.IsActive;foreach(var item in _state.WorkerGroupDetails.Where(item=>item.WorkerGroupId==id))_selected.Add(item.WorkerId);}RebuildMembers();_loaded=true;TrackEdits(()=>new{Group=Draft with{},IsActive,Members=EditValues.Capture(_selected.Order())},original=>{Draft=original.Group with{};IsActive=original.IsActive;_selected.Clear();foreach(var id in original.Members)_selected.Add(id);RebuildMembers();});});
    /// <summary>
    /// Status checks run in order: an inactive or unknown worker comes first, then a worker who is
    /// not in the packing set, then one paused in this group, and otherwise the worker is working.
    /// For example, an active packing worker with an inactive detail row here shows as paused with
    /// IsPaused true. Remove only drops the id locally, so the change is persisted on save.
    /// </summary>
    private void RebuildMembers(){if(_state is null)return;Members.Clear();var groupedPackingWorkerIds=GroupService.PackingWorkers(_state).Select(item=>item.Id).ToHashSet();foreach(var workerId in _selected.Order()){var worker=_state.Workers.FirstOrDefault(item=>item.Id==workerId);var paused=_state.WorkerGroupDetails.Any(item=>item.WorkerGroupId==id&&item.WorkerId==workerId&&!item.IsActive);Members.Add(new(){Id=workerId,Name=worker?.FullName??"Công nhân #"+workerId,Initials=worker?.Initials??"?",Subtitle=worker?.Code??"",Status=worker?.IsActive!=true?"Ngừng sử dụng":!groupedPackingWorkerIds.Contains(workerId)?"Không thuộc Đóng gói":paused?"Tạm nghỉ":"Đang làm",IsPaused=paused||!groupedPackingWorkerIds.Contains(workerId),RemoveCommand=Command(async()=>{if(!await Ui.Dialogs.ConfirmAsync("Xóa khỏi nhóm?",worker?.FullName+" sẽ được xóa khỏi nhóm khi lưu. Hồ sơ công nhân vẫn được giữ lại.","Xóa khỏi nhóm"))return;_selected.Remove(workerId);RebuildMembers();})});}Changed(nameof(MembersText));}
}
