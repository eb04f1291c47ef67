/*
 * Dialog for worker attendance history. Find moves focus to the history search. After the first
 * render, the history is loaded and the window is resized and recentered to fit the row count.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using CymeLio.Presentation.Modules;
using CymeLio.Wpf.Controls;
using CymeLio.Wpf.Services;

namespace CymeLio.Wpf.Views;

public partial class WorkerAttendanceWindow : DialogWindow
{
    public WorkerAttendanceWindow()
    {
        InitializeComponent();
    }

    private void OnFind(object sender, ExecutedRoutedEventArgs e)
    {
        HistorySearch.FocusInput();
        e.Handled = true;
    }

    private async void OnContentRendered(object? sender, EventArgs e)
    {
        ContentRendered -= OnContentRendered;
        // Yielding at background priority lets the rendered window settle before loading starts.
        await Dispatcher.Yield(DispatcherPriority.Background);
        if (IsVisible && DataContext is WorkerAttendanceHistoryViewModel history)
        {
            await history.LoadAsync();
            if (!IsVisible)
            {
                return;
            }

            // Height adds 54 per row, clamped to 4–10 rows; 2 rows give 390 + 216 = 606, and 25
            // rows give 390 + 540 = 930.
            DesktopDialogLayout.Prepare(this, Width, 390 + Math.Clamp(history.Rows.Count, 4, 10) * 54);
            UpdateLayout();
            DesktopDialogLayout.Center(this);
        }
    }
}
