/*
 * Code-behind that shows the close button only inside a DetailWindow. Whenever the bound import
 * model reports IsReady with an InvalidRow, it selects that row in the product list, scrolls to
 * it, then focuses the row's quantity box and selects its text.
 */
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using CymeLio.Wpf.ViewModels;

namespace CymeLio.Wpf.Views;

public partial class WorkImportCreateView : UserControl
{
    public WorkImportCreateView()
    {
        InitializeComponent();
        Loaded += delegate { CloseImport.Visibility = Window.GetWindow(this) is DetailWindow ? Visibility.Visible : Visibility.Collapsed; };
        DataContextChanged += delegate (object? _, DependencyPropertyChangedEventArgs args)
        {
            // Weak IsReady-only handlers move from the old model to the new one, so a replaced
            // model no longer drives focus.
            if (args.OldValue is WorkImportCreateViewModel previous) PropertyChangedEventManager.RemoveHandler(previous, FocusInvalidQuantity, nameof(WorkImportCreateViewModel.IsReady));
            if (args.NewValue is WorkImportCreateViewModel current) PropertyChangedEventManager.AddHandler(current, FocusInvalidQuantity, nameof(WorkImportCreateViewModel.IsReady));
        };
    }

    void FocusInvalidQuantity(object? sender, PropertyChangedEventArgs args)
    {
        if (sender is not WorkImportCreateViewModel model || !model.IsReady || model.InvalidRow is not { } row || !IsLoaded) return;
        Products.SelectedItem = row;
        Products.ScrollIntoView(row);
        // Deferred at Input priority so the row's container exists after ScrollIntoView. Every
        // condition is checked again because the state may change before this runs.
        Dispatcher.BeginInvoke(() =>
        {
            if (!IsLoaded || Window.GetWindow(this) is not { IsActive: true } || DataContext != model || model.InvalidRow != row || !model.IsReady) return;
            if (Products.ItemContainerGenerator.ContainerFromItem(row) is not ListViewItem item) return;
            var quantity = FindQuantity(item);
            if (quantity is { IsReadOnly: false } && quantity.Focus()) quantity.SelectAll();
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Depth-first search of the visual tree for the first TextBox named ImportQuantity, returning
    /// null if there is none.
    /// </summary>
    static TextBox? FindQuantity(DependencyObject element)
    {
        if (element is TextBox { Name: "ImportQuantity" } quantity) return quantity;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            if (FindQuantity(VisualTreeHelper.GetChild(element, i)) is { } found) return found;
        return null;
    }
}
