/*
 * Confirmation dialog shown before attendance is saved. The constructor turns the review, worker,
 * product and optional excluded lists into one read-only anonymous binding object. OnListsResized
 * switches the two lists between side-by-side and stacked layouts as the available width changes.
 * A popup lists the excluded people, and Escape or its close handler sends focus back to Edit.
 * Edit sets DialogResult to false and Save sets it to true, which ends the modal dialog with that
 * answer for the caller.
 */
namespace CymeLio.Wpf.Views;

using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CymeLio.Core.Navigation;
using CymeLio.Wpf.Controls;
using CymeLio.Wpf.Services;
using CymeLio.Wpf.ViewModels;

public partial class AttendanceSaveConfirmationWindow : DialogWindow
{
    /// <summary>
    /// Last layout applied; it starts false (stacked), so a first resize below 860 only sets the
    /// worker column width.
    /// </summary>
    private bool _sideBySide;

    public AttendanceSaveConfirmationWindow(
        Window owner,
        string factory,
        string expectedDate,
        string? notice,
        EntryReview review,
        IReadOnlyList<EntryShare> workers,
        IReadOnlyList<EntryReviewRow> products,
        IReadOnlyList<EntryChoice>? excluded = null)
    {
        // Named elements exist only after this call, and the resize and focus handlers depend on
        // them.
        InitializeComponent();
        Owner = owner;
        var menu = MenuCatalog.Get(review.Input.MenuId);
        // Bindings read fixed values from an anonymous object. A null excluded list shows as an
        // empty list, "0" in the text, and HasExcluded false.
        DataContext = new
        {
            Header = $"{menu.Title} · {factory}",
            ExpectedDate = $"Ngày dự kiến {expectedDate}",
            Equipment = review.Equipment,
            HasEquipment = review.Equipment.Length > 0,
            Notice = notice ?? "",
            HasNotice = notice is not null,
            Workers = workers,
            WorkerTitle = review.Input.MenuId == MenuId.Packing
                ? $"Công nhân được chia tiền ({workers.Count})"
                : $"Công nhân ({workers.Count})",
            Excluded = excluded ?? [],
            ExcludedText = $"{excluded?.Count ?? 0} người không được chia tiền",
            HasExcluded = excluded is { Count: > 0 },
            Products = products,
            ProductTitle = $"Sản phẩm chấm công ({products.Count})",
            Quantities = string.Join(" · ", review.Quantities),
            Total = review.Money
        };
        DesktopDialogLayout.Prepare(this, 990, 630);
    }

    private void OnListsResized(object sender, SizeChangedEventArgs e)
    {
        // For example, a width of 1000 gives side-by-side with a worker column of 400, 1300 gives
        // 520 clamped to 460, and 800 gives stacked with a column of 0.
        var side = e.NewSize.Width >= 860;
        // This runs on every resize, before the mode check, so the column keeps tracking the width
        // inside one mode.
        WorkerColumn.Width = new GridLength(side ? Math.Clamp(e.NewSize.Width * .40, 340, 460) : 0);
        if (_sideBySide == side)
        {
            return;
        }

        _sideBySide = side;
        // Side-by-side gives the cards a star row and turns off the outer scroll, so each list
        // fills its pane. Stacked uses fixed list heights (144 and 216) and lets the whole review
        // scroll.
        FirstCardRow.Height = side ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
        ReviewScroll.VerticalScrollBarVisibility = side
            ? ScrollBarVisibility.Disabled
            : ScrollBarVisibility.Auto;
        Grid.SetColumnSpan(WorkerPane, side ? 1 : 2);
        WorkerPane.BorderThickness = new(0, 0, side ? 1 : 0, 0);
        WorkerPane.Padding = new(0, 0, side ? 14 : 0, 0);
        // NaN is WPF's automatic height, which lets the star row size the list.
        Workers.Height = side ? double.NaN : 144;
        Products.Height = side ? double.NaN : 216;
        // The product pane moves to row 0, column 1 beside the workers, or to row 1 spanning both
        // columns below them.
        Grid.SetRow(ProductPane, side ? 0 : 1);
        Grid.SetColumn(ProductPane, side ? 1 : 0);
        Grid.SetColumnSpan(ProductPane, side ? 1 : 2);
        ProductPane.Margin = side ? new(14, 0, 0, 0) : new(0, 14, 0, 0);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        EditAction.Focus();
    }

    private void OnViewExcluded(object sender, RoutedEventArgs e)
    {
        ExcludedPopup.IsOpen = true;
    }

    private void OnExcludedOpened(object? sender, EventArgs e)
    {
        ExcludedList.Focus();
    }

    private void OnExcludedKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        // Marking Escape handled stops it bubbling further once the popup has used it.
        e.Handled = true;
        OnCloseExcluded(sender, e);
    }

    private void OnCloseExcluded(object sender, RoutedEventArgs e)
    {
        // Focus is inside the popup list, so it is sent back to a control in the window.
        ExcludedPopup.IsOpen = false;
        EditAction.Focus();
    }

    private void OnEdit(object sender, RoutedEventArgs e)
    {
        // In a dialog opened with ShowDialog, setting DialogResult closes the window.
        DialogResult = false;
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
