/*
 * Lets a ListView run a row's open command on a left double-click or Enter, and selects the row
 * under a right-click. Setting the attached bool hooks three handlers on the ListView, and
 * clearing it unhooks them. Double-click and right-click find the row container from the element
 * that was clicked, while Enter uses the current selection. Input that starts inside a button,
 * text box or combo box is skipped so those controls keep their own behaviour. TryExecute picks
 * the open command by row type and runs it only if it can execute.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using CymeLio.Presentation;

namespace CymeLio.Wpf.Controls;

public static class RowActivation
{
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(RowActivation),
            new PropertyMetadata(false, OnChanged));

    public static bool GetEnabled(DependencyObject target) => (bool)target.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject target, bool value) => target.SetValue(EnabledProperty, value);

    static void OnChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
    {
        // Only ListView targets are wired; on any other element the property is stored but does
        // nothing.
        if (target is not ListView view) return;
        if ((bool)e.NewValue)
        {
            // WPF calls this callback only when the value actually changes, so setting true twice
            // does not attach the handlers twice.
            view.MouseDoubleClick += OnDoubleClick;
            view.PreviewKeyDown += OnKeyDown;
            view.PreviewMouseDown += OnRightClick;
        }
        else
        {
            view.MouseDoubleClick -= OnDoubleClick;
            view.PreviewKeyDown -= OnKeyDown;
            view.PreviewMouseDown -= OnRightClick;
        }
    }

    static void OnDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left || e.OriginalSource is not DependencyObject source)
            return;
        // ContainerFromElement walks up to the row container and gives null for clicks on headers
        // or empty space.
        var item = ItemsControl.ContainerFromElement((ListView)sender, source) as ListViewItem;
        if (item is null || IsInteractive(source, item)) return;
        // Handled is true only when a command ran; otherwise the double-click keeps routing.
        e.Handled = TryExecute(item.DataContext);
    }

    static void OnKeyDown(object sender, KeyEventArgs e)
    {
        // If nothing is selected, SelectedItem is null, TryExecute returns false and the key stays
        // unhandled.
        if (e.Key is not Key.Enter ||
            (e.OriginalSource is DependencyObject source && IsInteractive(source, (ListView)sender)))
            return;
        e.Handled = TryExecute(((ListView)sender).SelectedItem);
    }

    static void OnRightClick(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Right || e.OriginalSource is not DependencyObject source)
            return;
        if (ItemsControl.ContainerFromElement((ListView)sender, source) is ListViewItem item)
        {
            var view = (ListView)sender;
            // The event is left unhandled, so the right press still reaches later handlers after
            // the row is selected and focused.
            view.SelectedItem = item.DataContext;
            item.Focus();
        }
    }

    internal static bool IsInteractive(DependencyObject source, DependencyObject boundary)
    {
        // Visual ancestors are followed for Visuals and logical ones otherwise, stopping at the
        // boundary; reaching the root with no match gives false.
        for (DependencyObject? current = source; current is not null && current != boundary;
             current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
            if (current is ButtonBase or TextBoxBase or ComboBox)
                return true;
        return false;
    }

    static bool TryExecute(object? row)
    {
        AsyncCommand? command = row switch
        {
            ListRow list => list.OpenCommand,
            Presentation.Modules.AttendanceHistoryRow history => history.OpenCommand,
            Presentation.Modules.WorkerAttendanceRow attendance => attendance.OpenCommand,
            ViewModels.PayrollWorkerRow payroll => payroll.OpenCommand,
            ViewModels.StockReportRow stock => stock.OpenCommand,
            _ => null
        };
        // An unknown row type gives a null command, which returns false just like CanExecute being
        // false.
        if (command?.CanExecute(null) != true) return false;
        command.Execute(null);
        return true;
    }
}
