/*
 * A WPF view model that checks and closes the work-import reconciliation for one factory and
 * business day, plus an editable row type for entering quantities against a product difference.
 * Loading first restores any pending action for the factory. If one exists, the day is pinned to
 * its date and no preview is read. Otherwise the preview is read and mapped into display rows.
 * Closing confirms through the shared action flow and saves the returned snapshot, which may open
 * a detail dialog, and then reloads. After each await, a scope check throws if the session,
 * factory or day has changed.
 */
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;
using CymeLio.Presentation;
using CymeLio.Wpf.Reports;
using CymeLio.Wpf.Services;
namespace CymeLio.Wpf.ViewModels;

public sealed class WorkImportCheckingViewModel:ViewModelBase
{
    private readonly IWorkImportOperations _source;private readonly WarehouseActionFlow _actions;
    private readonly StockReportOwner _owner;private readonly IDesktopDetailDialogs? _details;
    private readonly IReportFiles? _files;private DateTime _day;private WorkImportAvailability? _preview;
    /// <summary>
    /// Holds the factory whose pending action was last restored, so a pending call left from
    /// another factory does not count as pending here.
    /// </summary>
    private StockDetailRow[] _rows=[];private long _pendingFactory;
    public WorkImportCheckingViewModel(IWorkImportOperations source,PresentationContext ui,IDesktopDetailDialogs? details=null,IReportFiles? files=null):base(ui)
    {_source=source;_details=details;_files=files;_owner=StockReportOwner.Capture(ui);_actions=new(source,ui,MenuId.WorkImportChecking);_day=Today;
        ConfigureFactories(null,MenuId.WorkImportChecking,false);
        RefreshCommand=new(LoadAsync);
        CloseDayCommand=Command(CloseDayAsync,nameof(CloseDayCommand));
        // A rejection clears the preview and rethrows so the command still sees the error, and the
        // finally block refreshes the derived flags on every outcome.
        VerifyCommand=Command(async()=>{if(!HasPending||_actions.Pending is not{} call)return;try{var result=await _actions.RetryAsync(call);await SaveResultAsync(result,call.FactoryId,call.WorkImport.BusinessDate);}catch(WorkImportRejectedException){SetPreview(null);throw;}finally{UpdateState();}},nameof(VerifyCommand));}
    /// <summary>
    /// The setter keeps only the date part and ignores changes while not ready or while an action
    /// is pending. It reloads only when the stored day actually changes.
    /// </summary>
    public DateTime Today=>Ui.Clock.Now.Date;public DateTime? BusinessDate{get=>_day;set{if(IsReady&&!HasPending&&value is{} day&&Set(ref _day,day.Date))_=LoadAsync();}}
    public StockDetailRow[] Rows{get=>_rows;private set=>Set(ref _rows,value);}
    public bool HasPending=>_pendingFactory==FactoryId&&_actions.Pending is not null;public bool CanEditDay=>!HasPending;
    /// <summary>
    /// Closing needs a loaded preview that is neither closed already nor blocked by an unconfirmed
    /// slip.
    /// </summary>
    public bool CanClose=>!HasPending&&_preview is{Closed:false,HasPending:false};
    /// <summary>
    /// The checks run in order: pending request, no preview (empty text), closed, unconfirmed slip,
    /// then counts. For example, results 0, 0 and 3 give 2 matching and 1 differing.
    /// </summary>
    public string Status=>HasPending?$"Yêu cầu {_actions.Pending!.RequestId:D} đang chờ xác minh.":_preview is not{} data?"":
        data.Closed?"Ngày nghiệp vụ đã chốt đối soát.":data.HasPending?(data.PendingId is{} pending?$"Xưởng còn phiếu #{pending} chưa xác nhận. Xử lý phiếu trước khi chốt.":"Xưởng còn phiếu chưa xác nhận. Xử lý phiếu trước khi chốt."):$"{data.Rows.Count(r=>r.Result==0)} sản phẩm khớp · {data.Rows.Count(r=>r.Result!=0)} sản phẩm lệch";
    public AsyncCommand RefreshCommand{get;}public AsyncCommand CloseDayCommand{get;}public AsyncCommand VerifyCommand{get;}
    protected override void OnFactoryChanged()=>_=LoadAsync();public override Task LoadAsync()=>RunAsync(LoadCurrentAsync);
    /// <summary>
    /// The preview is cleared before the first await so old rows are never shown for a new factory
    /// or day.
    /// </summary>
    private async Task LoadCurrentAsync(){ConfigureFactories(null,MenuId.WorkImportChecking,false);var factory=FactoryId;var day=DateOnly.FromDateTime(_day);SetPreview(null);RequireScope(factory,day);
        await _actions.RestoreAsync(factory);RequireScope(factory,day);_pendingFactory=factory;var input=_actions.Pending?.WorkImport;
        // The day is written through the field rather than the BusinessDate setter, whose pending
        // guard would block it, and no preview is read while a call is pending.
        if(input is not null){Set(ref _day,input.BusinessDate.ToDateTime(TimeOnly.MinValue),nameof(BusinessDate));UpdateState();return;}UpdateState();
        var data=await _source.ReadWorkImportPreviewAsync(factory,day);RequireScope(factory,day);SetPreview(data);}
    private async Task CloseDayAsync(){if(!CanClose||_preview is not{} data)return;
        var difference=data.Rows.Count(r=>r.Result!=0);var nextDifference=difference==0?"Nguồn chấm công và số đã nhập khớp từng sản phẩm.":$"Có {difference} sản phẩm chênh lệch. Kết quả sẽ lưu đúng từng chênh lệch đang xem.";
        // The final delegate is true only while the same preview object, factory and day are still
        // current.
        try{var result=await _actions.ConfirmAsync(data.FactoryId,data.BusinessDate,"workImportChecking.create","Chốt đối soát nhập kho?",
            nextDifference+"\nNgày đã chốt sẽ khóa ghi chấm công nguồn và nhập kho.","Chốt đối soát",0,null,data.SourceVersion,data.Rows.Length,()=>ReferenceEquals(_preview,data)&&FactoryId==data.FactoryId&&DateOnly.FromDateTime(_day)==data.BusinessDate);
        // A null result leaves nothing to save.
        if(result is not null)await SaveResultAsync(result,data.FactoryId,data.BusinessDate);}
        catch(WorkImportRejectedException){SetPreview(null);throw;}finally{UpdateState();}}
    private async Task SaveResultAsync(WorkImportActionResult result,long factory,DateOnly day){RequireScope(factory,day);
        // The message is built from the saved snapshot before the dialog and reload, and it is
        // shown only if the same session and factory remain current.
        if(result.Reconciliation is not{} snapshot)throw new InvalidDataException("CRM chưa trả ảnh chụp đối soát đã lưu.");SetPreview(null);var message=$"Đã chốt {snapshot.Code} · Xưởng {snapshot.FactoryId} · {ReportText.Day(snapshot.BusinessDate)}.";
        // File export is passed to the detail view only when the user may open the results menu
        // for this factory.
        try{if(_details is not null){var canFile=Access.Can(Ui.Session.User,MenuId.WorkImportResults,AppPlatform.Wpf,factory);
            var detail=new StockReportDetailViewModel(StockReportDetailViewModel.ToReport(snapshot),canFile?_files:null,Ui);await _details.ShowAsync(detail,detail.Title);RequireScope(factory,day);}
            await LoadCurrentAsync();}
        finally{if(_owner.IsCurrent(Ui)&&FactoryId==factory){Success=message;UpdateState();}}}
    /// <summary>
    /// Ordering by Result==0 puts false first, so differing products come before matching ones,
    /// then by Id. Row numbers start at 1.
    /// </summary>
    private void SetPreview(WorkImportAvailability? data){_preview=data;Rows=data is null?[]:data.Rows.OrderBy(r=>r.Result==0).ThenBy(r=>r.Id).Select((r,i)=>new StockDetailRow(i+1,r.Code,r.Name,
            ReportText.Number(r.Number1),ReportText.Number(r.Number2),ReportText.Number(r.Result),r.Result!=0)).ToArray();UpdateState();}
    private void UpdateState(){Changed(nameof(HasPending));Changed(nameof(CanEditDay));Changed(nameof(CanClose));Changed(nameof(Status));}
    private void RequireScope(long factory,DateOnly day){if(!_owner.IsCurrent(Ui)||FactoryId!=factory||DateOnly.FromDateTime(_day)!=day)throw new PermissionException("Phiên, ngày hoặc xưởng đối soát đã thay đổi.");}}
