/*
 * Shows one view model inside the shared dialog frame and sizes the window from the view model's
 * type. The width and height chosen in the constructor are applied when the window handle is
 * created. Once loading finishes, the height grows by any editor's reported content delta, and the
 * window is centered again. Save requests go to the editor's own AsyncCommand. Closing is blocked
 * while the view model is busy and asks for confirmation when there are unsaved changes. Complete
 * closes the window without those checks.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CymeLio.Presentation;
using CymeLio.Presentation.Modules;
using CymeLio.Wpf.Controls;
using CymeLio.Wpf.Services;
using CymeLio.Wpf.ViewModels;

namespace CymeLio.Wpf.Views;

/// <summary>
/// Hosts one composed workflow editor in the shared dialog frame.
/// </summary>
public partial class DetailWindow : DialogWindow
{
    /// <summary>
    /// Set only by Complete, so that the Close call it makes passes OnClosing without the busy or
    /// unsaved-changes checks.
    /// </summary>
    private bool _complete;
    /// <summary>
    /// True while a leave confirmation is pending, so repeated close attempts do not open a second
    /// prompt. It is reset in a finally block even if the prompt throws.
    /// </summary>
    private bool _confirming;

    /// <summary>
    /// Initializes the window, sizes it from modal bounds, and then adapts to its real content.
    /// </summary>
    public DetailWindow(ViewModelBase content, string title, IUserDialogs dialogs)
    {
        InitializeComponent();
        DataContext = content;
        Title = title;

        // Editor minimum widths sit below their starting widths of 540 or 560, so the user can
        // still narrow these dialogs a little.
        if (content is ProductLotEditorViewModel) MinWidth = 440;
        if (content is WorkUniformEditorViewModel) MinWidth = 480;
        if (content is WorkPunishmentEditorViewModel) MinWidth = 480;
        if (content is WorkAdvanceEditorViewModel) MinWidth = 480;
        if (content is WorkTaxEditorViewModel) MinWidth = 480;
        if (content is WorkSupportEditorViewModel) MinWidth = 480;
        if (content is WorkBonusEditorViewModel) MinWidth = 480;
        if (content is WorkRewardEditorViewModel) MinWidth = 480;
        double width = content switch
        {
            WorkerEditViewModel => 1140,
            CatalogEditViewModel => 1000,
            ProductLotEditorViewModel => 540,
            MonthlyAttendanceViewModel => 1140,
            WorkUniformListViewModel => 960,
            WorkPunishmentListViewModel => 960,
            WorkAdvanceListViewModel => 960,
            WorkTaxListViewModel => 960,
            WorkSupportListViewModel => 960,
            WorkBonusListViewModel => 960,
            WorkRewardListViewModel => 960,
            WorkUniformEditorViewModel => 560,
            WorkPunishmentEditorViewModel => 560,
            WorkAdvanceEditorViewModel => 560,
            WorkTaxEditorViewModel => 560,
            WorkSupportEditorViewModel => 560,
            WorkBonusEditorViewModel => 560,
            WorkRewardEditorViewModel => 560,
            StockReportDetailViewModel => 1000,
            AttendanceHistoryDetailViewModel => 1111,
            _ => 1220
        };
        // The height grows with the line count, clamped to 2 to 12 lines, with a floor of 560. For
        // example, 5 lines give 360 + 5 × 44 = 580, and 0 lines count as 2, giving 448, which is
        // raised to 560.
        int height = content is AttendanceHistoryDetailViewModel attendance
            ? Math.Max(560, 360 + Math.Clamp(attendance.Lines.Count, 2, 12) * 44)
            : content is MonthlyAttendanceViewModel ? 760
            : content is ProductLotEditorViewModel ? 480
            : 640;
        // Sizing waits for SourceInitialized, when the window handle exists. The lambda captures
        // the width and height computed above.
        SourceInitialized += (_, _) => DesktopDialogLayout.Prepare(this, width, height);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Attendance History is already sized from its line count and keeps that height.
        if (DataContext is AttendanceHistoryDetailViewModel) return;
        // Editors may change their content height after layout, so fitting waits until loading is done.
        Dispatcher.BeginInvoke(FitContent, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Runs at Loaded priority, after the editors have laid out, so their ContentHeightDelta values
    /// reflect real content.
    /// </summary>
    private void FitContent()
    {
        // Forces a layout pass so ActualHeight is current before the deltas are added.
        UpdateLayout();
        double height = ActualHeight;
        var worker = FindVisual<WorkerEditorView>(DialogContent);
        // Each editor view found adds its delta plus an 8-unit margin. If both a WorkerEditorView
        // and a WorkEditorView are present, both deltas are added.
        if (worker is not null) height += worker.ContentHeightDelta + 8;
        var work = FindVisual<WorkEditorView>(DialogContent);
        if (work is not null) height += work.ContentHeightDelta + 8;
        // Clamping keeps the grown height within the window's MinHeight and MaxHeight.
        Height = Math.Clamp(height, MinHeight, MaxHeight);
        UpdateLayout();
        DesktopDialogLayout.Center(this);
    }

    /// <summary>
    /// Depth-first search that returns the first visual descendant of type T, or null if there is
    /// none. The parent itself is never tested.
    /// </summary>
    private static T? FindVisual<T>(DependencyObject parent) where T : DependencyObject
    {
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is T match) return match;
            var nested = FindVisual<T>(child);
            if (nested is not null) return nested;
        }
        return null;
    }

    /// <summary>Closes after confirmed successful work without a second unsaved-changes guard.</summary>
    public void Complete()
    {
        // The flag must be set before Close, because Close raises Closing, which reads it.
        _complete = true;
        Close();
    }

    private void OnClose(object sender, ExecutedRoutedEventArgs e)
    {
        Close();
        e.Handled = true;
    }

    private void CanSave(object sender, CanExecuteRoutedEventArgs e)
    {
        // The Save command is disabled whenever SaveCommand finds no editor that is both able to
        // save and ready.
        e.CanExecute = SaveCommand() is not null;
        e.Handled = true;
    }

    private async void OnSave(object sender, ExecutedRoutedEventArgs e)
    {
        // The dialog owns this bridge so every composed editor gets one save path without duplicating commands.
        if (SaveCommand() is { } save) await save.ExecuteAsync();
        e.Handled = true;
    }

    private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // A completed close or a locked account closes at once, with no prompt.
        if (_complete || DesktopAccountGate.IsLocked(this)) return;
        // Busy view models cannot be closed, except Attendance History while it is opening a
        // receipt.
        if (DataContext is ViewModelBase { IsBusy: true } busy && busy is not AttendanceHistoryDetailViewModel { IsOpeningReceipt: true })
        {
            e.Cancel = true;
            return;
        }
        if (DataContext is not ViewModelBase viewModel || !viewModel.HasChanges) return;
        // The close is cancelled first because confirmation is asynchronous. A confirmed leave
        // then calls Complete, which closes again with the guard bypassed.
        e.Cancel = true;
        if (_confirming) return;
        _confirming = true;
        // The prompt is queued on the dispatcher, so it runs after this Closing handler has
        // returned.
        Dispatcher.BeginInvoke(async () =>
        {
            try { if (await viewModel.ConfirmLeaveAsync()) Complete(); }
            finally { _confirming = false; }
        });
    }

    // Each editor exposes its own AsyncCommand. The dialog adapts without adding editor-specific
    // save methods that would duplicate their validation and domain workflows.
    private AsyncCommand? SaveCommand() => DataContext switch
    {
        WorkerEditViewModel worker when worker.CanSubmit && worker.IsReady => worker.SaveCommand,
        CatalogEditViewModel catalog when catalog.CanSave && catalog.IsReady => catalog.SaveCommand,
        ProductLotEditorViewModel lot when lot.CanSave && lot.IsReady => lot.SaveCommand,
        WorkUniformEditorViewModel uniform when uniform.CanSave && uniform.IsReady => uniform.SaveCommand,
        WorkPunishmentEditorViewModel punishment when punishment.CanSave && punishment.IsReady => punishment.SaveCommand,
        WorkAdvanceEditorViewModel advance when advance.CanSave && advance.IsReady => advance.SaveCommand,
        WorkTaxEditorViewModel tax when tax.CanSave && tax.IsReady => tax.SaveCommand,
        WorkSupportEditorViewModel support when support.CanSave && support.IsReady => support.SaveCommand,
        WorkBonusEditorViewModel bonus when bonus.CanSave && bonus.IsReady => bonus.SaveCommand,
        WorkRewardEditorViewModel reward when reward.CanSave && reward.IsReady => reward.SaveCommand,
        _ => null
    };
}
