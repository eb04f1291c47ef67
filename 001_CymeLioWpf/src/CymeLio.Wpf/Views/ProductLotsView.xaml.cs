/*
 * Runs the view model's edit command when a row that is already selected gets a left-button press.
 */
using System.Windows.Controls;
using System.Windows.Input;
using CymeLio.Wpf.ViewModels;

namespace CymeLio.Wpf.Views;

public partial class ProductLotsView
{
    public ProductLotsView()
    {
        InitializeComponent();
    }

    private async void EditRow(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left || sender is not ListViewItem { IsSelected: true }
            || DataContext is not ProductLotsViewModel viewModel || !viewModel.CanEdit)
        {
            return;
        }

        // Marked handled before awaiting so the event does not go on bubbling.
        e.Handled = true;
        await viewModel.EditCommand.ExecuteAsync();
    }
}
