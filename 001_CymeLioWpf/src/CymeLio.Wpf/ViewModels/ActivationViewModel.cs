/*
 * Checks an activation code the user types and, when a server is configured, logs in with it and
 * opens the main screen; invalid input throws ValidationException.
 */
using CymeLio.Application.Services;
using CymeLio.Core.Rules;
using CymeLio.Presentation;

namespace CymeLio.Wpf.ViewModels;

public sealed class ActivationViewModel : ViewModelBase
{
    readonly AuthenticationService _auth;
    public const int CodeLength = 6;
    string _code;
    public ActivationViewModel(AuthenticationService auth, PresentationContext ui) : base(ui) { _auth = auth; _code = ""; }
    public bool HasServer => _auth.UsesServer;
    public bool RequiresServer => !HasServer;
    public string Code { get => _code; set => Set(ref _code, value); }
    public AsyncCommand ActivateCommand => Command(async () =>
    {
        if (!HasServer) throw new ValidationException("Cần cấu hình máy chủ CRM để kích hoạt ứng dụng.");
        var code = Code.Trim();
        // After trimming, the code must be exactly six ASCII letters or digits: " ab12cd " passes,
        // "ab-12c" fails.
        if (code.Length != CodeLength || !code.All(char.IsAsciiLetterOrDigit))
            throw new ValidationException($"Nhập đủ {CodeLength} ký tự chữ hoặc số của mã kích hoạt.");
        // Uppercased, so "ab12cd" is sent as "AB12CD"; a PermissionException sets Error and skips
        // navigation.
        try { await _auth.LoginAsync(code.ToUpperInvariant(), "", true); }
        catch (PermissionException ex) { Error = ex.Message; return; }
        await Ui.Navigation.ShowMainAsync();
    });
}
