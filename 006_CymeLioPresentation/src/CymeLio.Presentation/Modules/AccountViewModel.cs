/*
 * Backs an account screen that shows the signed-in user and lets them change their password or
 * sign out. Both actions clear the entered passwords, mark the form unchanged, then log out and
 * open the login screen.
 */
using CymeLio.Application.Services;

namespace CymeLio.Presentation.Modules;

public sealed class AccountViewModel : ViewModelBase
{
    private readonly AuthenticationService _authentication;
    private readonly AccountService _accounts;
    private bool _hidePassword;
    private string _currentPassword="";
    private string _password="";
    public AccountViewModel(AuthenticationService authentication,AccountService accounts,PresentationContext ui):base(ui)
    {
        _authentication=authentication;
        _accounts=accounts;
        // Only Password is tracked as an edit, so typing a current password alone does not count
        // as unsaved changes.
        TrackEdits(()=>Password,value=>Password=value);
    }
    public string Name=>Ui.Session.User?.FullName??"";
    public string UserName=>"Tài khoản: "+Ui.Session.User?.UserName;
    public string CurrentPassword {get=>_currentPassword;set=>Set(ref _currentPassword,value);}
    public string Password {get=>_password;set{if(Set(ref _password,value)){Changed(nameof(CanSave));Changed(nameof(HasChanges));}}}
    public bool HidePassword {get=>_hidePassword;private set{Set(ref _hidePassword,value);Changed(nameof(VisibilityText));}}
    public string VisibilityText=>HidePassword ? "Hiện" : "Ẩn";
    /// <summary>
    /// For example, "abcd" fails on length, while "    a" passes because it is not all whitespace
    /// and has five characters.
    /// </summary>
    public bool CanSave=>!string.IsNullOrWhiteSpace(Password)&&Password.Length>=5;
    public bool Saved {get;private set;}
    public AsyncCommand TogglePasswordCommand=>ActionCommand(()=>HidePassword=!HidePassword);
    public AsyncCommand SaveCommand=>Command(async()=>
    {
        AccountService.ValidateNewPassword(Password);
        if(!await ConfirmSaveAsync("Đổi mật khẩu và đăng xuất? Bạn cần đăng nhập lại bằng mật khẩu mới."))return;
        // If this throws, the lines below are skipped, so the typed passwords stay and the session
        // remains.
        await _accounts.ChangePasswordAsync(CurrentPassword,Password);
        Saved=true;
        ClearSensitiveData();
        await SignOutAndShowLoginAsync();
    });
    public AsyncCommand LogoutCommand=>Command(async()=>
    {
        if(!await Ui.Dialogs.ConfirmAsync("Đăng xuất","Đăng xuất khỏi ứng dụng trên thiết bị này?","Đăng xuất"))return;
        ClearSensitiveData();
        await SignOutAndShowLoginAsync();
    });
    private async Task SignOutAndShowLoginAsync()
    {
        // The finally block shows the login screen even when logout fails.
        try{await _authentication.LogoutAsync();}
        finally{await Ui.Navigation.ShowLoginAsync();}
    }
    public void ClearSensitiveData()
    {
        CurrentPassword="";
        Password="";
        // Accepting after clearing stops the emptied fields from counting as pending edits.
        AcceptChanges();
    }
}
