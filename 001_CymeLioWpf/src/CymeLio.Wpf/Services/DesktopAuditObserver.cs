/*
 * Turns desktop UI interactions into audit entries. Start registers class-wide WPF handlers for
 * clicks, menus, selections, field edits and focus, scrolling, window loads and Escape, and each
 * passes its element to Capture. Capture reads the element's DataContext and its owner-window
 * chain to work out a label, an entity and a factory id, then builds an AuditEntry and passes the
 * write to Enqueue. Enqueue chains the writes so they run one after another off the UI thread.
 * StopAsync logs any pending edits, blocks further captures and returns the chain so the caller
 * can await the remaining writes.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using CymeLio.Application;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;
using CymeLio.Presentation;
using CymeLio.Wpf.ViewModels;
using CymeLio.Wpf.Views;

namespace CymeLio.Wpf.Services;

public sealed class DesktopAuditObserver(
    IAuditWriter writer, CurrentSession session, IVietnamClock clock, IDeviceContextProvider device)
{
    /// <summary>
    /// Attached per-element factory id, defaulting to 0; in Capture it takes priority over every
    /// other source only when it is 1 or 5.
    /// </summary>
    public static readonly DependencyProperty ActionFactoryIdProperty = DependencyProperty.RegisterAttached(
        "ActionFactoryId", typeof(long), typeof(DesktopAuditObserver), new FrameworkPropertyMetadata(0L));
    public static long GetActionFactoryId(DependencyObject element) => (long)element.GetValue(ActionFactoryIdProperty);
    public static void SetActionFactoryId(DependencyObject element, long value) => element.SetValue(ActionFactoryIdProperty, value);
    /// <summary>
    /// Tail of the write chain; each Enqueue appends to it, so writes run in call order.
    /// </summary>
    private Task _pending = Task.CompletedTask;
    /// <summary>
    /// Fields changed while focused; the change is logged once on focus loss, so many keystrokes
    /// give one "ui.field.edited" entry.
    /// </summary>
    private readonly HashSet<Control> _edited = [];
    /// <summary>
    /// Starts at DateTime's default value, so the first scroll always passes the throttle.
    /// </summary>
    private DateTime _lastScroll;
    /// <summary>
    /// Set by StopAsync; after that Capture and Enqueue drop everything.
    /// </summary>
    private bool _stopped;
    public void Start()
    {
        // The trailing true makes each handler run even for events already marked handled.
        EventManager.RegisterClassHandler(typeof(ButtonBase), ButtonBase.ClickEvent,
            (RoutedEventHandler)((_, e) => Capture(e.OriginalSource, "ui.click")), true);
        EventManager.RegisterClassHandler(typeof(MenuItem), MenuItem.ClickEvent,
            (RoutedEventHandler)((_, e) => Capture(e.OriginalSource, "ui.menu")), true);
        EventManager.RegisterClassHandler(typeof(Selector), Selector.SelectionChangedEvent,
            (SelectionChangedEventHandler)((sender, _) =>
            {
                // A selection change is logged only while keyboard focus is inside the selector.
                if (sender is Selector { IsKeyboardFocusWithin: true } selector) Capture(selector, "ui.selection");
            }), true);
        EventManager.RegisterClassHandler(typeof(TextBox), TextBoxBase.TextChangedEvent,
            (TextChangedEventHandler)((sender, _) =>
            {
                if (sender is TextBox { IsKeyboardFocusWithin: true } field) _edited.Add(field);
            }), true);
        EventManager.RegisterClassHandler(typeof(TextBox), Keyboard.LostKeyboardFocusEvent,
            (KeyboardFocusChangedEventHandler)((sender, _) =>
            {
                // Remove is true only for a field marked edited, so leaving an unchanged field
                // logs nothing.
                if (sender is TextBox field && _edited.Remove(field)) Capture(field, "ui.field.edited");
            }), true);
        EventManager.RegisterClassHandler(typeof(TextBox), Keyboard.GotKeyboardFocusEvent,
            (KeyboardFocusChangedEventHandler)((sender, _) => Capture(sender, "ui.field.focus")), true);
        EventManager.RegisterClassHandler(typeof(PasswordBox), PasswordBox.PasswordChangedEvent,
            (RoutedEventHandler)((sender, _) =>
            {
                if (sender is PasswordBox { IsKeyboardFocusWithin: true } password) _edited.Add(password);
            }), true);
        EventManager.RegisterClassHandler(typeof(PasswordBox), Keyboard.LostKeyboardFocusEvent,
            (KeyboardFocusChangedEventHandler)((sender, _) =>
            {
                if (sender is PasswordBox password && _edited.Remove(password)) Capture(password, "ui.field.edited");
            }), true);
        EventManager.RegisterClassHandler(typeof(PasswordBox), Keyboard.GotKeyboardFocusEvent,
            (KeyboardFocusChangedEventHandler)((sender, _) => Capture(sender, "ui.field.focus")), true);
        EventManager.RegisterClassHandler(typeof(ScrollViewer), ScrollViewer.ScrollChangedEvent,
            (ScrollChangedEventHandler)((sender, e) =>
            {
                if (sender is not ScrollViewer viewer || !(viewer.IsMouseOver || viewer.IsKeyboardFocusWithin)
                    || e.VerticalChange == 0 && e.HorizontalChange == 0) return;
                var now = DateTime.UtcNow;
                // One scroll entry per second across all viewers: events at 0.2 s, 0.9 s and 1.3 s
                // log the first and third.
                if (now - _lastScroll < TimeSpan.FromSeconds(1)) return;
                _lastScroll = now;
                Capture(viewer, "ui.scroll");
            }), true);
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            (RoutedEventHandler)((sender, e) => { if (ReferenceEquals(sender, e.OriginalSource)) Capture(sender, "ui.window.open"); }), true);
        EventManager.RegisterClassHandler(typeof(Window), Keyboard.PreviewKeyDownEvent,
            (KeyEventHandler)((sender, e) => { if (!e.IsRepeat && e.Key == Key.Escape) Capture(sender, "ui.cancel"); }), true);
    }

    private void Capture(object? source, string operation)
    {
        // Elements that are not loaded are ignored, which includes fields still pending when their
        // window has closed.
        if (_stopped || source is not FrameworkElement element || !element.IsLoaded) return;
        var work = element.DataContext as WorkImportCreateRow;
        var stockDetail = element.DataContext as StockReportDetailViewModel;
        var stockReports = element.DataContext as StockReportsViewModel;
        // A report is picked only for selection changes on the ListView named "ReportsList" whose
        // context is StockReportsViewModel.
        var selectedReport = stockReports is not null && operation == "ui.selection" &&
            ReferenceEquals(element as ListView, null) is false && element.Name == "ReportsList"
            ? (element as ListView)?.SelectedItem as StockReportRow : null;
        var window = Window.GetWindow(element);
        var (scopedFactoryId, scopedEntry) = ResolveWindowScope(window);
        var scope = element.DataContext as EntryQuantityRow;
        // Label priority: confirmation window, entry window (named after its view model), work
        // import row, DataContext type, window type, then "Window".
        var dialog = window is AttendanceSaveConfirmationWindow ? nameof(AttendanceSaveConfirmationWindow) :
            window is AttendanceEntryWindow ? nameof(AttendanceEntryViewModel) :
            work is not null ? nameof(WorkImportCreateViewModel) : element.DataContext?.GetType().Name ?? window?.GetType().Name ?? nameof(Window);
        var control = string.IsNullOrEmpty(element.Name) ? element.GetType().Name : element.Name;
        // Inside an attendance entry scope, the JSON also carries the menu as an integer, the step
        // name and the row index.
        var context = new
        {
            dialog,
            control,
            entry = scopedEntry.HasValue
                ? JsonSerializer.Serialize(new { dialog, control, workflow = (int)scopedEntry.Value.Menu, step = scopedEntry.Value.Step.ToString(), index = scope?.Index })
                : JsonSerializer.Serialize(new { dialog, control })
        };
        var choice = element.DataContext as EntryChoice;
        // EntryQuantityRow always gives "Work"; an EntryChoice maps by step, and without a scoped
        // entry the null switch yields "".
        var choiceKind = scope is not null ? "Work" : choice is null ? "" : scopedEntry?.Step switch
        {
            EntryStep.Product => "Work",
            EntryStep.Machine => "Machine",
            EntryStep.Serial => "Serial",
            EntryStep.Group => "WorkerGroup",
            EntryStep.Workers or EntryStep.ConfirmWorkers or EntryStep.Members => "Worker",
            _ => ""
        };
        var target = choiceKind;
        var factoryId = GetActionFactoryId(element);
        // Fallback order: attached value if 1 or 5, selected report, view model, work row, list
        // row, window scope, then the session's active factory.
        var effectiveFactoryId = factoryId is 1 or 5 ? factoryId
            : selectedReport?.FactoryId ?? (element.DataContext as ViewModelBase)?.FactoryId ??
            (element.DataContext as WorkImportCreateRow)?.FactoryId ?? (element.DataContext as ListRow)?.FactoryId ??
            scopedFactoryId ?? session.ActiveFactoryId;
        var user = session.User;
        var serverSessionId = session.ServerSessionId;
        var databaseId = session.DatabaseId;
        var entry = new AuditEntry(
            Guid.NewGuid(), clock.Now, user?.Id ?? 0, operation,
            $"{context.dialog}.{context.control}", device.Get(), true, context.entry, "{}", session.CorrelationId)
        {
            FactoryId = effectiveFactoryId is 1 or 5 ? effectiveFactoryId : null,
            SourceDatabaseId = databaseId == Guid.Empty ? null : databaseId,
            ServerSessionId = serverSessionId == Guid.Empty ? "" : serverSessionId.ToString("D"),
            Application = session.Application,
            UserName = user?.FullName ?? "",
            AccountName = user?.UserName ?? "",
            SessionId = scopedEntry?.SessionId.ToString("N") ?? session.SessionId,
            AppSessionId = session.AppSessionId,
            EntityType = stockDetail is not null || selectedReport is not null
                ? (stockDetail?.IsReconciliation ?? stockReports?.IsReconciliation) == true ? "WorkImportChecking" : "WorkImport"
                : work is not null ? "Work" : target,
            EntityId = stockDetail?.ReportId ?? selectedReport?.ReportId ??
                (work is not null ? work.Product.Id : scope?.Id ?? (target.Length == 0 ? 0 : choice?.Id ?? 0))
        };
        // The entry is fully built on the calling thread; only the write is deferred.
        Enqueue(() => writer.WriteAsync(entry));
    }

    public void Enqueue(Func<Task> observation)
    {
        if (_stopped) return;
        // Each write starts after the previous one finishes, whatever its outcome. Unwrap makes
        // _pending wait for the async write itself, and catching here keeps the chain from
        // faulting.
        _pending = _pending.ContinueWith(async _ => { try { await observation().ConfigureAwait(false); }
                catch (Exception exception) { Trace.WriteLine("Audit UI storage failure: " + exception.GetType().Name); } },
            TaskScheduler.Default).Unwrap();
    }

    /// <summary>
    /// Walks up the Owner chain. An AttendanceEntryViewModel returns its full scope, and factory 1
    /// or 5 from the shell content or view model returns only the factory. Example: a dialog owned
    /// by a shell whose content has factory 5 gives (5, null).
    /// </summary>
    private static (long? FactoryId, (MenuId Menu, Guid SessionId, EntryStep Step)? Entry) ResolveWindowScope(Window? window)
    {
        while (window is not null)
        {
            if (window.DataContext is AttendanceEntryViewModel entry)
             {
                 var context = entry.AuditContext;
                 return (context.FactoryId, (context.Menu, context.SessionId, context.Step));
             }
            long? factoryId = window.DataContext is ShellViewModel { Content: { } content } ? content.FactoryId :
                window.DataContext is ViewModelBase observation ? observation.FactoryId : null;
            if (factoryId is 1 or 5) return (factoryId, null);
            window = window.Owner;
        }
        return (null, null);
    }

/// <summary>Observes decisions whose source window may be closed before the sink drains.</summary>
    public void Decision(string operation, bool accepted)
    {
        // Decision("save", false) records "ui.save.cancel"; nothing is recorded without a loaded
        // main window.
        Capture(System.Windows.Application.Current?.MainWindow, $"ui.{operation}{(accepted ? ".confirm" : ".cancel")}");
    }

    public Task StopAsync()
    {
        // Edits are flushed before _stopped is set, since Capture returns early once stopped.
        foreach (var field in _edited.ToArray()) Capture(field, "ui.field.edited");
        _edited.Clear();
        _stopped = true;
        // The returned task completes once every queued write has finished.
        return _pending;
    }
}
