/*
 * Two view models edit a staff account and its permission grants. UserEditViewModel takes either
 * the supplied initial state or a fresh service load, copies the chosen user into a draft, fills
 * the role picker and then registers edit tracking. Saving validates, confirms, writes role and
 * status into the draft and may open the permissions page for a newly created account.
 * PermissionsViewModel loads one user from the permission state, builds one selectable row per
 * catalog entry of its area, and saves the selected ids for that area only.
 */
using System.Collections.ObjectModel;
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;
using UserService=CymeLio.Application.Services.UserService;
namespace CymeLio.Presentation.Modules;
public sealed class UserEditViewModel:ViewModelBase{
long
_id;
UserService
_service;
bool
_openPermissionsAfterCreate;
AppState?
_initialState;
bool
_loaded;
AppUser
_draft;
public AppUser?SavedUser{get;private set;}
public string IdText=>Display.RecordId(_id);
/// <summary>
/// An id of 0 means a new account, and Title, Subtitle, role and permission rules all branch on it.
/// When initialState is given, no service load happens and the principal is taken straight from the
/// session.
/// </summary>
public UserEditViewModel(long id,UserService service,PresentationContext ui,bool openPermissionsAfterCreate=true,AppState? initialState=null):base(ui){
_id=id;
_service=service;
_openPermissionsAfterCreate=openPermissionsAfterCreate;
_initialState=initialState;
_roleName="";
_draft=new();
_password="";
_active=true;
Roles=new();
}
public string Title=>_id==0?"Thêm tài khoản":"Sửa tài khoản";
public string Subtitle=>_id==0?"Tạo tài khoản nhân viên":Draft.FullName;
public bool UsesDeviceActivation=>_service.UsesDeviceActivation;
bool
_active;
string
_password;
public AppUser Draft{get=>_draft;private set=>Set(ref _draft,value);}
public string Password{get=>_password;set=>Set(ref _password,value);}
public bool IsActive{get=>_active;set=>Set(ref _active,value);}
private bool
_more,
_isAdminDraft;
public ObservableCollection<PickerOption>Roles{get;}
PickerOption?
_role;
public PickerOption?SelectedRole{get=>_role;set{if(Set(ref _role,value))Changed(nameof(RoleName));}}
public bool More{get=>_more;private set=>Set(ref _more,value);}
public bool IsAdminDraft=>_isAdminDraft;
public bool CanChangeStatus=>!IsAdminDraft;
/// <summary>
/// For example, a non-admin principal may pick a role only while creating (id 0); an admin draft
/// can never change role.
/// </summary>
public bool CanChangeRole=>!IsAdminDraft&&(_principal?.IsAdmin==true||_id==0);
public bool CanEditRole=>CanChangeRole;
public bool CanOpenPermissions=>_id>0&&_principal?.IsAdmin==true;
public AsyncCommand MoreCommand=>ActionCommand(()=>More=!More);
public AsyncCommand PermissionsCommand=>Command(()=>OpenPermissionsAsync(PermissionArea.MobileMenus));
public AsyncCommand PlatformPermissionsCommand=>Command(()=>OpenPermissionsAsync(PermissionArea.Platforms));
public AsyncCommand WpfPermissionsCommand=>Command(()=>OpenPermissionsAsync(PermissionArea.WpfMenus));
public AsyncCommand ActionPermissionsCommand=>Command(()=>OpenPermissionsAsync(PermissionArea.Actions));
private async Task OpenPermissionsAsync(PermissionArea area){
var accessState=await _service.LoadPermissionsAsync();
// The user must already exist in freshly loaded permission state, so an unsaved account fails here
// with a ValidationException.
if(_id==0||!accessState.Users.Any(user=>user.Id==_id))throw new ValidationException("Hãy lưu tài khoản trước khi phân quyền.");
await Ui.Navigation.OpenAsync(new PageRequest(PageKind.Permissions,_id,MenuId.Users,default,0,default,default,0,area));
}
public string RoleName=>IsAdminDraft?"Admin":SelectedRole?.Name??_roleName;
public string PermissionCaption=>"Phân quyền";
AppUser?
_principal;
string
_roleName;
public override async Task LoadAsync(){
await RunAsync(async()=>{
// A repeated LoadAsync returns early, so the draft, selection and edit tracking are not reset.
if(_loaded)return;
var state=_initialState??await _service.LoadAsync();
_principal=_initialState==null?state.Users.FirstOrDefault(user=>user.Id==Ui.Session.User?.Id):Ui.Session.User;
if(_id>0){
// First throws if the id is absent. The stored password is blanked; new input lives in the
// separate Password property and is passed to the save call.
Draft=state.Users.First(item=>item.Id==_id) with{Password=""};
IsActive=Draft.IsActive;
}
_isAdminDraft=Draft.IsAdmin;
_roleName=state.UserTypes.FirstOrDefault(role=>role.Id==Draft.UserTypeId)?.Name??"";
Roles.Clear();
// Inactive types and type 1 are left out of the picker; admin drafts receive type 1 directly at
// save.
foreach(var r in state.UserTypes.Where(item=>item.IsActive&&item.Id!=1))Roles.Add(new(r.Id,r.Name));
// A new draft (UserTypeId 0) defaults to type 3; if that type is not in the picker, SelectedRole
// stays null and RoleName falls back to _roleName.
SelectedRole=Roles.FirstOrDefault(item=>item.Id==(Draft.UserTypeId==0?3:Draft.UserTypeId));
// _isAdminDraft is a plain field, so every flag derived from it is raised by hand.
foreach(var n in new[]{nameof(IsAdminDraft),nameof(CanChangeStatus),nameof(CanChangeRole),nameof(CanEditRole),nameof(CanOpenPermissions),nameof(RoleName)})Changed(n);
_loaded=true;Changed(nameof(Subtitle));
// The snapshot strips DelegateIds from the user copy and captures them separately, and records
// only whether a password was typed; restoring rebuilds the array, reselects the role by id and
// clears the password.
TrackEdits(()=>new{User=Draft with{DelegateIds=[]},Grants=EditValues.Capture(Draft.DelegateIds),IsActive,RoleId=SelectedRole?.Id,HasPassword=Password.Length>0},original=>{Draft=original.User with{DelegateIds=original.Grants.ToArray()};IsActive=original.IsActive;SelectedRole=Roles.FirstOrDefault(role=>role.Id==original.RoleId);Password="";});
});
}
public AsyncCommand SaveCommand=>Command(async()=>{
if(!IsAdminDraft&&SelectedRole?.Id==1)throw new ValidationException("Admin duy nhất được tạo khi khởi tạo ứng dụng. Hãy chọn loại tài khoản khác.");
// Field checks run only on the Mobile platform.
if(Ui.Session.Platform==AppPlatform.Mobile){
if(string.IsNullOrWhiteSpace(Draft.FullName))throw new ValidationException("Nhập họ và tên tài khoản.","FullName");
AuthenticationService.ValidateUserName(Draft.UserName);
// With device activation no password is checked; otherwise creating always checks it, while
// editing checks it only when something was typed.
if(!UsesDeviceActivation&&(_id==0||Password.Length>0))AuthenticationService.ValidatePassword(Password);
}
if(!await ConfirmSaveAsync(UsesDeviceActivation?"Lưu thông tin tài khoản?":"Lưu thông tin tài khoản và mật khẩu mới nếu đã nhập?"))return;
// An admin draft gets 1, no selection gets 3; IsDeleted is the inverse of IsActive, so active
// gives 0.
Draft.UserTypeId=IsAdminDraft?1:SelectedRole?.Id??3;
Draft.IsDeleted=IsActive?0:1;
SavedUser=await _service.SaveWithResultAsync(Draft,Password);
var savedId=SavedUser.Id;
Password="";
// Permissions open automatically only for a newly created account, with the flag set and an admin
// session; the edit completes first, then navigation uses the saved id.
if(_openPermissionsAfterCreate&&_id==0&&Ui.Session.User?.IsAdmin==true){
await CompleteEditAsync();
await Ui.Navigation.OpenAsync(new PageRequest(PageKind.Permissions,savedId,MenuId.Users,default,0,default,default,0));
}else await CompleteEditAsync();
});
}
public sealed class PermissionsViewModel:ViewModelBase{
long
_userId;
bool _canEdit;
UserService
_service;
PermissionArea
_area;
string _name;
public bool CanEdit=>_canEdit;
public PermissionsViewModel(long userId,UserService service,PresentationContext ui,PermissionArea area=PermissionArea.MobileMenus):base(ui){
_userId=userId;
_service=service;
_area=area;
_name="";
Rows=new();
}
public string Name{get=>_name;private set=>Set(ref _name,value);}
public ObservableCollection<ListRow>Rows{get;}
public string Title=>_area switch{
PermissionArea.Platforms=>"Quyền sử dụng ứng dụng",
PermissionArea.WpfMenus=>"Phân quyền menu WPF",
PermissionArea.Actions=>"Phân quyền sửa / xóa",
_=>"Phân quyền menu Mobile"
};
public string Description=>_area switch{
PermissionArea.Actions=>"Cấp riêng quyền sửa công nhân, xóa công nhân, xóa chấm công, sửa sản phẩm và xóa sản phẩm. Tài khoản vẫn cần quyền ứng dụng và menu tương ứng.",
PermissionArea.Platforms=>"Chọn ứng dụng tài khoản được sử dụng. Quyền này áp dụng cho cả Admin và được kiểm tra khi đăng nhập.",
_=>"Quyền menu Mobile và WPF độc lập. Tài khoản cần được cấp quyền sử dụng ứng dụng tương ứng. Admin có toàn quyền menu."
};
/// <summary>
/// With 3 of 7 rows selected in a menu area this reads "Đã cấp 3/7 chức năng".
/// </summary>
public string CountText=>"Đã cấp "+Rows.Count(item=>item.IsSelected)+"/"+Rows.Count+(_area==PermissionArea.Platforms?" ứng dụng":" chức năng");
public AsyncCommand SaveCommand=>Command(async()=>{
if(!await ConfirmSaveAsync("Lưu phân quyền của tài khoản này?"))return;
// Only selected row ids are sent, cast to int, and they replace the grants of this area.
await _service.SavePermissionsAsync(_userId,Rows.Where(item=>item.IsSelected).Select(item=>(int)item.Id).ToArray(),_area);
if(Ui.Session.User==null)await Ui.Navigation.ShowLoginAsync();
else await CompleteEditAsync();
});
public override async Task LoadAsync(){
await RunAsync(async()=>{
// State is cleared before loading so rows and CanEdit never show a previous user while the load
// runs.
_canEdit=false;Rows.Clear();Name="";Changed(nameof(CanEdit));
var user=(await _service.LoadPermissionsAsync()).Users.First(item=>item.Id==_userId);
// Rows for an admin user are created disabled.
_canEdit=!user.IsAdmin;
Changed(nameof(CanEdit));
Name=user.FullName+" · "+user.UserName;
foreach(var permission in CymeLio.Core.Navigation.PermissionCatalog.For(_area))
{
var row=new ListRow{Id=permission.Id,Name=permission.Title,Metadata="Mã quyền: "+permission.Id,IsSelected=user.DelegateIds.Contains(permission.Id),IsEnabled=CanEdit};
// Each row pushes its own selection changes into CountText.
row.PropertyChanged+=(_,args)=>{if(args.PropertyName==nameof(ListRow.IsSelected))Changed(nameof(CountText));};
Rows.Add(row);
}
Changed(nameof(CountText));
// The snapshot is the ordered list of selected ids, so toggling a row off and on again compares
// equal; restore reselects rows by id.
TrackEdits(()=>EditValues.Capture(Rows.Where(row=>row.IsSelected).Select(row=>row.Id).Order()),original=>{var selected=original.ToHashSet();foreach(var row in Rows)row.IsSelected=selected.Contains(row.Id);});
});
}
}
