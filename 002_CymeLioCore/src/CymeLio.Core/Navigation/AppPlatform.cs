namespace CymeLio.Core.Navigation;

public enum AppPlatform
{
    Mobile = 1,
    Wpf = 2,
    AccessaX1 = Mobile, Web = Mobile,
    Android = Mobile, ManagementApp = Wpf,
    Portable = Mobile, WebAdmin = Wpf,
    // AttendanceHistoryViewModel, the WPF list of a department's receipts, checks its WPF rights as "Phone".
    Phone = Wpf,
    Windows = Wpf, Desktop = Wpf, WinApp = Wpf, WpfX2 = Wpf, Avalonia = Wpf, Worker = Wpf, WebBrowserV2 = Wpf, Crm = Wpf,
    WpfDesktop = Wpf
}
