/*
 * Drives the home screen. LoadAsync reads the store and resolves the current user from the state
 * and the session, then signs that user in again. It sets an error when no menu is allowed on the
 * session platform and rebuilds the attendance tiles. The user-derived properties read the session
 * on each access, so change notifications are raised after the sign-in.
 */
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;
namespace CymeLio.Presentation.Modules;
/// <summary>
/// One attendance menu entry on the home screen and the command that opens its attendance page.
/// </summary>
public sealed record MenuTile(MenuId Id, string Title, AsyncCommand OpenCommand);
public sealed class HomeViewModel : ViewModelBase
{
    private IAppStore store; public HomeViewModel(IAppStore store,PresentationContext ui):base(ui){this.store=store;Tiles=new();}
    /// <summary>
    /// CanWorkers and CanReports check the mobile platform specifically, while CanOpen checks the
    /// session's platform.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<MenuTile> Tiles{get;}public string Name=>Ui.Session.User?.FullName??"";public string Initials=>Ui.Session.User?.Initials??"?";public string Greeting=>"Chào "+Name;public string Today=>Ui.Clock.Now.ToString("dddd, dd/MM/yyyy",Display.Vietnam);public bool CanWorkers=>Access.Can(Ui.Session.User,MenuId.Workers,AppPlatform.Mobile);
    public bool CanReports=>Access.Can(Ui.Session.User,MenuId.Reports,AppPlatform.Mobile);public AsyncCommand WorkersCommand=>Command(()=>Ui.Navigation.OpenAsync(new PageRequest(PageKind.Workers)));public AsyncCommand ReportsCommand=>Command(()=>Ui.Navigation.OpenAsync(new PageRequest(PageKind.Reports)));public AsyncCommand SettingsCommand=>Command(()=>Ui.Navigation.OpenAsync(new PageRequest(PageKind.Settings)));
    public bool CanOpen(MenuId menu)=>Access.Can(Ui.Session.User,menu,Ui.Session.Platform);
    /// <summary>
    /// When the menu is not allowed, the command does nothing and shows no message.
    /// </summary>
    public AsyncCommand OpenMenuCommand(MenuId menu,PageRequest request)=>Command(async()=>{if(CanOpen(menu))await Ui.Navigation.OpenAsync(request);});
    public override Task LoadAsync()=>RunAsync(async()=>{
        var state=await store.ReadAsync();
        var current=Access.Require(state,Ui.Session);
        Ui.Session.SignIn(current);
        if(!MenuCatalog.All.Any(menu=>Access.Can(current,menu.Id,Ui.Session.Platform)))Error=Access.PlatformDeniedMessage(Ui.Session.Platform);
        Tiles.Clear();
        // A tile appears only for an attendance menu that is allowed on the session platform and
        // on mobile and that has a menu permission defined for the session platform.
        foreach(var menu in MenuCatalog.All.Where(menu=>Access.Can(current,menu.Id,Ui.Session.Platform)&&MenuCatalog.IsAttendance(menu.Id)&&PermissionCatalog.MenuPermission(Ui.Session.Platform,menu.Id).HasValue&&Access.Can(current,menu.Id,AppPlatform.Mobile)))Tiles.Add(new(menu.Id,menu.Title,Command(()=>Ui.Navigation.OpenAsync(new PageRequest(PageKind.Attendance,Menu:menu.Id)))));
        // These getters compute from the session, which SignIn has just updated, so bindings must
        // be told to re-read them.
        Changed(nameof(Name));Changed(nameof(Initials));Changed(nameof(Greeting));Changed(nameof(CanWorkers));Changed(nameof(CanReports));Changed(nameof(Today));
    });
}
