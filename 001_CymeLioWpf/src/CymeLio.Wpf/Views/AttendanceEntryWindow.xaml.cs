/*
 * Code-behind for the attendance entry dialog, which passes user actions (choices, quantity keys,
 * page moves, saving, closing) to AttendanceEntryViewModel and handles focus, column widths and
 * sizing itself. The constructor subscribes to the model's events and OnClosed removes those
 * subscriptions. A one-second timer runs autosave checkpoints one at a time. AdvanceAsync, guarded
 * by _advancing, moves the model forward and runs the save-confirmation loop. Closing is always
 * cancelled first and only goes through once the model's CloseAsync succeeds and Finish sets
 * _allowClose.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using CymeLio.Wpf.Controls;
using CymeLio.Wpf.Services;
using CymeLio.Wpf.ViewModels;

namespace CymeLio.Wpf.Views;

public partial class AttendanceEntryWindow : DialogWindow
{
    private readonly AttendanceEntryViewModel _model;
    private readonly DispatcherTimer _autosave = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// _allowClose lets the Close call in Finish pass OnClosing; _closing and _advancing block a
    /// second close or advance while one is still awaiting.
    /// </summary>
    private bool _allowClose, _closing, _advancing;

    public AttendanceEntryWindow(AttendanceEntryViewModel model, Window owner)
    {
        InitializeComponent();
        Owner = owner;
        var desktop = DesktopDialogLayout.DialogArea(owner);
        // Example: a 1000x760 dialog area is compact, giving min(1220, 968) = 968 by min(880, 728)
        // = 728; a 1600x900 area is not, giving 1248 by 720.
        var compact = desktop.Height < 800 || desktop.Width < 1100;
        var width = compact ? Math.Min(1220, desktop.Width - 32) : desktop.Width * .78;
        var height = compact ? Math.Min(880, desktop.Height - 32) : desktop.Height * .8;
        DesktopDialogLayout.Prepare(this, width * .85, height * .85);
        DataContext = _model = model;
        if (model.HasProductTablePicker) RemoveProductColumn.Width = 46;
        _model.Finished += Finish;
        _model.InvalidQuantity += FocusRow;
        _model.PropertyChanged += OnModelChanged;
        _autosave.Tick += AutoSave;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await _model.OpenAsync();
        // The timer starts only after OpenAsync finishes, and only if the window is still open.
        if (IsVisible) _autosave.Start();
    }

    private async void AutoSave(object? sender, EventArgs e)
    {
        // Stopping the timer before awaiting keeps checkpoints from overlapping. The finally block
        // restarts it even if a checkpoint throws, unless the window is hidden.
        _autosave.Stop();
        try { await _model.AutoCheckpointAsync(); }
        finally { if (IsVisible) _autosave.Start(); }
    }

    private async void OnChoose(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is EntryChoice choice) await _model.ChooseAsync(choice);
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        var width = _model.CanChangePackingMembers ? 122 : 0;
        // Most property changes leave the width as it is, so this return skips the column resize.
        if (WorkerActionColumn.Width == width) return;
        WorkerActionColumn.Width = width;
        FluidColumns.Resize(WorkerList);
    }

    private async void OnWorkerClick(object sender, MouseButtonEventArgs e)
    {
        // Clicks on interactive controls inside the row are left to those controls.
        if (!_model.ShowWorkerChoices || sender is not ListViewItem item || item.DataContext is not EntryChoice choice ||
            e.OriginalSource is DependencyObject source && RowActivation.IsInteractive(source, item))
            return;
        e.Handled = true;
        await _model.ChooseAsync(choice);
    }

    private async void OnWorkerKey(object sender, KeyEventArgs e)
    {
        if (!_model.ShowWorkerChoices || e.Key is not (Key.Enter or Key.Space) ||
            sender is not ListViewItem item || item.DataContext is not EntryChoice choice ||
            e.OriginalSource is DependencyObject source && RowActivation.IsInteractive(source, item))
            return;
        e.Handled = true;
        await _model.ChooseAsync(choice);
    }

    private async void OnWorkerCheck(object sender, RoutedEventArgs e)
    {
        if (((CheckBox)sender).DataContext is not EntryChoice choice) return;
        e.Handled = true;
        await _model.ChooseAsync(choice);
    }

    private async void OnMemberWorking(object sender, RoutedEventArgs e)
    {
        if (sender is not Button action || action.DataContext is not EntryChoice worker) return;
        // Focus is given back only if the button had it, and only while it still shows the same
        // worker.
        var hadFocus = action.IsKeyboardFocused;
        await _model.ChangeMemberWorkingAsync(worker);
        if (hadFocus && IsActive && action.IsVisible && action.IsEnabled &&
            ReferenceEquals(action.DataContext, worker))
            action.Focus();
    }

    private async void OnRemoveProduct(object sender, RoutedEventArgs e)
    {
        var row = ((FrameworkElement)sender).DataContext as EntryQuantityRow;
        await _model.RemoveProductAsync(row);
        // Focus moves only when the row was really removed and the model is ready: to the current
        // quantity if there is one, otherwise to the picker.
        if (row is null || _model.Rows.Contains(row) || !_model.Ready) return;
        if (_model.CurrentQuantity is { } current) FocusRow(current);
        else ProductPicker.Focus();
    }

    private void OnViewportChanged(object sender, SizeChangedEventArgs e)
    {
        // Example: a viewport 800 wide gets a 146 column.
        WorkerCodeColumn.Width = e.NewSize.Width >= 900 ? 184 : e.NewSize.Width >= 690 ? 146 : 107;
        if (WorkerList.IsVisible) FluidColumns.Resize(WorkerList);
        _model.SetViewport(e.NewSize.Width, e.NewSize.Height);
    }
    private void OnPreviousPage(object sender, RoutedEventArgs e) => _model.MovePage(-1);
    private void OnNextPage(object sender, RoutedEventArgs e) => _model.MovePage(1);

    private async void OnNumberKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not TextBox box) return;
        e.Handled = true;
        // If the text does not parse, Enter does nothing and the text stays in the box.
        if (!_model.Ready || ((FrameworkElement)box).DataContext is not EntryQuantityRow row || !row.TryRead(out _)) return;
        // The value is the position plus one. A row that is not found gives -1 + 1 = 0, which
        // fails both branches. With 3 rows, Enter on the last row gives 3, so the window advances,
        // but not on a held key's repeats.
        var index = Array.IndexOf(_model.Rows, row) + 1;
        if (index > 0 && index < _model.Rows.Length) FocusRow(_model.Rows[index]);
        else if (index > 0 && !e.IsRepeat) await AdvanceAsync();
    }

    private void OnNumberFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is TextBox { DataContext: EntryQuantityRow row }) _model.SelectQuantity(row);
    }

    private void FocusRow(EntryQuantityRow row)
    {
        // Runs later at Input priority, so layout and binding changes from the model apply before
        // the container is looked up.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            if (!IsVisible || !_model.ShowEntry || !_model.Rows.Contains(row)) return;
            _model.RevealRow(row);
            var owner = _model.ShowGrid ? (ItemsControl)NumberGrid : ProductTable;
            // ScrollIntoView and UpdateLayout create the row's container, which may be
            // virtualized, so ContainerFromItem can find it.
            if (owner is ListView list) list.ScrollIntoView(row);
            owner.UpdateLayout();
            if (owner.ItemContainerGenerator.ContainerFromItem(row) is FrameworkElement container &&
                FindField(container) is { } field)
            {
                field.BringIntoView();
                field.Focus();
                field.SelectAll();
            }
        });
    }

    private static TextBox? FindField(DependencyObject root)
    {
        // Depth-first search that returns the first TextBox in the visual tree.
        if (root is TextBox box) return box;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            if (FindField(VisualTreeHelper.GetChild(root, i)) is { } found) return found;
        return null;
    }

    private async void OnPrimary(object sender, RoutedEventArgs e) => await AdvanceAsync();

    private async Task AdvanceAsync()
    {
        if (_advancing || !_model.CanNext) return;
        _advancing = true;
        try
        {
            var alreadyEntering = _model.ShowEntry;
            if (_model.ShowReview)
            {
                // From review, it steps back first, so Next runs again from entry.
                await _model.BackCommand.ExecuteAsync();
                if (_model.HasError) return;
            }
            await _model.NextCommand.ExecuteAsync();
            if (_model.HasError) return;
            // Focus jumps to the current quantity only when this call moved the model into entry.
            if (!alreadyEntering && _model.ShowEntry && _model.CurrentQuantity is { } quantity)
                FocusRow(quantity);
            // Each review gets a confirmation dialog. Cancelling steps back and ends the loop. If
            // the same review is still current after saving, the loop stops; a new review shows
            // the dialog again.
            while (IsVisible && _model.CurrentReview is { } review)
            {
                var text = new AttendanceSaveConfirmationWindow(this, _model.FactoryName, _model.ExpectedDate,
                    _model.Error, review, _model.Shares, _model.ReviewRows, _model.ExcludedPackingMembers);
                if (text.ShowDialog() != true)
                {
                    await _model.BackCommand.ExecuteAsync();
                    if (_model.CurrentQuantity is { } current) FocusRow(current);
                    else Primary.Focus();
                    break;
                }
                await _model.ConfirmSaveAsync(review);
                if (ReferenceEquals(review, _model.CurrentReview)) break;
            }
        }
        finally { _advancing = false; }
    }

    private async void OnKeys(object sender, KeyEventArgs e)
    {
        // Only plain Ctrl+S works, with no other modifier, and only during entry.
        if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control && _model.ShowEntry)
        {
            e.Handled = true;
            await AdvanceAsync();
        }
    }

    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_allowClose) return;
        // The handler is async, so the close is cancelled before any await; a close during
        // advancing or busy work is ignored.
        e.Cancel = true;
        if (_closing || _advancing || _model.Busy) return;
        _closing = true;
        var focused = Keyboard.FocusedElement;
        try
        {
            // Yielding lets pending input and bindings finish before the model decides whether to
            // close.
            await Dispatcher.Yield(DispatcherPriority.Normal);
            // Finish sets _allowClose, so the second close passes; otherwise focus goes back to
            // where it was.
            if (await _model.CloseAsync()) Finish();
            else focused?.Focus();
        }
        finally { _closing = false; }
    }

    private void Finish()
    {
        _allowClose = true;
        Close();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Stops the timer and removes every handler the constructor added before detaching the
        // model.
        _autosave.Stop();
        _autosave.Tick -= AutoSave;
        _model.PropertyChanged -= OnModelChanged;
        _model.Finished -= Finish;
        _model.InvalidQuantity -= FocusRow;
        _model.Detach();
    }
}
