/*
 * Shows modal MessageDialogs, either as alerts or as accept/cancel confirmations, owned by the
 * active window when that window is visible.
 */
using System.Windows;
using CymeLio.Wpf.Views;

namespace CymeLio.Wpf.Services;

/// <summary>Thông báo và hỏi xác nhận bằng MessageDialog trên cửa sổ đang dùng.</summary>
public static class DesktopMessages
{
    public static void Alert(string title, string message, DialogTone tone = DialogTone.Information) =>
        Show(new MessageDialog(title, message, tone: tone));

    public static bool Confirm(string title, string message, string accept, string cancel = "Hủy",
        DialogTone tone = DialogTone.Information)
    {
        var dialog = new MessageDialog(title, message, accept, cancel, tone);
        Show(dialog);
        // Read after ShowDialog returns, when the dialog has already closed.
        return dialog.Accepted;
    }

    private static void Show(Window dialog)
    {
        // The reference check stops the dialog becoming its own owner when it is already the
        // active window.
        if (DesktopDialogLayout.ActiveWindow is { IsVisible: true } owner && !ReferenceEquals(owner, dialog)) dialog.Owner = owner;
        dialog.ShowDialog();
    }
}
