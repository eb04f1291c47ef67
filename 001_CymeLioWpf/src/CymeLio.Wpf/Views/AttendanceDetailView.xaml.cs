/*
 * Widens three production columns as the grid grows. It also opens a receipt information dialog
 * once the view model verifies it, and sends dates outside the editable range back to the view
 * model. The dialog is built in code and takes the view model as its DataContext and template
 * content. Dates are rejected both on parse errors and on valid dates outside FirstEditableDate to
 * LastEditableDate.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CymeLio.Presentation.Modules;
using CymeLio.Wpf.Controls;
using CymeLio.Wpf.Services;

namespace CymeLio.Wpf.Views;

public partial class AttendanceDetailView : UserControl
{
    public AttendanceDetailView()
    {
        InitializeComponent();
    }

    private void OnProductionGridSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (!e.WidthChanged)
        {
            return;
        }

        // One extra unit of width per 10 pixels above 606, capped at 45: width 756 gives 15 added
        // to each MinWidth, below 606 gives 0, and 1056 or more gives 45.
        var width = Math.Floor(Math.Clamp((e.NewSize.Width - 606d) / 10d, 0d, 45d));
        QuantityColumn.Width = new(QuantityColumn.MinWidth + width);
        RateColumn.Width = new(RateColumn.MinWidth + width);
        AmountColumn.Width = new(AmountColumn.MinWidth + width);
    }

    private async void OnInformation(object sender, RoutedEventArgs e)
    {
        // Verification is awaited, so the view is checked again afterwards: same model, still
        // loaded, same owner window, and that window still visible; otherwise no dialog opens.
        if (DataContext is not AttendanceHistoryDetailViewModel model ||
            Window.GetWindow(this) is not { } owner ||
            !await model.VerifyReceiptInformationAsync() ||
            !ReferenceEquals(DataContext, model) || !IsLoaded ||
            !ReferenceEquals(Window.GetWindow(this), owner) || !owner.IsVisible)
        {
            return;
        }

        var window = new DialogWindow
        {
            Title = "Thông tin phiếu và truy vết", Owner = owner,
            DataContext = model
        };
        var information = new ContentControl
        {
            Content = model,
            ContentTemplate = (DataTemplate)FindResource("ReceiptInformation"),
            Margin = new(18, 10, 18, 12)
        };
        // IsCancel makes Esc or a click on this button close the dialog.
        var close = new Button { Content = "Đóng", IsCancel = true };
        close.SetResourceReference(StyleProperty, "DialogCloseButton");
        var footer = new Border { Child = close };
        footer.SetResourceReference(StyleProperty, "DialogFooter");
        DockPanel.SetDock(footer, Dock.Bottom);
        var panel = new DockPanel();
        // The footer is added before the scroll viewer so the DockPanel docks it at the bottom and
        // the last child fills the rest.
        panel.Children.Add(footer);
        panel.Children.Add(new ScrollViewer
        {
            Content = information,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });
        window.Content = panel;
        DesktopDialogLayout.Prepare(window, 730, 600);
        window.ShowDialog();
    }

    private void OnInvalidDate(object? sender, DatePickerDateValidationErrorEventArgs e)
    {
        if (DataContext is AttendanceHistoryDetailViewModel model)
        {
            model.RejectInvalidDate();
        }
    }

    private void OnDateChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not DatePicker picker || picker.SelectedDate is not { } date ||
            DataContext is not AttendanceHistoryDetailViewModel model)
        {
            return;
        }

        // Both bounds are inclusive.
        if (date < model.FirstEditableDate || date > model.LastEditableDate)
        {
            // SetCurrentValue clears the date but keeps any binding on SelectedDate in place.
            picker.SetCurrentValue(DatePicker.SelectedDateProperty, null);
            model.RejectInvalidDate();
        }
    }
}
