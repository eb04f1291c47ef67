namespace CymeLio.Core.Navigation;

public enum AppPlatform
{
    Mobile = 1,
    Wpf = 2,
    AccessaX1 = Mobile, Web = Mobile,
    Android = Mobile, ManagementApp = Wpf,
    Phone = Mobile, Portable = Mobile, WebAdmin = Wpf,
    Windows = Wpf, Desktop = Wpf, WinApp = Wpf, WpfX2 = Wpf, Avalonia = Wpf, Worker = Wpf, WebBrowserV2 = Wpf, Crm = Wpf,
    WpfDesktop = Wpf
}
