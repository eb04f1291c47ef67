using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CymeLio.Application.Services;
using CymeLio.Application.Reporting;
using CymeLio.Presentation.Modules;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;

namespace CymeLio.Presentation;

public abstract partial class ViewModelBase : ObservableObject
{
    protected PresentationContext Ui { get; }
    long _factoryId;
    PickerOption? _selectedFactory;
    bool _factoryLocked;
    bool _configuringFactories;
    bool _legacyFactoryMode;
    bool _isBusy, _isLoadingData;
    string _error, _invalidField, _success;
    Func<bool>? _isModified;
    Action? _acceptEdit, _restoreEdit;
    bool _confirmingLeave;
    int _navigationPermits;
    AsyncCommand? _closeCommand;
    bool _readModalOpen;
    Func<Task>? _reloadAfterReadModal;

    protected ViewModelBase(PresentationContext ui)
    {
        _factoryId = ui.Session.ActiveFactoryId;
        // Legacy mode needs both an empty database id and a user with zero grants. With no user
        // the comparison is null == 0, which is false, so the mode stays off.
        _legacyFactoryMode = ui.Session.DatabaseId == Guid.Empty && ui.Session.User?.FactoryGrants.Length == 0;
        Factories = new ObservableCollection<PickerOption>();
        _error = "";
        _success = "";
        Ui = ui;
    }

    protected long? PermissionFactoryId => PermissionFactory(FactoryId);
    /// <summary>
    /// Null means no factory scope: always in legacy mode, and for zero (all factories) or negative
    /// ids.
    /// </summary>
    protected long? PermissionFactory(long factoryId) =>
        _legacyFactoryMode || factoryId <= 0 ? null : factoryId;

    /// <summary>Effective Company filter. Positive values are Factory IDs; zero means all authorized Factories.</summary>
    public long FactoryId
    {
        get => _factoryId;
        set { if (Set(ref _factoryId, value)) { Changed(nameof(FactoryName)); } }
    }
    /// <summary>User-facing Company phrase; never append “Nhà máy”.</summary>
    public string FactoryName => FactoryId switch { 1 => "Xưởng 1", 5 => "Xưởng 5", _ => "Tất cả xưởng" };
    /// <summary>Authorized, Activated Company picker; only complete multi-Factory datasets prepend “Tất cả xưởng”.</summary>
    public ObservableCollection<PickerOption> Factories { get; }
    /// <summary>
    /// Company selection shared by every operational screen.
    /// </summary>
    public virtual PickerOption? SelectedFactory
    {
        get => _selectedFactory;
        set
        {
            // Assignments are ignored while ConfigureFactories rebuilds the list, while the picker
            // is locked, busy or has a single option, for values outside Factories, and for the
            // current selection. So OnFactoryChanged runs only for a real user change.
            if (_configuringFactories || !CanChooseFactory || value is null || !Factories.Contains(value) || Equals(_selectedFactory, value)) { return; }
            _selectedFactory = value; FactoryId = value.Id; Changed(nameof(SelectedFactory)); OnFactoryChanged();
        }
    }
    public virtual bool CanChooseFactory =>
        !_factoryLocked && IsReady && Factories.Count > 1;

    /// <summary>Presenter hook invoked only after a different Company has been accepted.</summary>
    protected virtual void OnFactoryChanged() { }

    /// <summary>
    /// &amp;&amp; binds tighter than ||. In legacy mode ids 0 and 1 are always visible. Otherwise
    /// the id must be in the picker and either equal the filter or the filter must be 0.
    /// </summary>
    protected bool FactoryVisible(long id) => _legacyFactoryMode && id is 0 or 1 ||
        Factories.Any(f => f.Id == id) && (FactoryId == 0 || FactoryId == id);

