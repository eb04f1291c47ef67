using CymeLio.Presentation;
using CymeLio.Wpf.ViewModels;

namespace CymeLio.Wpf.Services;

/// <summary>Chuyển yêu cầu mở trang của các màn hình sang khung chính.</summary>
public sealed class DesktopNavigator : IAppNavigator
{
    public ShellViewModel? Shell { get; set; }
    private ShellViewModel Current => Shell ?? throw new InvalidOperationException("Khung ứng dụng chưa sẵn sàng.");

    public Task OpenAsync(PageRequest request) => Current.OpenAsync(request);
    public Task BackAsync() => Current.BackAsync();
    public Task ShowMainAsync() => Current.ShowMainAsync();
    public Task ShowLoginAsync() => Current.ShowLoginAsync();
}
