/*
 * Opens a view model in a modal DetailWindow owned by the active window, and on request completes
 * the last DetailWindow in the application's window list.
 */
using System.Linq;
using System.Windows;
using CymeLio.Presentation;
using CymeLio.Wpf.Views;

namespace CymeLio.Wpf.Services;

/// <summary>Mở màn hình chi tiết trong DetailWindow trên cửa sổ đang dùng.</summary>
public sealed class DesktopDetailDialogs(IUserDialogs dialogs) : IDesktopDetailDialogs
{
    public Task ShowAsync(ViewModelBase content, string title)
    {
        // ShowDialog blocks until the window closes, so the task is already finished when it is
        // returned.
        new DetailWindow(content, title, dialogs) { Owner = DesktopDialogLayout.ActiveWindow }.ShowDialog();
        return Task.CompletedTask;
    }

    public bool Close()
    {
        if (System.Windows.Application.Current?.Windows.OfType<DetailWindow>().LastOrDefault() is not { } window) return false;
        window.Complete();
        return true;
    }
}