    protected void ConfigureFactories(AppState? state, Core.Navigation.MenuId menu, bool allowAll = true,
        long? fixedId = null, ActionPermission? action = null, string allLabel = "Tất cả xưởng",
        bool allOnlyWhenMultiple = false)
    {
        // Re-resolve the user from the state snapshot; Session.User is only a fallback.
        var user = state?.Users.FirstOrDefault(u => u.Id == Ui.Session.User?.Id) ?? Ui.Session.User;
        // Same legacy rule as the constructor, plus the snapshot must have no factories. This
        // value replaces the constructor's result.
        bool legacy = Ui.Session.DatabaseId == Guid.Empty &&
                      (state is null || state.Factories.Count == 0) &&
                      user?.FactoryGrants.Length == 0;
        _legacyFactoryMode = legacy;
        // An empty snapshot falls back to the static catalog. In legacy mode only factory 1
        // qualifies, and the action check gets no factory id.
        var available = (state?.Factories.Count > 0 ? state.Factories : Core.Rules.FactoryCatalog.CreateFactories())
            .Where(f => f.IsActived && (legacy
                ? f.Id == 1
                : Access.Can(user!, menu, Ui.Session.Platform, f.Id))
                && (action is null || Access.CanPerform(user!, action.Value, Ui.Session.Platform,
                    legacy ? null : f.Id)))
            .Where(f => fixedId is null || f.Id == fixedId)
            .Select(f => new PickerOption(f.Id, f.Name)).ToList();
        // With allOnlyWhenMultiple, two factories give three options with "all" first, while one
        // factory gives just that factory.
        if (allowAll && (!allOnlyWhenMultiple || available.Count > 1)) { available.Insert(0, new PickerOption(0, allLabel)); }
        // A fixed id overrides the current filter and also locks the picker below.
        long selectedId = fixedId ?? FactoryId;
        // Snapshot reloads create equal records. Reconcile by content before
        // assigning SelectedFactory, otherwise the ComboBox clears its selection.
        available = available.Select(option => Factories.FirstOrDefault(existing => existing == option) ?? option).ToList();
        // The flag makes the SelectedFactory setter ignore the ComboBox echoes raised while the
        // collection changes. The finally clears it even if reconciling throws.
        _configuringFactories = true;
        try
        {
            CollectionReconciler.Apply(Factories, available);
            // If the wanted id is gone, the first option is chosen instead. An empty list leaves
            // no selection and FactoryId 0.
            _selectedFactory = Factories.FirstOrDefault(f => f.Id == selectedId) ?? Factories.FirstOrDefault();
            FactoryId = _selectedFactory?.Id ?? 0;
            _factoryLocked = fixedId != null;
        }
        finally { _configuringFactories = false; }
        // Notifications are raised only after the flag is cleared, so bindings read the final
        // state.
        Changed(nameof(SelectedFactory));
        Changed(nameof(CanChooseFactory));
    }

