/*
 * Scroll viewer that, while it holds focus itself, makes unmodified Home and End jump to the top
 * or bottom.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace CymeLio.Wpf.Controls;

public sealed class VerticalScrollViewer : ScrollViewer
{
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Focus inside a child leaves Home/End to that child.
        if (ReferenceEquals(e.OriginalSource, this) &&
            Keyboard.Modifiers == ModifierKeys.None && ScrollableHeight > 0 &&
            e.Key is Key.Home or Key.End)
        {
            if (e.Key == Key.Home) ScrollToTop();
            else ScrollToBottom();
            e.Handled = true;
        }
        base.OnPreviewKeyDown(e);
    }
}
