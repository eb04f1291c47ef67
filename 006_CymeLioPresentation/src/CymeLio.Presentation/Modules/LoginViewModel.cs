/*
 * Drives the sign-in screen. LoadAsync asks the authentication service whether first-run setup is
 * needed, and that answer switches the title and button text. LoginCommand creates the first admin
 * when setup is needed, then logs in and navigates to the main view. When the service uses a
 * server on WPF, the user-name field takes a six-character activation code, an empty password is
 * sent and the session is always remembered. A PermissionException from login shows its message
 * instead of navigating.
 */
using CymeLio.Application.Services;
using CymeLio.Core.Navigation;

namespace CymeLio.Presentation.Modules;

public sealed class LoginViewModel(AuthenticationService auth, PresentationContext ui) : ViewModelBase(ui)
{
    private AuthenticationService _auth = auth;
    private string _userName = "", _password = "", _fullName = "";
    private bool _remember = true, _setup;
    private bool _hidePassword = true;
    public string UserName { get => _userName; set => Set(ref _userName, value); }
    public string Password { get => _password; set => Set(ref _password, value); }
    public string FullName { get => _fullName; set => Set(ref _fullName, value); }
    public bool Remember { get => _remember; set => Set(ref _remember, value); }
    public bool UsesActivation => _auth.UsesServer && Ui.Session.Platform == AppPlatform.Wpf; // device codes activate WinApp sessions only
    public string UserNameLabel => UsesActivation ? "Mã kích hoạt (6 ký tự)" : "Tên đăng nhập";
    public int UserNameLimit => UsesActivation ? 6 : 64;
    public bool IsSetup
    {
        get => _setup;
        // Title and ButtonText are computed from IsSetup, so change notifications are raised for
        // them by hand or bound views keep stale text.
        private set { Set(ref _setup, value); Changed(nameof(Title)); Changed(nameof(ButtonText)); }
    }
    public bool HidePassword { get => _hidePassword; private set => Set(ref _hidePassword, value); }
    public string Title => UsesActivation ? "Kích hoạt ứng dụng" : IsSetup ? "Thiết lập Admin" : "Đăng nhập";
    public string ButtonText => UsesActivation ? "Kích hoạt sử dụng" : IsSetup ? "Tạo Admin & vào ứng dụng" : "Đăng nhập";
    public AsyncCommand LoginCommand => Command(async () =>
    {
        if (IsSetup) await _auth.CreateFirstAdminAsync(UserName, Password, FullName);
        try
        {
            // In activation mode the password is replaced by an empty string, and remember is
            // forced to true whatever the Remember checkbox says.
            await _auth.LoginAsync(UserName, UsesActivation ? "" : Password, remember: UsesActivation || Remember);
        }
        catch (Core.Rules.PermissionException ex)
        {
            // The password is cleared on both the failure and success paths, so the typed value
            // does not stay in the bound property.
            Password = "";
            Error = ex.Message;
            return;
        }
        Password = "";
        await Ui.Navigation.ShowMainAsync();
    });
    public AsyncCommand TogglePasswordCommand => ActionCommand(() => HidePassword = !HidePassword);
    public override Task LoadAsync() => RunAsync(async () =>
    {
        // The IsSetup setter also refreshes Title and ButtonText.
        IsSetup = await _auth.NeedsSetupAsync();
    });
}
