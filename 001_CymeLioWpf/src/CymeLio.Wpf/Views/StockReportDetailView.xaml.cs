/*
 * Reshapes the detail grid whenever the DataContext becomes a StockReportDetailViewModel.
 * Reconciliation reports get a narrow code column, a wider name minimum, visible imported and
 * difference columns, and rows grouped by Group. Other reports hide those two columns and stay
 * ungrouped.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using CymeLio.Wpf.Controls;
using CymeLio.Wpf.ViewModels;

namespace CymeLio.Wpf.Views;

public partial class StockReportDetailView
{
    public StockReportDetailView()
    {
        InitializeComponent();
        DataContextChanged += UpdateColumns;
    }

    private void UpdateColumns(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is not StockReportDetailViewModel model)
        {
            return;
        }

        ProductCodeColumn.Width = model.IsReconciliation ? 84 : 264;
        FluidColumns.SetMinimum(ProductNameColumn, model.IsReconciliation ? 220 : 156);
        ImportedColumn.Width = model.IsReconciliation ? 100 : 0;
        DifferenceColumn.Width = model.IsReconciliation ? 100 : 0;
        FluidColumns.Resize(DetailRows);

        var view = CollectionViewSource.GetDefaultView(model.Rows);
        // Grouping is cleared first, so moving from a reconciliation model to a plain one leaves
        // no stale Group grouping on the shared default view.
        view.GroupDescriptions.Clear();
        if (model.IsReconciliation)
        {
            view.GroupDescriptions.Add(new PropertyGroupDescription("Group"));
        }
    }
}
