/*
 * Sizes and centres dialogs inside their owner's bounds. The screen work area is used instead when
 * the owner is missing, not loaded, or minimised or maximised.
 */
using System.Linq;
using System.Windows;

namespace CymeLio.Wpf.Services;

/// <summary>Kích thước và vị trí hộp thoại trong vùng của cửa sổ chủ.</summary>
public static class DesktopDialogLayout
{
    public static Window? ActiveWindow => System.Windows.Application.Current?.Windows.OfType<Window>()
        .FirstOrDefault(window => window.IsActive) ?? System.Windows.Application.Current?.MainWindow;

    public static Rect DialogArea(Window? owner) =>
        owner is { IsLoaded: true, WindowState: WindowState.Normal }
            ? new Rect(owner.Left, owner.Top, owner.ActualWidth, owner.ActualHeight)
            : SystemParameters.WorkArea;

    public static void Prepare(Window window, double width, double height)
    {
        var area = DialogArea(window.Owner);
        // The size keeps a 32-unit margin and never drops below 1. For example, an 800-high
        // request in a 600-high area gives 568.
        window.Width = Math.Max(1, Math.Min(width, area.Width - 32));
        window.Height = Math.Max(1, Math.Min(height, area.Height - 32));
        window.MaxHeight = Math.Max(1, area.Height - 32);
    }

    public static void Center(Window window)
    {
        var area = DialogArea(window.Owner);
        // Math.Max(0, …) pins a dialog that is larger than the area to the area's left or top edge
        // rather than placing it beyond that edge.
        window.Left = area.Left + Math.Max(0, (area.Width - window.ActualWidth) / 2);
        window.Top = area.Top + Math.Max(0, (area.Height - window.ActualHeight) / 2);
    }

    public static bool? ShowNativeDialog(Window owner, Func<bool?> show) => show();
}
