/*
 * Greets the signed-in user and offers two paths: go on to the main view, or log out and return to
 * login.
 */
using CymeLio.Application.Services;

namespace CymeLio.Presentation.Modules;

public sealed class WelcomeViewModel(AuthenticationService auth, PresentationContext ui) : ViewModelBase(ui)
{
    private AuthenticationService _auth = auth;
    public string FullName => Ui.Session.User?.FullName ?? "";
    public string Initials => Ui.Session.User?.Initials ?? "?";
    /// <summary>
    /// The greeting uses the last word of FullName, so "A B C" gives "Hi, C!"; an empty name gives
    /// "Hi, !".
    /// </summary>
    public string Hello => $"Hi, {FullName.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault()}!";
    public AsyncCommand EnterCommand => Command(() => Ui.Navigation.ShowMainAsync());
    public AsyncCommand ChangeAccountCommand => Command(async () =>
    {
        await _auth.LogoutAsync();
        await Ui.Navigation.ShowLoginAsync();
    });
}