    /// <summary>True after the user changed a value that has not been saved or discarded.</summary>
    public bool HasChanges => _isModified?.Invoke() ?? false;
    // True only while a presenter-owned action may deliberately replace this
    // presentation context (after saving, deleting or discarding its draft).
    public bool AllowsNavigation => _navigationPermits > 0;
    /// <summary>
    /// Single command for every screen's top-right X. Every screen passes the
    /// same change check before letting the shell close or switch workflow.
    /// </summary>
    public AsyncCommand CloseCommand => _closeCommand ??= new AsyncCommand(RequestCloseAsync);
    /// <summary>
    /// Only mobile queues read observations. Other platforms get null and write immediately.
    /// </summary>
    protected Action<Func<Task>>? ReadObservations => Ui.Session.Platform == AppPlatform.Mobile
        ? Ui.QueueReadObservation : null;
    public bool IsBusy { get => _isBusy; private set { if (Set(ref _isBusy, value)) { Changed(nameof(IsReady)); Changed(nameof(CanChooseFactory)); } } }
    public bool IsReady => !IsBusy;
    /// <summary>True only while a workflow-owned data reload is busy; ordinary commands leave existing data visible.</summary>
    public bool IsLoadingData { get => _isLoadingData; private set => Set(ref _isLoadingData, value); }
    public string Error { get => _error; protected set { if (Set(ref _error, value)) { Changed(nameof(HasError)); } } }
    public bool HasError => !string.IsNullOrWhiteSpace(Error);
    /// <summary>Logical identifier of the field that most recently rejected user input; an empty value means no field is flagged.</summary>
    public string InvalidField { get => _invalidField; private set => Set(ref _invalidField, value); }
    public string Success { get => _success; protected set { if (Set(ref _success, value)) { Changed(nameof(HasSuccess)); } } }
    public bool HasSuccess => !string.IsNullOrWhiteSpace(Success);
    public virtual Task LoadAsync() => Task.CompletedTask;
    protected virtual AttendanceWorkflow? OwnedAttendance => null;
    protected virtual IDisposable? BeginTrackingScope(string command) => null;
    protected virtual Task BeforeActionAsync(string command) => Task.CompletedTask;
    protected virtual Task AfterActionAsync(string command, string outcome) => Task.CompletedTask;
    protected void TrackEdits<T>(Func<T> capture, Action<T> restore)
    {
        _acceptEdit = () =>
        {
            var baseline = capture();
            // The default comparer is used, so for a T without value equality any newly captured
            // instance counts as a change. HasChanges stays false until TrackEdits is called.
            _isModified = () => !EqualityComparer<T>.Default.Equals(capture(), baseline);
            _restoreEdit = () => restore(baseline);
            Changed(nameof(HasChanges));
        };
        AcceptChanges();
    }

    /// <summary>Captures the current form as unmodified; call after successful load or save.</summary>
    protected void AcceptChanges() => _acceptEdit?.Invoke();
    /// <summary>Restores the last captured value baseline.</summary>
    public void DiscardChanges()
    {
        _restoreEdit?.Invoke();
        Changed(nameof(HasChanges));
    }

    protected Task<bool> ConfirmSaveAsync(string? message = null) =>
        Ui.Dialogs.ConfirmAsync("Xác nhận lưu thay đổi", message ?? "Bạn có muốn lưu các thay đổi này không?", "Lưu thay đổi");
    protected virtual Task<bool> ConfirmDiscardAsync() => Ui.Dialogs.ConfirmAsync("Hủy bỏ thay đổi",
        "Dữ liệu đã thay đổi nhưng chưa được lưu. Bạn có muốn hủy bỏ thay đổi và rời màn hình?",
        "Hủy bỏ thay đổi");
    /// <summary>Applies the common unsaved-change rule before a presentation context is left.</summary>
    public async Task<bool> ConfirmLeaveAsync()
    {
        // Delete/Save/Discard actions own this presentation context first; do
        // not add a competing modal while it is about to close deliberately.
        if (AllowsNavigation) { return true; }
        // A busy screen or a second close tap during the open dialog is refused, so discard
        // dialogs never stack.
        if (IsBusy || _confirmingLeave) { return false; }
        if (!HasChanges) { return true; }
        _confirmingLeave = true;
        try
        {
            // Declining keeps the screen. Accepting restores the baseline first, so the draft does
            // not survive.
            if (!await ConfirmDiscardAsync()) { return false; }
            DiscardChanges();
            return true;
        }
        finally { _confirmingLeave = false; }
    }

    /// <summary>Common headerbar close action.</summary>
    public async Task RequestCloseAsync()
    {
        if (!await ConfirmLeaveAsync()) { return; }
        // The permit makes any nested ConfirmLeaveAsync raised by this navigation pass at once. A
        // counter rather than a flag lets overlapping navigations each hold their own permit.
        _navigationPermits++;
        try { await Ui.Navigation.BackAsync(); }
        finally { _navigationPermits--; }
    }

