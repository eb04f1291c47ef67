/*
 * Handles the main window's closing, passes its width to the shell view model, and sends the find
 * command to a search box. Closing is refused while the shell's payroll content or any editor is
 * busy. If editors have changes, the close is cancelled, and a dispatched callback asks each
 * editor to confirm in turn. When all agree, it sets _allowClose and calls Close again.
 * _checkingClose keeps a second close request from starting a second round of prompts. Find
 * searches the visual tree for the first visible, enabled search box, opens every Expander around
 * it, then focuses it.
 */
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using CymeLio.Presentation;
using CymeLio.Presentation.Modules;
using CymeLio.Wpf.Services;
using CymeLio.Wpf.Controls;
using CymeLio.Wpf.ViewModels;
using CymeLio.Wpf.Views;
using System.Windows.Controls;
using System.Windows.Media;

namespace CymeLio.Wpf;

public partial class MainWindow
{
    /// <summary>
    /// Set only after every editor has confirmed, so the Close call that follows passes straight
    /// through the change checks.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// True while confirmation prompts are pending; close requests made meanwhile are cancelled
    /// without prompting again.
    /// </summary>
    private bool _checkingClose;

    public MainWindow()
    {
        InitializeComponent();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        UpdateViewport();
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateViewport();
    }

    private void OnClosing(object sender, CancelEventArgs e)
    {
        // This check comes before _allowClose, so even a close that was already confirmed is
        // refused while payroll is busy.
        if (DataContext is ShellViewModel { Content: PayrollViewModel { IsBusy: true } })
        {
            e.Cancel = true;
            return;
        }

        if (_allowClose || DesktopAccountGate.IsLocked(this))
        {
            return;
        }

        // Collects the view models of detail windows owned directly or through other owners by
        // this window, reversed from Application.Windows order; a null application gives an empty
        // array.
        var editors = System.Windows.Application.Current?.Windows.OfType<DetailWindow>()
            .Where(window => IsOwnedBy(window, this))
            .Select(window => window.DataContext)
            .OfType<ViewModelBase>().Reverse().ToArray() ?? [];
        // The shell's current content is checked only when no owned detail editor exists.
        if (editors.Length == 0 && DataContext is ShellViewModel { Content: { } content })
        {
            editors = [content];
        }
        if (editors.Any(editor => editor.IsBusy))
        {
            e.Cancel = true;
            return;
        }
        if (!editors.Any(editor => editor.HasChanges))
        {
            return;
        }

        // Closing needs an answer now, but confirmation is async, so the close is cancelled and
        // retried from the dispatched callback.
        e.Cancel = true;
        if (_checkingClose)
        {
            return;
        }
        _checkingClose = true;
        Dispatcher.BeginInvoke(async () =>
        {
            try
            {
                foreach (var editor in editors)
                {
                    // The first refusal ends the loop: later editors are not asked and the window
                    // stays open.
                    if (!await editor.ConfirmLeaveAsync())
                    {
                        return;
                    }
                }

                _allowClose = true;
                Close();
            }
            finally
            {
                // Resets even after a refusal or an exception, so a later close can prompt again.
                _checkingClose = false;
            }
        });
    }

    /// <summary>
    /// Walks the whole Owner chain, so a detail window owned by another owned window also counts.
    /// </summary>
    private static bool IsOwnedBy(Window window, Window owner)
    {
        for (var current = window.Owner; current is not null; current = current.Owner)
        {
            if (ReferenceEquals(current, owner))
            {
                return true;
            }
        }

        return false;
    }

    private async void OnCloseEditor(object sender, ExecutedRoutedEventArgs e)
    {
        if (DataContext is ShellViewModel viewModel)
        {
            await viewModel.CancelEditorAsync();
        }

        e.Handled = true;
    }

    private void UpdateViewport()
    {
        if (DataContext is ShellViewModel viewModel)
        {
            viewModel.UpdateViewport(ActualWidth);
        }
    }

    private void OnFind(object sender, ExecutedRoutedEventArgs e)
    {
        var search = FindSearch(this);
        if (search is null)
        {
            return;
        }
        // Climbs logical parents, falling back to visual parents, and expands each enclosing
        // Expander so the found box can be shown.
        for (DependencyObject? current = search; current is not null; current = LogicalTreeHelper.GetParent(current) ?? VisualTreeHelper.GetParent(current))
        {
            if (current is Expander expander)
            {
                expander.IsExpanded = true;
            }
        }
        // Focus is deferred to Input priority so the newly expanded content can lay out first.
        search.Dispatcher.BeginInvoke(search.FocusInput, System.Windows.Threading.DispatcherPriority.Input);
        e.Handled = true;
    }

    private static CymeLio.Wpf.Controls.SearchBox? FindSearch(DependencyObject parent)
    {
        if (parent is UIElement { IsVisible: false } or UIElement { IsEnabled: false })
        {
            return null;
        }

        if (parent is CymeLio.Wpf.Controls.SearchBox direct)
        {
            return direct;
        }
        // Collapsed Expander content may be absent from the visual tree, so it is searched through
        // the logical tree instead.
        if (parent is Expander { Content: DependencyObject content } &&
            FindLogicalSearch(content) is { } hidden)
        {
            return hidden;
        }
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(parent); index++)
        {
            if (FindSearch(VisualTreeHelper.GetChild(parent, index)) is { } search)
            {
                return search;
            }
        }

        return null;
    }

    private static CymeLio.Wpf.Controls.SearchBox? FindLogicalSearch(DependencyObject parent)
    {
        // Visibility is checked rather than IsVisible, because IsVisible is false for anything
        // inside a collapsed Expander.
        if (parent is UIElement { Visibility: not Visibility.Visible } or UIElement { IsEnabled: false })
        {
            return null;
        }
        if (parent is CymeLio.Wpf.Controls.SearchBox search)
        {
            return search;
        }
        foreach (var child in LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>())
        {
            if (FindLogicalSearch(child) is { } result)
            {
                return result;
            }
        }

        return null;
    }
}
