/*
 * Lays out the stock reports list and its toolbar based on whether the view model is a receipt
 * list. A DataContext change sets the report code column's bounds and refits the list. A change in
 * toolbar width then re-places the date and status filters, either beside the other toolbar items
 * on row 0 or on a full-width second row.
 */
using System.Windows;
using System.Windows.Controls;
using CymeLio.Wpf.Controls;
using CymeLio.Wpf.ViewModels;

namespace CymeLio.Wpf.Views;

public partial class StockReportsView
{
    public StockReportsView()
    {
        InitializeComponent();
    }

    private const double ReceiptCodeColumnWidth = 142;

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // A null or non-StockReportsViewModel context counts as not a receipt list, so the code
        // column is bounded to 112–220.
        var isReceiptList = e.NewValue is StockReportsViewModel { IsReceiptList: true };
        FluidColumns.SetMinimum(ReportCodeColumn, isReceiptList ? ReceiptCodeColumnWidth : 112);
        FluidColumns.SetMaximum(ReportCodeColumn, isReceiptList ? ReceiptCodeColumnWidth : 220);
        FluidColumns.Resize(ReportsList);
        PlaceDateAndStatusFilters(isReceiptList);
    }

    private void OnToolbarSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (e.WidthChanged)
        {
            var isReceiptList = DataContext is StockReportsViewModel model && model.IsReceiptList;
            PlaceDateAndStatusFilters(isReceiptList);
        }
    }

    private void PlaceDateAndStatusFilters(bool isReceiptList)
    {
        // Receipt lists show three filters, so they need a wider toolbar for one row; at 900 wide,
        // a receipt list wraps but a normal list does not.
        var singleToolbarRow = Toolbar.ActualWidth >= (isReceiptList ? 1240 : 680);
        var filterCount = isReceiptList ? 3 : 2;
        Grid.SetRow(DateAndStatusFilters, singleToolbarRow ? 0 : 1);
        Grid.SetColumn(DateAndStatusFilters, singleToolbarRow ? 2 : 0);
        Grid.SetColumnSpan(DateAndStatusFilters, singleToolbarRow ? 1 : Toolbar.ColumnDefinitions.Count);
        // On one row the width fits the filters exactly; three filters at minimum width w with gap
        // g give 3w + 2g. NaN lets them stretch on row 1.
        DateAndStatusFilters.Width = singleToolbarRow
            ? filterCount * DateAndStatusFilters.MinimumColumnWidth + (filterCount - 1) * DateAndStatusFilters.Gap
            : double.NaN;
        DateAndStatusFilters.Margin = singleToolbarRow
            ? new Thickness(8, 0, 0, 0)
            : new Thickness(0, 8, 0, 0);
    }
}
