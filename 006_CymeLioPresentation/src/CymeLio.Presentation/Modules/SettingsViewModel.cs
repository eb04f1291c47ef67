/*
 * Backs the settings screen. It shows the session user's name, initials and admin flag, and the
 * device's app version. It offers commands to export the audit and issue logs through the share
 * service, to add demo data after a confirmation, and to log out and return to the login screen.
 */
using CymeLio.Application.Services;
using CymeLio.Application;

namespace CymeLio.Presentation.Modules;

public sealed class SettingsViewModel:ViewModelBase
{
    readonly AuthenticationService _auth;readonly MaintenanceService _maintenance;readonly AuditDispatcher _dispatcher;
    readonly IAuditWriter _audit;readonly IIssueWriter _issues;
    public SettingsViewModel(AuthenticationService auth,MaintenanceService maintenance,AuditDispatcher dispatcher,
        IAuditWriter audit,IIssueWriter issues,PresentationContext ui):base(ui)
    {_auth=auth;_maintenance=maintenance;_dispatcher=dispatcher;_audit=audit;_issues=issues;}
    /// <summary>
    /// With no signed-in user, these fall back to an empty name, "?" initials and non-admin.
    /// </summary>
    public string Name=>Ui.Session.User?.FullName??"";
    public string Initials=>Ui.Session.User?.Initials??"?";
    public string Version=>Ui.Device.Get().Version;
    public bool IsAdmin=>Ui.Session.User?.IsAdmin??false;
    public AsyncCommand ExportAuditCommand=>Command(async()=>
    {
        // The dispatcher is flushed before exporting so entries it still holds can reach the audit
        // writer first; the issue export below has no such step.
        await _dispatcher.FlushAsync();
        string file=await _audit.ExportAsync();
        await Ui.Share.ShareAsync(file,"Nhật ký thao tác");
    });
    public AsyncCommand ExportIssuesCommand=>Command(async()=>
    {
        string file=await _issues.ExportAsync();
        await Ui.Share.ShareAsync(file,"Báo cáo lỗi để phân tích");
    });
    public AsyncCommand DemoCommand=>Command(async()=>
    {
        if(!await Ui.Dialogs.ConfirmAsync(
            "Dữ liệu minh họa",
            "Thêm 9 công nhân, máy, Serial, nhóm và đơn giá mẫu trên thiết bị? Chỉ dùng khi thiết bị chưa có dữ liệu nghiệp vụ.",
            "Thêm minh họa"))return;
        // The success message is set only after AddDemoAsync returns without throwing.
        await _maintenance.AddDemoAsync();Success="Đã tạo dữ liệu minh họa trên thiết bị.";
    });
    public AsyncCommand LogoutCommand=>Command(async()=>
    {
        if(!await Ui.Dialogs.ConfirmAsync("Đổi tài khoản","Đăng xuất khỏi ứng dụng trên thiết bị này?","Đăng xuất"))return;
        // Logout finishes before the login screen is shown.
        await _auth.LogoutAsync();await Ui.Navigation.ShowLoginAsync();
    });
}