public sealed class WorkImportCreateRow:ObservableObject
{
    private string _quantity,_error;
    public WorkImportCreateRow(int index,long factoryId,WorkImportDifference product,string quantity,bool inSource)
    {_quantity=quantity;_error="";Index=index;FactoryId=factoryId;Product=product;InSource=inSource;}
    public int Index{get;}public long FactoryId{get;}public WorkImportDifference Product{get;}public bool InSource{get;}
    public string Produced=>ReportText.Number(Product.Number1);public string Imported=>ReportText.Number(Product.Number2);
    public string Remaining=>ReportText.Number(Product.Result);
    /// <summary>
    /// A row stays editable while something remains or a quantity has been typed, so an entered
    /// value can still be cleared.
    /// </summary>
    public bool CanEnterQuantity=>Product.Result>0||!string.IsNullOrWhiteSpace(Quantity);
    /// <summary>
    /// Editing clears any earlier error and re-evaluates CanEnterQuantity, which depends on the
    /// text.
    /// </summary>
    public string Quantity{get=>_quantity;set{if(!Set(ref _quantity,value))return;Error="";Changed(nameof(CanEnterQuantity));}}
    public string Error{get=>_error;internal set{if(Set(ref _error,value))Changed(nameof(HasError));}}public bool HasError=>Error.Length>0;}
