/*
 * Shows attendance history; the production button opens a modal daily production window for the
 * current view model, owned by the containing window.
 */
using System.Windows;
using System.Windows.Controls;
using CymeLio.Presentation.Modules;

namespace CymeLio.Wpf.Views;

public partial class AttendanceHistoryView : UserControl
{
    public AttendanceHistoryView()
    {
        InitializeComponent();
        HistoryList.Tag = WorkerColumn;
    }

    private void OnProduction(object sender, RoutedEventArgs e)
    {
        if (DataContext is AttendanceHistoryViewModel model)
            new DailyProductionWindow(model, Window.GetWindow(this)).ShowDialog();
    }
}
