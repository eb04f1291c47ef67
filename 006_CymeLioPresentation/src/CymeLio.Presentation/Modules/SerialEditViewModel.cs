/*
 * Edits one Serial record of the catalog, either a new one (id zero or less) or an existing one.
 * LoadAsync reads the catalog state once, finds the serial or picks a part for a new record,
 * checks that the part is active, then enables saving and starts edit tracking. The Code and Name
 * setters re-raise the error, count and HasChanges properties that depend on them. Error texts
 * stay empty until ValidateCode or ValidateName arms them. SaveCommand needs a finished load,
 * validates, asks for confirmation, saves through CatalogService and copies the stored values back
 * before completing the edit.
 */
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Rules;
using CymeLio.Core.Navigation;
using CymeLio.Core.Models;

namespace CymeLio.Presentation.Modules;

public sealed class SerialEditViewModel:ViewModelBase
{
    long _id, _requestedPartId;
    readonly CatalogService _service;
    /// <summary>
    /// The two validate flags start false, so CodeError and NameError stay empty until
    /// ValidateCode, ValidateName or a save sets them; once set, they are never cleared.
    /// </summary>
    bool _loaded,_isActive,_validateCode,_validateName;
    long _partId;
    string _code,_name;
    string? _originalCode;
    public SerialEditViewModel(long id,long partId,CatalogService service,PresentationContext ui):base(ui)
    {
        _id=id;_requestedPartId=partId;_service=service;_isActive=true;_code="";_name="";
        // The default limit is 11 characters; LoadAsync raises it to an existing code's length
        // when that is longer, so a 13-character code shows "13/13".
        MaximumCodeLength=11;
    }
    public string Title=>_id<=0?"Thêm Serial":"Sửa Serial";
    public string RecordId=>_id<=0?"Tự động":Display.Identifier(_id);
    public int MaximumCodeLength{get;private set;}
    public bool CanSave=>_loaded;
    public CatalogSaveResult? SavedResult{get;private set;}
    public string Code{get=>_code;set{if(!Set(ref _code,value??"",nameof(Code)))return;Changed(nameof(CodeCount));Changed(nameof(CodeError));Changed(nameof(HasCodeError));Changed(nameof(HasChanges));}}
    public string Name{get=>_name;set{if(!Set(ref _name,value??"",nameof(Name)))return;Changed(nameof(NameError));Changed(nameof(HasNameError));Changed(nameof(HasChanges));}}
    public bool IsActive{get=>_isActive;set{if(Set(ref _isActive,value)){Changed(nameof(StatusText));Changed(nameof(StatusHint));Changed(nameof(HasChanges));}}}
    public string StatusText=>IsActive?"Đang sử dụng":"Ngừng sử dụng";
    public string StatusHint=>IsActive?"Hiển thị trong danh sách Serial":"Ẩn khỏi danh sách Serial";
    public string CodeCount=>$"{Code.Length}/{MaximumCodeLength}";
    /// <summary>
    /// An original code that SerialCodes.IsDaily accepts may not change: the trimmed Code must
    /// equal it exactly. Any other code is checked by SerialCodes.Valid, which also receives the
    /// original code.
    /// </summary>
    public string CodeError=>_validateCode?
        (_originalCode is not null&&SerialCodes.IsDaily(_originalCode)&&Code.Trim()!=_originalCode?
            "Không đổi mã Serial theo ngày. Có thể sửa tên hoặc trạng thái sử dụng.":
            (SerialCodes.Valid(Code.Trim(),_originalCode)?
                "":"Mã Serial gồm 6 ký tự hoặc yyyyMMdd-01 đến yyyyMMdd-08 với ngày hợp lệ.")):
        "";
    public string NameError=>!_validateName||!string.IsNullOrWhiteSpace(Name)?
        "":"Vui lòng nhập tên Serial.";
    public bool HasCodeError=>CodeError.Length>0;
    public bool HasNameError=>NameError.Length>0;
    public void ValidateCode(){_validateCode=true;Changed(nameof(CodeError));Changed(nameof(HasCodeError));}
    public void ValidateName(){_validateName=true;Changed(nameof(NameError));Changed(nameof(HasNameError));}
    public AsyncCommand SaveCommand=>Command(async()=>
    {
        // Saving before LoadAsync has succeeded throws instead of writing a record with no part.
        if(!CanSave)throw new ValidationException("Chưa tải được thông tin Serial. Vui lòng mở lại màn hình.");
        ValidateCode();ValidateName();
        if(HasCodeError||HasNameError)return;
        if(Name.Trim().Length>200)throw new ValidationException("Tên Serial không được vượt quá 200 ký tự.");
        if(!await Ui.Dialogs.ConfirmSerialSaveAsync(Code.Trim()))return;
        // Code and Name are passed untrimmed. The values the service returns are then assigned
        // through the setters, so the screen and HasChanges reflect what was actually stored.
        SavedResult=await _service.SaveWithResultAsync(new(CatalogKind.Serial,_id,_partId,Code,Name,0,0,IsActive));
        Code=SavedResult.Item.Code;Name=SavedResult.Item.Name;await CompleteEditAsync();
    });
    public override Task LoadAsync()=>RunAsync(async()=>
    {
        // The _loaded guard turns later calls into no-ops once a load has succeeded.
        if(_loaded)return;var state=await _service.LoadAsync(CatalogKind.Serial);
        if(_id>0)
        {
            // A requested part of 0, or a serial with no part, matches any serial with this id.
            var serial=state.Serials.FirstOrDefault(item=>item.Id==_id&&(_requestedPartId==0||item.PartId is null||item.PartId==_requestedPartId))??
                throw new ValidationException("Không tìm thấy Serial.");
            // A serial without a part gets _partId 0, which skips the active-part check below for
            // existing records.
            _partId=serial.PartId??0;
            MaximumCodeLength=Math.Max(11,serial.Code.Length);
            _originalCode=serial.Code;
            // Raised before Code is set, so the CodeCount notification from the Code setter
            // already uses the new limit.
            Changed(nameof(MaximumCodeLength));
            Code=serial.Code;
            Name=serial.Name;
            IsActive=serial.IsActive;
            await _service.RecordViewAsync(MenuId.Serials,"Serials",_id,$"Xem {Title} · {Name}");
        }
        else _partId=state.Parts.FirstOrDefault(part=>part.IsActive&&(_requestedPartId>0?part.Id==_requestedPartId:
            part.DepartmentCode==MenuCatalog.Get(MenuId.Parts).PartCode))?.Id??0;
        // New records always need an active part, and a _partId of 0 fails this check. Existing
        // records are checked only when they have a part.
        if(_id==0||_partId!=0)
        {
            if(!state.Parts.Any(part=>part.Id==_partId&&part.IsActive))
                throw new ValidationException("Thiết lập của Serial không còn sử dụng. Vui lòng kiểm tra lại danh mục.");
        }
        _loaded=true;Changed(nameof(CanSave));
        // Tracking starts after the loaded values are assigned, so they become the baseline; the
        // lambda writes them back through the setters.
        TrackEdits(()=>(Code,Name,IsActive),original=>{Code=original.Code;Name=original.Name;IsActive=original.IsActive;});
    });
}