    /// <summary>Saves-form completion path: bypass the normal unsaved-change warning,
    /// then close through the same platform-correct navigation as the headerbar.</summary>
    protected async Task CompleteEditAsync()
    {
        // The baseline is re-accepted before leaving, so the saved form no longer reports changes.
        AcceptChanges();
        _navigationPermits++;
        try { await Ui.Navigation.BackAsync(); }
        finally { _navigationPermits--; }
    }
    /// <summary>Records page-open intent.</summary>
    public async Task TrackPageAsync(PageRequest page, string title, bool deferReadObservations = false)
    {
        Task priorFlush = Task.CompletedTask;
        // The attendance workflow owned by this screen is left running. Only another screen's
        // workflow is abandoned and flushed.
        if (Ui.Session.ActiveAttendance is { } active && active != OwnedAttendance)
        {
            // A screen refresh or navigation completes the prior batch with
            // its own read logs; never co-batch the two business operations.
            active.Abandon("Rời màn hình chấm công");
            priorFlush = active.FlushAsync();
        }
        var audit = Ui.Audit;
        // With no audit sink the prior batch is still awaited before returning.
        if (audit is null) { await priorFlush; return; }
        Ui.Session.BeginAction("navigation.open", true);
        var source = new ClientDiagnosticContext(Ui.Session, Ui.Device,
            page.FactoryId > 0 ? page.FactoryId : FactoryId);
        var entry = new AuditEntry(Guid.NewGuid(),
            Ui.Clock.Now, source.UserId, "navigation.open", $"Mở {title}", source.Device, true, "{}", "{}", source.CorrelationId)
        {
            FactoryId = source.FactoryId,
            SourceDatabaseId = source.DatabaseId, ServerSessionId = source.ServerSessionId,
            Application = source.Application, UserName = source.UserName,
            AccountName = source.AccountName,
            SessionId = source.SessionId, AppSessionId = source.AppSessionId,
            EntityType = page.Kind.ToString(), EntityId = page.Id
        };
        // Deferred path: the write is queued, and inside it the prior flush is awaited first. This
        // keeps the order prior batch, then page view.
        if (deferReadObservations && Ui.QueueReadObservation is { } observations)
        {
            observations(async () =>
            {
                // Keep the prior batch complete, then record the page view.
                await priorFlush.ConfigureAwait(false);
                await audit.WriteAsync(entry).ConfigureAwait(false);
            });
        }
        else
        {
            await priorFlush;
            // Audit failures are swallowed here and never reach the caller.
            await ObserveAsync(() => audit.WriteAsync(entry));
        }
    }

    /// <summary>Session-level connection probe.</summary>
    public AsyncCommand CheckConnectionCommand => Command(async () =>
    {
        bool connected = await Ui.Internet.IsAvailableAsync();
        if (connected) { Success = "Kết nối Internet bình thường."; } else { Error = "Hãy kiểm tra lại kết nối mạng!"; }
        await Ui.Dialogs.AlertAsync("Kiểm tra kết nối Internet", connected ? "Kết nối Internet bình thường." : "Hãy kiểm tra lại kết nối mạng!");
    });

    /// <summary>
    /// CallerMemberName supplies the property name, such as "SaveCommand". This is the key
    /// TrackCommandAsync maps.
    /// </summary>
    protected AsyncCommand Command(Func<Task> action, [CallerMemberName] string name = "") =>
        new(() => RunAsync(action, name));

    /// <summary>
    /// Read observations are deferred only on mobile, matching ReadObservations.
    /// </summary>
    protected AsyncCommand ReadCommand(Func<Task> action, [CallerMemberName] string name = "") =>
        new(() => RunAsync(action, name, deferReadObservations: Ui.Session.Platform == AppPlatform.Mobile));

