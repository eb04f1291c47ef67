/*
 * Lets a user switch members of one packing group between working and temporary leave. LoadAsync
 * refreshes the return time and applies the group's work state. SetWorkingAsync confirms the
 * change, calls the service, and applies the state it returns. Apply rebuilds _allMembers while
 * reusing existing row objects by id, copies the counts, and calls Filter, which syncs the visible
 * Members collection in place. Each applied state is also passed to the optional _updated
 * callback.
 */
using System.Collections.ObjectModel;
using CymeLio.Application.Services;
using CymeLio.Core.Rules;
namespace CymeLio.Presentation.Modules;
public sealed class LeaveMembersViewModel:ViewModelBase
{
    private readonly long _groupId;
    private readonly GroupService _service;
    /// <summary>
    /// Receives each work state after it has been applied, so an owning view can refresh its own
    /// data.
    /// </summary>
    private readonly Action<GroupWorkState>? _updated;
    private bool _loaded;
    private bool _groupActive;
    /// <summary>
    /// Next packing resume time from the clock; it is shown in ReturnText and recomputed before
    /// each leave confirmation.
    /// </summary>
    private DateTime _returnsAt;
    /// <summary>
    /// Unfiltered rows; Members holds a filtered subset of these same instances.
    /// </summary>
    private readonly List<ListRow> _allMembers=[];
    private string _search="";
    private string _subtitle="";
    public ObservableCollection<ListRow> Members{get;}=[];
    public LeaveMembersViewModel(long groupId,GroupService service,PresentationContext ui,Action<GroupWorkState>? updated=null):base(ui){
        _groupId=groupId;_service=service;_updated=updated;_returnsAt=VietnamTime.NextPackingResume(ui.Clock.Now);
    }
    public string IdText=>"ID nhóm: "+Display.Identifier(_groupId)+" · Đóng gói";
    public string Title=>"Tạm nghỉ công nhân";
    public string Subtitle=>_subtitle;
    public bool HasLoaded=>_loaded;
    public int ActiveCount{get;private set;}
    public int PausedCount{get;private set;}
    public int UnavailableCount{get;private set;}
    public string ActiveText=>ActiveCount+" đang làm";
    public string PausedText=>PausedCount+" tạm nghỉ";
    public string UnavailableText=>UnavailableCount+" không đủ điều kiện";
    public bool HasUnavailable=>UnavailableCount>0;
    /// <summary>
    /// This is false for an empty group and becomes true only when every member row is disabled.
    /// </summary>
    public bool HasNoEligible=>_loaded&&_allMembers.Count>0&&_allMembers.All(row=>!row.IsEnabled);
    public string Search{get=>_search;set{if(Set(ref _search,value))Filter();}}
    public bool IsEmpty=>_loaded&&Members.Count==0;
    public string EmptyText=>_allMembers.Count==0?"Nhóm chưa có thành viên.":"Không tìm thấy công nhân phù hợp.";
    public string ReturnText=>"Tự trở lại: "+_returnsAt.ToString("HH:mm · dd/MM/yyyy",Display.Vietnam);
    public void RefreshReturnTime(){_returnsAt=VietnamTime.NextPackingResume(Ui.Clock.Now);Changed(nameof(ReturnText));}
    public override Task LoadAsync()=>RunAsync(async()=>{RefreshReturnTime();Apply(await _service.LoadWorkStateAsync(_groupId));});
    /// <summary>
    /// A selected row means the member is working, so toggling a selected row starts a leave.
    /// </summary>
    public Task ToggleMemberAsync(ListRow row)=>SetWorkingAsync(row,!row.IsSelected);
    public Task SetWorkingAsync(ListRow row,bool isWorking)
    {
        // The call is ignored when the view is not ready, the group is inactive, the row is
        // disabled or not from the current list, or the row is already in the requested state.
        if(!IsReady||!_groupActive||!row.IsEnabled||!_allMembers.Contains(row)||row.IsSelected==isWorking)
            return Task.CompletedTask;
        return RunAsync(async()=>{
            var worker=new SelectionOption(row.Id,row.Name,row.Subtitle,"",false,true);
            if(isWorking){
                if(!await Ui.Dialogs.ConfirmWorkerWorkingAsync(Subtitle,worker))return;
            }
            else{
                DateTime confirmedReturn;
                // If the next resume time changes while the dialog is open, the confirmed time no
                // longer matches, so the dialog is shown again with the new time.
                do{
                    RefreshReturnTime();
                    confirmedReturn=_returnsAt;
                    if(!await Ui.Dialogs.ConfirmTemporaryLeaveAsync(new TemporaryLeaveConfirmation(
                        Subtitle,[worker],ReturnText)))return;
                }while(confirmedReturn!=VietnamTime.NextPackingResume(Ui.Clock.Now));
            }
            var state=await _service.SetMemberWorkingAsync(_groupId,row.Id,isWorking);
            Apply(state);
            Success=(isWorking?"Đã xác nhận đang làm: ":"Đã xác nhận tạm nghỉ: ")+row.Name+".";
        },stateKey:"SetWorkingState");
    }
    private void Apply(GroupWorkState state)
    {
        _groupActive=state.IsActive;_subtitle=state.Name+" · "+state.Code;
        // Existing rows are keyed by id so their objects are reused; ToDictionary throws if two
        // rows share an id.
        var current=_allMembers.ToDictionary(row=>row.Id);
        _allMembers.Clear();
        foreach(var member in state.Members){
            var row=current.GetValueOrDefault(member.Id)??new();
            row.Id=member.Id;row.Name=member.Name;row.Subtitle=member.Code;
            // A row can be toggled only when the group is active and the member is eligible.
            row.IsEnabled=state.IsActive&&member.IsEligible;row.IsSelected=member.IsWorking;
            row.IsPaused=member.IsEligible&&!member.IsWorking;
            row.Metadata=!member.IsEligible?"unavailable":member.IsWorking?"active":"paused";
            // For a paused member, the return time is appended only when the state supplies one.
            row.Status=!member.IsEligible?member.UnavailableReason:
                member.IsWorking?"Đang làm":
                "Tạm nghỉ"+(member.ReturnsAt is {} returnsAt?" · đến "+returnsAt.ToString("HH:mm, dd/MM",Display.Vietnam):"");
            _allMembers.Add(row);
        }
        // Counts are taken from the service state, not from the rows.
        ActiveCount=state.ActiveCount;PausedCount=state.PausedCount;UnavailableCount=state.UnavailableCount;_loaded=true;
        foreach(var property in new[]{nameof(Subtitle),nameof(HasLoaded),nameof(ActiveText),nameof(PausedText),nameof(UnavailableText),nameof(HasUnavailable),nameof(HasNoEligible)})Changed(property);
        // Members is synced before the callback runs, so both reflect the same state.
        Filter();_updated?.Invoke(state);
        // The error is set only after the rows are updated, so an inactive group still shows its
        // members.
        if(!state.IsActive)Error="Nhóm không còn sử dụng.";
    }
    private void Filter(){
        // The search text is matched against the code followed by the name.
        var visible=_allMembers.Where(row=>Display.Matches(row.Subtitle+" "+row.Name,Search)).ToArray();
        // The loop reorders Members in place. For example, with [A,B,C] and visible [C,A], C moves
        // to 0, giving [C,A,B]; A is already in place; the trim then removes B.
        for(var target=0;target<visible.Length;target++){
            if(target<Members.Count&&ReferenceEquals(Members[target],visible[target]))continue;var existing=Members.IndexOf(visible[target]);if(existing>=0){Members.Move(existing,target);}else{Members.Insert(target,visible[target]);}
        }
        while(Members.Count>visible.Length)Members.RemoveAt(Members.Count-1);
        Changed(nameof(IsEmpty));Changed(nameof(EmptyText));
    }
}
