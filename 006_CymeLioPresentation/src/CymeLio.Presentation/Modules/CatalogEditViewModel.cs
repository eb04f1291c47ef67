/*
 * Edits a single catalog record of one kind (part, machine, serial or product) in a partial view
 * model, exposing text fields, permission flags and commands to the view. Permission flags derive
 * from the signed-in principal, the record's factory and an optional pending target factory.
 * Picking a different product factory for an existing record sets that target, reloads the part
 * list for it and turns the next save into a move. Saving validates input, asks for confirmation,
 * re-checks the session owner before and after the service call, then stores SavedResult and
 * finishes the edit.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Rules;
using CymeLio.Core.Navigation;

namespace CymeLio.Presentation.Modules;

public sealed partial class CatalogEditViewModel : ViewModelBase
{
    /// <summary>
    /// An id of 0 means a new record: Title switches to the add wording and CanSave checks the
    /// create permission instead of the edit permission.
    /// </summary>
    readonly CatalogKind kind = default; readonly long id = 0L; readonly long partId = 0L;
    /// <summary>
    /// initialState is declared non-nullable, but the constructor stores it with a null-forgiving
    /// operator, so it can still be null when the caller omits it.
    /// </summary>
    readonly CatalogService service; readonly AppState initialState = default!;
    public CatalogSaveResult? SavedResult { get; private set; }
    bool _isChoosingPart;
    public CatalogEditViewModel(CatalogKind kind,long id,long partId,CatalogService service,
        PresentationContext ui,AppState? initialState=null):base(ui)
    {
        this.kind=kind;this.id=id;this.partId=partId;this.service=service;this.initialState=initialState!;
        ProductFactories=Array.Empty<PickerOption>();
        Parts=new ObservableCollection<PickerOption>();
    }
    public string IdText => Display.RecordId(id);
    public string RecordId => id <= 0 ? "Tự động" : Display.Identifier(id);
    public string Subtitle => id <= 0 ? "" : $"{Code} · {Name}";
    public bool IsChoosingPart { get=>_isChoosingPart; private set=>Set(ref _isChoosingPart,value); }
    public string SelectedPartName => SelectedPart?.Name ?? "Chọn bộ phận";
    /// <summary>
    /// The dialog gets one option per loaded part, with the current part marked; a null result
    /// means the dialog was cancelled, and an id that is no longer in Parts leaves the selection
    /// unchanged.
    /// </summary>
    public AsyncCommand SelectPartCommand=>Command(async()=>{
        if(!CanSave) throw new PermissionException("Bạn không có quyền sửa sản phẩm.");
        IsChoosingPart=true;
        try{
            var selected=await Ui.Dialogs.SelectProductDepartmentAsync(Parts.Select(item=>new SelectionOption(
                item.Id,item.Name,"","",item.Id==SelectedPart?.Id,true)).ToArray());
            if(selected is null) return;
            var option=Parts.FirstOrDefault(item=>item.Id==selected.Value);
            if(option is not null) SelectedPart=option;
        }finally{
            IsChoosingPart=false;
        }
    });
    /// <summary>
    /// _originalLocked holds the lock state as loaded; Save sends Locked only when _locked differs
    /// from it.
    /// </summary>
    AppUser? _principal; bool _savedWorkIsActive; bool _originalLocked; bool _locked;
    PickerOption? _targetFactory;
    ClientDiagnosticContext? _owner;
    /// <summary>
    /// Part records can never be saved from here, and archived records of any kind cannot be saved;
    /// for products, the create or edit permission is checked against PermissionFactoryId.
    /// </summary>
    public bool CanSave=>!IsArchived && kind!=CatalogKind.Part &&
        (kind!=CatalogKind.Work || Access.CanPerform(_principal,id==0?ActionPermission.CreateWork:ActionPermission.EditWork,Ui.Session.Platform,PermissionFactoryId));
    /// <summary>
    /// For products, changing status needs the delete permission at the current factory and, during
    /// a pending move, at the target factory as well.
    /// </summary>
    public bool CanChangeStatus=>!IsArchived&&kind!=CatalogKind.Part&&(kind!=CatalogKind.Work||
        Access.CanPerform(_principal,ActionPermission.DeleteWork,Ui.Session.Platform,PermissionFactoryId)&&
        (_targetFactory is null||Access.CanPerform(_principal,ActionPermission.DeleteWork,Ui.Session.Platform,_targetFactory.Id)));
    /// <summary>
    /// Deleting is offered only for an active saved product with no pending move.
    /// </summary>
    public bool CanDelete=>_savedWorkIsActive && CanChangeStatus && _targetFactory is null;
    public bool IsArchived { get; private set; }
    public bool IsWorkIdentityReadOnly=>IsWork && (_originalLocked || !CanSave);
    public bool CanManageLock=>IsWork && (_principal?.IsAdmin ?? false) && CanSave;
    /// <summary>
    /// Changes are ignored unless the user may manage the lock; HasChanges is raised only when the
    /// value actually changes.
    /// </summary>
    public bool Locked { get=>_locked; set{if(CanManageLock && Set(ref _locked,value)) Changed(nameof(HasChanges));} }
    AppState? _state;bool _loaded;
    public IReadOnlyList<PickerOption> ProductFactories { get; private set; }
    public bool CanChooseProductFactory=>CanSave && ProductFactories.Count>1;
    public PickerOption? ProductFactory
    {
        get=>_targetFactory??SelectedFactory;
        set
        {
            // Nothing happens before loading finishes, when there is only one factory, or when the
            // value is null, not in the list or already current.
            if(!IsReady || !CanChooseProductFactory || value is null || !ProductFactories.Contains(value) ||
                Equals(value,ProductFactory)) return;
            if(id==0) SelectedFactory=value;
            else
            {
                // Choosing the record's own factory clears the target: for a product at factory A,
                // picking B then A again returns to a plain save.
                _targetFactory=value.Id==FactoryId?null:value;
                OnFactoryChanged();
                Changed(nameof(CanDelete));
            }
        }
    }
    public AsyncCommand DeleteCommand=>Command(async()=>{
        if(!await Ui.Dialogs.ConfirmAsync("Xóa sản phẩm",
            "Xóa sản phẩm khỏi danh sách chấm công? Chi tiết và đơn giá trong các phiếu cũ vẫn được giữ.",
            "Xóa"))return;
        SavedResult=await service.DeleteWorkWithResultAsync(id);
        await CompleteEditAsync();
    });
    public string Title=>(id!=0?"Sửa ":"Thêm ")+
        (kind switch{CatalogKind.Part=>"bộ phận",CatalogKind.Machine=>"máy",
            CatalogKind.Serial=>"Serial",_=>"sản phẩm"});
    public override Task LoadAsync()=>RunAsync(LoadCatalogAsync);
    protected override void OnFactoryChanged()
    {
        UpdateFactoryParts();Changed(nameof(ProductFactory));Changed(nameof(CanChooseProductFactory));
        Changed(nameof(CanSave));Changed(nameof(CanChangeStatus));Changed(nameof(HasChanges));
    }
    void UpdateFactoryParts()
    {
        if(_state is null)return;
        // The current part id is kept so it can be selected again after the list is rebuilt; if
        // the rebuilt list lacks that id, SelectedPart becomes null.
        var selected=SelectedPart?.Id;
        // Only active parts of the target factory, or of the record's own factory when no move is
        // pending, are listed, in OrderNumber order.
        CollectionReconciler.Apply(Parts,_state.Parts.Where(p=>p.IsActive&&p.FactoryId==(_targetFactory?.Id??FactoryId))
            .OrderBy(p=>p.OrderNumber).Select(p=>new PickerOption(p.Id,p.Name)).ToArray());
        SelectedPart=Parts.FirstOrDefault(p=>p.Id==selected);
    }

    /// <summary>
    /// Price and Order are held as text for editing and parsed only on save.
    /// </summary>
    string _code="";string _name="";string _price="0";
    string _unit="";string _order="0";bool _active=true;bool _canCode=true;
    public string Code { get=>_code; set{if(Set(ref _code,value))Changed(nameof(Subtitle));} }
    public string Name { get=>_name; set{if(Set(ref _name,value))Changed(nameof(Subtitle));} }
    public string Price { get=>_price; set=>Set(ref _price,value); }
    public string Unit { get=>_unit; set=>Set(ref _unit,value); }
    public string Order { get=>_order; set=>Set(ref _order,value); }
    public bool IsActive { get=>_active; set=>Set(ref _active,value); }
    public bool CanChangeCode { get=>_canCode; private set=>Set(ref _canCode,value); }
    public bool HasPart=>kind!=CatalogKind.Part;
    public bool IsWork=>kind==CatalogKind.Work;
    public bool HasOrder=>kind is CatalogKind.Part or CatalogKind.Work;
    public bool CanOpenWorks=>kind==CatalogKind.Part && id>0;
    public ObservableCollection<PickerOption> Parts { get; }
    PickerOption? _part;
    public PickerOption? SelectedPart { get=>_part; set{if(Set(ref _part,value))Changed(nameof(SelectedPartName));} }
    /// <summary>
    /// Opens the catalog page for products filtered by this part's id.
    /// </summary>
    public AsyncCommand WorksCommand=>Command(()=>Ui.Navigation.OpenAsync(
        new PageRequest(PageKind.Catalogs,0,MenuId.Parts,CatalogKind.Work,id)));
    public AsyncCommand SaveCommand=>Command(async()=>{
        if(IsArchived) throw new ValidationException("Sản phẩm đã được chuyển. Hãy tải lại danh mục.");
        // Order must parse as a non-negative int: "5" passes, while "-1" and "abc" are rejected
        // and reported against the Order field.
        if(!int.TryParse(Order,out var sort)||sort<0) throw new ValidationException("Thứ tự hiển thị phải là số nguyên không âm.",nameof(Order));
        // With no part selected, products fall back to 0 and other kinds fall back to the partId
        // given to the constructor.
        var part=SelectedPart?.Id??(IsWork?0L:partId);
        if(Ui.Session.Platform==AppPlatform.Wpf)
        {
            CatalogService.ValidateFields(Code,Name);
            if(HasPart&&kind!=CatalogKind.Serial&&part<=0) throw new ValidationException("Chọn bộ phận đang sử dụng.",nameof(SelectedPart));
        }
        decimal price;
        // Only products carry a price; a parse failure is rethrown tagged with the Price field.
        try{price=IsWork?UnitPrices.Parse(Price):0m;}catch(ValidationException ex){throw new ValidationException(ex.Message,nameof(Price));}
        var input=new CatalogInput(kind,id,part,Code,Name,price,sort,IsActive)
        {
            FactoryId=_targetFactory?.Id??FactoryId,Unit=IsWork?Unit:null,Locked=IsWork&&Locked!=_originalLocked?Locked:null
        };
        // The confirmation text changes when the save will move the product to another factory.
        if(!await ConfirmSaveAsync(_targetFactory is { } target?
            $"Đổi sản phẩm sang {target.Name}? Sản phẩm tại xưởng cũ sẽ ngừng sử dụng và giữ nguyên lịch sử. Xưởng đến sẽ có ID sản phẩm mới.":
            "Lưu thông tin danh mục và đơn giá đã chỉnh sửa?"))return;
        // The owner check runs before the service call so that a changed or blocked session cannot
        // save.
        if(_owner is not null && (!_owner.MatchesOwner(Ui.Session,Ui.Device) || Ui.Session.AccountBlocked))
            throw new PermissionException("Phiên làm việc đã thay đổi. Hãy mở lại sản phẩm.");
        CatalogSaveResult saved;
        if(_targetFactory is null) saved=await service.SaveWithResultAsync(input);
        else using(Ui.Session.UseFactory(FactoryId)) saved=await service.MoveWorkAsync(input); // the move's source: this page's factory
        // If the session changed while the save was running, the result is dropped without
        // completing the edit.
        if(_owner is not null && (!_owner.MatchesOwner(Ui.Session,Ui.Device) || Ui.Session.AccountBlocked)) return;
        SavedResult=saved;
        await CompleteEditAsync();
    });
}