    /// <summary>
    /// Web read-only modal: its viewing audit joins the current read flush,
    /// while an unmodified close does no second network round trip.
    /// </summary>
    protected AsyncCommand ReadModalCommand(Func<Task> show, [CallerMemberName] string name = "") =>
        ReadCommand(async () =>
        {
            // The owner is captured before the modal opens. A deferred reload is skipped if the
            // session or device changed meanwhile, or if the account became blocked.
            var owner = new ClientDiagnosticContext(Ui.Session, Ui.Device, FactoryId);
            _readModalOpen = true;
            try
            {
                await show();
                // Apply data changes after the modal relinquishes its busy
                // scope. Reloading while it is closing can overlap presentation
                // invalidation with the native Rows collection handoff.
                if (_reloadAfterReadModal is { } deferred
                    && owner.MatchesOwner(Ui.Session, Ui.Device) && !Ui.Session.AccountBlocked)
                {
                    await deferred();
                }
            }
            finally { _reloadAfterReadModal = null; _readModalOpen = false; }
        }, name);

    /// <summary>
    /// Schedules module data refresh for after a completed read-only modal.
    /// A second in-modal data scope would compete with the close transition;
    /// action commands keep their normal immediate intent-log behavior.
    /// </summary>
    protected Task ReloadAfterReadModalAsync(Func<Task> reload)
    {
        // Outside a read modal the reload runs at once, with its read observations deferred.
        if (!_readModalOpen)
        { return RunAsync(reload, deferReadObservations: true); }
        // Only the last reload scheduled during the modal is kept.
        _reloadAfterReadModal = reload;
        return Task.CompletedTask;
    }

    protected AsyncCommand ActionCommand(Action action, [CallerMemberName] string name = "") =>
        Command(() =>
        {
            action();
            return Task.CompletedTask;
        }, name);

    async Task TrackCommandAsync(string command, string result, bool success,
        long duration, ClientDiagnosticContext source,
        Action<Func<Task>>? observations)
    {
        if (Ui.Audit is null) { return; }
        // Unknown command names are logged as-is.
        string action = command switch
        {
            "SaveCommand" => "Lưu dữ liệu", "DeleteCommand" => "Xóa dữ liệu",
            "AddCommand" => "Thêm mới", "EditCommand" => "Mở chỉnh sửa",
            "PartsCommand" => "Chọn bộ phận", "LogoutCommand" => "Đăng xuất",
            "ApplyCommand" => "Lọc dữ liệu", "MoreCommand" => "Xem thêm",
            "ExportAuditCommand" => "Xuất nhật ký", "ExportIssuesCommand" => "Xuất báo cáo lỗi",
            "ExportCommand" => "Xuất file", _ => command
        };
        var entry = new AuditEntry(Guid.NewGuid(), Ui.Clock.Now, source.UserId, "ui.action",
            $"{result} · {action} · {GetType().Name}", source.Device, success, "{}", "{}",
            source.CorrelationId)
        {
            FactoryId = source.FactoryId,
            SourceDatabaseId = source.DatabaseId, ServerSessionId = source.ServerSessionId,
            Application = source.Application, UserName = source.UserName,
            AccountName = source.AccountName,
            SessionId = source.SessionId, AppSessionId = source.AppSessionId,
            DurationMs = duration
        };
        await ObserveReadAsync(() => Ui.Audit.WriteAsync(entry), observations);
    }

    protected async Task<string> ExportTableAsync(TableExportDocument document, string countText)
    {
        if (Ui.TableExport is null) { throw new ValidationException("Xuất bảng dữ liệu chưa được hỗ trợ trên thiết bị này."); }
        var path = await Ui.TableExport.SaveAsync(document);
        // A null path is treated as a user cancel, so no success message is set.
        if (path is null) { throw new OperationCanceledException(); }
        Success = $"Đã xuất {countText}. Tệp: {path}";
        return path;
    }

    static Task ObserveReadAsync(Func<Task> observation, Action<Func<Task>>? observations)
    {
        if (observations is null) { return ObserveAsync(observation); }
        observations(observation);
        return Task.CompletedTask;
    }

    static async Task ObserveAsync(Func<Task> observation)
    {
        // Audit/issue writes must not hide or convert the user's original result.
        try { await observation(); } catch (Exception) { }
    }
}
