/*
 * Lists attendance receipts for one menu over a chosen date range and also serves daily production
 * reports, receipt creation and pending-delete checks for the same view. LoadResultsAsync reads
 * the range through the service and builds rows off the UI thread, reusing unchanged rows from the
 * previous load; Filter then narrows them by factory and search text into Rows. The user edits
 * From/To freely, but the applied range only changes on a successful load. Async work captures
 * ProductionOwner (user, server session, database, device) and, for loads, _snapshotGeneration
 * before awaiting and compares them afterwards. A mismatch means the result belongs to another
 * session or was invalidated, so it is dropped or rejected.
 */
using System.Collections.ObjectModel;
using CymeLio.Application;
using CymeLio.Core.Models;
using CymeLio.Application.Services;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;

namespace CymeLio.Presentation.Modules;

/// <summary>
/// Every reload or filter change ends in Filter, which is the only place Rows, the total and the
/// count text are recomputed.
/// </summary>
public sealed class AttendanceHistoryViewModel : ViewModelBase
{
    private readonly MenuId _menu;
    private readonly AttendanceHistoryService _service;
    /// <summary>
    /// Rows of the last successful load for the whole range and all factories, before the factory
    /// and search filter is applied.
    /// </summary>
    private AttendanceHistoryRow[] _records;
    private decimal _total;
    /// <summary>
    /// Date part of the range the current _records were loaded for; HasPendingDates compares it
    /// with the editable From/To.
    /// </summary>
    private DateTime? _appliedFrom;
    private DateTime? _appliedTo;
    private bool _loaded;
    private bool _loading;
    private bool _loadFailed;
    private DateTime? _loadedAt;
    /// <summary>
    /// User record from the loaded state that matches the session user, or the session user itself;
    /// create and delete checks require both it and the live session user to hold the permission.
    /// </summary>
    private AppUser? _readActor;
    private RemoteCall[] _pendingDeletes;
    /// <summary>
    /// Owner the pending deletes were read under; PendingDeletes returns nothing once the current
    /// owner differs.
    /// </summary>
    private (long? User, Guid Server, Guid Database, string Device) _pendingDeletesOwner;
    /// <summary>
    /// Incremented by each pending-delete read so that an older read still running sees it is stale
    /// and discards its result.
    /// </summary>
    private long _pendingDeleteRead;
    private string _pendingDeletesError;
    private AttendanceHistorySnapshot? _snapshot;
    private (long? User, Guid Server, Guid Database, string Device) _snapshotOwner;
    /// <summary>
    /// Bumped to invalidate the snapshot; loads and pending-delete reads started under an older
    /// value abandon their results.
    /// </summary>
    private long _snapshotGeneration;
    /// <summary>
    /// From and To both start at today's date from the injected clock; nothing is loaded until
    /// LoadAsync or EnsureLoadedAsync runs.
    /// </summary>
    public AttendanceHistoryViewModel(MenuId menu, AttendanceHistoryService service, PresentationContext ui) : base(ui)
    { this._menu = menu; this._service = service; this._from = ui.Clock.Now.Date; this._to = ui.Clock.Now.Date; this._search = ""; this._records = []; this._pendingDeletes = []; this._pendingDeletesError = ""; this.Rows = []; }

    public MenuId Menu => _menu;
    /// <summary>
    /// The factory name is appended only when the factory list has exactly one entry and a positive
    /// factory is selected.
    /// </summary>
    public string Title => "Chấm công " + MenuCatalog.Get(_menu).Title + (Factories.Count == 1 && FactoryId > 0L ? " · " + FactoryName : "");
    /// <summary>
    /// Entries with Id 0 are not counted, so the picker shows only when at least two real factories
    /// exist.
    /// </summary>
    public bool ShowFactories => Factories.Count(f => f.Id > 0L) > 1;
    public DateTime BusinessToday => Ui.Clock.Now.Date;
    public (long? User, Guid Server, Guid Database, string Device) ProductionOwner =>
        (Ui.Session.User?.Id,
         Ui.Session.ServerSessionId,
         Ui.Session.DatabaseId,
         Ui.Device.Get().DeviceId);

    /// <summary>
    /// Real factories the service lets this menu read, plus an extra combined option with Id 0 when
    /// exactly two are readable and scope 0 is also readable; e.g. factories 1 and 5 readable with
    /// scope 0 allowed yields three options.
    /// </summary>
    public PickerOption[] ProductionFactories()
    {
        PickerOption[] factories = [.. Factories.Where(f => f.Id > 0L && _service.CanReadProduction(_menu, f.Id))];
        return factories.Length == 2 && _service.CanReadProduction(_menu, 0L)
            ? [.. factories, new PickerOption(0L, "Cả hai xưởng")] : factories;
    }

    /// <summary>
    /// A blocked account can read nothing; otherwise the factory, including 0 for the combined
    /// scope, must be one of the offered options.
    /// </summary>
    private bool CanReadProductionScope(long factory) =>
        !Ui.Session.AccountBlocked &&
        ProductionFactories().Any(option => option.Id == factory);

    public async Task<Application.Reporting.DailyProduction> ReadProductionAsync(long factory, DateOnly day)
    {
        (long? User, Guid Server, Guid Database, string Device) = ProductionOwner;
        // Checked before the read so no request goes out for a changed scope.
        if (User != Ui.Session.User?.Id || Server != Ui.Session.ServerSessionId ||
            Database != Ui.Session.DatabaseId || Device != Ui.Device.Get().DeviceId ||
            !CanReadProductionScope(factory))
            throw new PermissionException("Phạm vi xem sản lượng đã thay đổi.");
        var report = await _service.ProductionAsync(_menu, factory, day);
        // Checked again after the await, because the session or permissions may have changed while
        // the report was loading.
        if (User != Ui.Session.User?.Id || Server != Ui.Session.ServerSessionId ||
            Database != Ui.Session.DatabaseId || Device != Ui.Device.Get().DeviceId ||
            !CanReadProductionScope(factory))
            throw new PermissionException("Phạm vi xem sản lượng đã thay đổi.");
        return report;
    }

    public Task<string> ExportProductionAsync(Application.Reporting.DailyProduction report)
    {
        // A report with no factory is treated as the combined scope 0.
        if (report.Menu != _menu || !CanReadProductionScope(report.FactoryId ?? 0L))
            throw new PermissionException("Phạm vi xuất sản lượng đã thay đổi.");
        return ExportTableAsync(report.ToExcel(), report.Products.Length + " sản phẩm");
    }

    public bool CanCreateX1 => CanCreateAt(1L);
    public bool CanCreateX5 => CanCreateAt(5L);
    public AsyncCommand CreateX1Command => Command(() => CreateAsync(1L), nameof(CreateX1Command));
    public AsyncCommand CreateX5Command => Command(() => CreateAsync(5L), nameof(CreateX5Command));

    /// <summary>
    /// Creation needs the creation dialog, a successful load without failure, a selected factory of
    /// 0 or the target factory (or both actors admin), the factory in the list, menu access and the
    /// create permission for both the read actor and the session user.
    /// </summary>
    private bool CanCreateAt(long factory) => Ui.AttendanceCreation != null && _loaded && !HasLoadFailure &&
        (FactoryId == 0L || FactoryId == factory || (_readActor?.IsAdmin == true && Ui.Session.User?.IsAdmin == true)) &&
        Factories.Any(f => f.Id == factory) &&
        Access.Can(Ui.Session.User, _menu, AppPlatform.Wpf, factory) &&
        Access.CanPerform(_readActor, ActionPermission.CreateWpfAttendance, AppPlatform.Wpf, factory) &&
        Access.CanPerform(Ui.Session.User, ActionPermission.CreateWpfAttendance, AppPlatform.Wpf, factory);

    private async Task CreateAsync(long factory)
    {
        // Captured before the dialog opens, because the user may switch session while it is shown.
        var owner = (Ui.Session.ServerSessionId, Ui.Session.User?.Id, Ui.Session.DatabaseId);
        if (!CanCreateAt(factory) || Ui.AttendanceCreation == null)
            throw new PermissionException("Bạn không có quyền tạo chấm công tại xưởng này.");
        AttendanceResult? created;
        // The factory scope stays active only while the dialog runs.
        using (Ui.Session.UseFactory(factory))
            created = await Ui.AttendanceCreation.ShowAsync(_menu, factory);
        // A cancelled dialog or a changed session leaves the view untouched.
        if (created == null || owner != (Ui.Session.ServerSessionId, Ui.Session.User?.Id, Ui.Session.DatabaseId)) return;
        Success = $"Đã lưu ngày {created.Date:dd/MM/yyyy} · Phiếu {string.Join(", ", created.WorkDataIds)} · {Display.Money(created.Total)}";
        // Reloads the already applied range rather than unapplied edits to From/To; those are used
        // only before the first load.
        await RefreshRangeAsync(_appliedFrom ?? From, _appliedTo ?? To);
    }

    private DateTime? _from;
    /// <summary>
    /// Changing a date only flags pending dates; the list is not reloaded until a command applies
    /// it.
    /// </summary>
    public DateTime? From { get => _from; set { if (Set(ref _from, value)) Changed(nameof(HasPendingDates)); } }
    private DateTime? _to;
    public DateTime? To { get => _to; set { if (Set(ref _to, value)) Changed(nameof(HasPendingDates)); } }
    private string _search;
    /// <summary>
    /// Search is applied locally through Filter, with no server read.
    /// </summary>
    public string Search { get => _search; set { if (Set(ref _search, value)) Filter(); } }
    public ObservableCollection<AttendanceHistoryRow> Rows { get; }
    public string CountText => Rows.Count.ToString("N0", Display.Vietnam) + " phiếu cá nhân";
    public string Total => Display.Money(_total);
    public bool IsEmpty => _loaded && !IsLoading && !HasLoadFailure && Rows.Count == 0;
    public bool IsLoading => _loading;
    public bool HasLoadFailure => _loadFailed;
    /// <summary>
    /// Compares only date parts; the applied dates are stored as dates in LoadResultsAsync.
    /// </summary>
    public bool HasPendingDates => _loaded && (From?.Date != _appliedFrom || To?.Date != _appliedTo);
    public bool HasResults => _loaded;
    public bool CanExport => _loaded && !HasLoadFailure && Rows.Count > 0;
    public PendingAttendanceDelete[] PendingDeletes
    {
        get
        {
            // Entries are rebuilt on each read, and each one carries a command that verifies that
            // single request.
            var current = ProductionOwner;
            return _pendingDeletesOwner == current
                ? [.. _pendingDeletes.Where(request => FactoryVisible(request.FactoryId)).Select(request =>
                    new PendingAttendanceDelete(
                        $"Xưởng {request.FactoryId} · Đang xác minh xóa {DeleteTarget(request)}. Yêu cầu đã được giữ trên máy.",
                        Command(() => VerifyDeleteAsync(request), nameof(PendingDeletes))))]
                : [];
        }
    }
    public string PendingDeletesError { get => _pendingDeletesError; private set => Set(ref _pendingDeletesError, value); }

    /// <summary>
    /// Only the group-delete operation is labelled as a group; any other operation is labelled as a
    /// receipt.
    /// </summary>
    internal static string DeleteTarget(RemoteCall request) =>
        (request.Operation == "attendance.group.delete" ? "nhóm #" : "phiếu #") + request.Id;

    private async Task VerifyDeleteAsync(RemoteCall request)
    {
        var owner = ProductionOwner;
        // The request must still be in the list read under this same owner and its factory must
        // still be visible.
        if (owner != _pendingDeletesOwner ||
            !_pendingDeletes.Contains(request) || !FactoryVisible(request.FactoryId))
            throw new PermissionException("Phạm vi xác minh yêu cầu xóa đã thay đổi.");
        long[] removed;
        try
        {
            using (Ui.Session.UseFactory(request.FactoryId))
                removed = await _service.RetryDeleteAsync(request);
        }
        finally
        {
            // The pending list is reread even when the retry throws, so a request that was
            // resolved or failed is shown correctly.
            if (owner == ProductionOwner && !Ui.Session.AccountBlocked)
                await RefreshPendingDeletesAsync();
        }
        // Deleted ids are applied only if the session is unchanged and the account is not blocked
        // after both awaits.
        if (owner != ProductionOwner || Ui.Session.AccountBlocked) return;
        ApplyDeletedReceipts(removed);
        Success = $"Đã xác nhận xóa {removed.Length} phiếu tại Xưởng {request.FactoryId}.";
    }

    /// <summary>
    /// Reads at most one pending delete request per factory for factories 1 and 5. With background
    /// true, failures are reported through the issue queue instead of thrown.
    /// </summary>
    private async Task RefreshPendingDeletesAsync(bool background = false)
    {
        var owner = ProductionOwner;
        long generation = _snapshotGeneration;
        long read = ++_pendingDeleteRead;
        // Current holds only while this is the newest read, the snapshot generation is unchanged,
        // the owner matches and the account is not blocked.
        bool Current() => read == _pendingDeleteRead && generation == _snapshotGeneration &&
            owner == ProductionOwner && !Ui.Session.AccountBlocked;
        try
        {
            var requests = new List<RemoteCall>();
            foreach (var factory in Factories.Where(factory => factory.Id is 1L or 5L).ToArray())
            {
                if (!Current()) return;
                // A factory is skipped when either the session user or the read actor has zero
                // allowed delete days there.
                if (AttendanceDeletion.AllowedDays(Ui.Session.User, AppPlatform.Wpf, factory.Id) == 0 ||
                    AttendanceDeletion.AllowedDays(_readActor, AppPlatform.Wpf, factory.Id) == 0)
                    continue;
                // The factory scope is disposed at the end of each loop iteration, before the next
                // factory is read.
                using var _ = Ui.Session.UseFactory(factory.Id);
                var pending = await Task.Run(() => _service.PendingDeleteAsync(_menu));
                if (pending != null) requests.Add(pending);
            }
            if (!Current()) return;
            PendingDeletesError = "";
            // The owner is stored before the list so the PendingDeletes getter matches it when
            // notified.
            _pendingDeletesOwner = owner;
            SetPendingDeletes(requests.ToArray());
        }
        catch (Exception error) when (background)
        {
            if (!Current()) return;
            // A failed background read clears the list and shows an error rather than leaving
            // requests read under an older state.
            SetPendingDeletes([]);
            PendingDeletesError = "Chưa đọc được yêu cầu xóa đang chờ. Tải lại để xác minh.";
            var issue = ClientIssues.Create(error, GetType().Name + ".PendingDeletes",
                new(Ui.Session, Ui.Device, FactoryId), Ui.Clock);
            Ui.QueueReadObservation?.Invoke(() => Ui.Issues.WriteAsync(issue));
        }
    }

    private void SetPendingDeletes(RemoteCall[] requests)
    {
        _pendingDeletes = requests;
        Changed(nameof(PendingDeletes));
    }

    public string AppliedRange { get
        {
            // Empty until a load has succeeded; InvalidateResults clears _loadedAt again.
            if (_loadedAt is not DateTime loadedAt) return "";
            return $"{FactoryName} · {MenuCatalog.Get(_menu).Title} · {_appliedFrom:dd/MM/yyyy} – {_appliedTo:dd/MM/yyyy} · Tải lúc {loadedAt:HH:mm dd/MM}";
        } }
    /// <summary>
    /// The failure text differs depending on whether earlier results are still shown.
    /// </summary>
    public string LoadFailureText => _loaded
        ? "Chưa làm mới được. Đang hiển thị kết quả đã tải."
        : "Chưa tải được danh sách chấm công.";
    public AsyncCommand ApplyCommand => ReadCommand(RefreshAsync, nameof(ApplyCommand));
    public AsyncCommand ExportCommand => Command(async () =>
    {
        // Export requires shown rows and an applied range.
        if (Rows.Count == 0 || _appliedFrom == null || _appliedTo == null)
            throw new ValidationException("Không có phiếu chấm công để xuất. Hãy điều chỉnh bộ lọc.");
        if (HasLoadFailure) throw new ValidationException("Làm mới dữ liệu thành công trước khi xuất Excel.");
        var shown = Rows.ToArray();
        var scope = (ProductionOwner, FactoryId, _appliedFrom.Value, _appliedTo.Value, Search);
        // Reloads the applied range right before export, calling LoadResultsAsync directly so
        // IsLoading is not raised and pending deletes are not reread. Permission, cancellation and
        // conflict errors clear the results; other errors keep the old rows but mark the load as
        // failed.
        try { await LoadResultsAsync(scope.Item3, scope.Item4); }
        catch (Exception error) when (error is PermissionException or OperationCanceledException or DataConflictException)
        {
            InvalidateResults();
            throw;
        }
        catch { _loadFailed = true; NotifyLoadState(); throw; }
        var (owner, factory, from, to, search) = scope;
        // Export is refused if the owner, factory, range or search changed during the reload.
        if (owner != ProductionOwner || factory != FactoryId || from != _appliedFrom || to != _appliedTo ||
            search != Search || Ui.Session.AccountBlocked)
            throw new PermissionException("Phạm vi xem đã thay đổi. Kiểm tra lại danh sách trước khi xuất.");
        var rows = Rows.ToArray();
        if (rows.Length == 0) throw new ValidationException("Không còn phiếu trong phạm vi được xuất.");
        // When the reloaded rows differ from what the user saw, counts and totals of both are
        // shown and export continues only on confirmation.
        if (!shown.SequenceEqual(rows) && !await Ui.Dialogs.ConfirmAsync(
            "Dữ liệu xuất Excel đã thay đổi",
            $"{AppliedRange}\n\nĐã xem: {shown.Length} phiếu · {Display.Money(shown.Sum(r => r.Amount))}\n" +
            $"Mới tải: {rows.Length} phiếu · {Display.Money(rows.Sum(r => r.Amount))}\n\nXuất theo dữ liệu mới tải?",
            "Xuất dữ liệu mới"))
            return;
        // Checked again because the session or filters could change while the confirmation dialog
        // was open.
        if (owner != ProductionOwner || factory != FactoryId || from != _appliedFrom || to != _appliedTo ||
            search != Search || Ui.Session.AccountBlocked)
            throw new PermissionException("Phạm vi xem đã thay đổi. Kiểm tra lại danh sách trước khi xuất.");
        await ExportTableAsync(TableExportDocuments.Attendance(_menu, rows, from, to, search, Ui.Clock.Now),
            $"{rows.Length} phiếu chấm công");
    }, nameof(ExportCommand));
    public AsyncCommand ResetFiltersCommand => ReadCommand(async () =>
    { Search = ""; From = Ui.Clock.Now.Date; To = From; await RefreshAsync(); }, nameof(ResetFiltersCommand));
    /// <summary>
    /// Yesterday is one day before the clock's current date.
    /// </summary>
    public AsyncCommand YesterdayCommand => ReadCommand(() => ApplyDayAsync(BusinessToday.AddDays(-1)), nameof(YesterdayCommand));
    public AsyncCommand TodayCommand => ReadCommand(() => ApplyDayAsync(BusinessToday), nameof(TodayCommand));

    private Task ApplyDayAsync(DateTime day)
    {
        From = day; To = day;
        return RefreshAsync();
    }

    public override Task LoadAsync() => RunAsync(RefreshAsync, null, nameof(LoadAsync));
    public Task EnsureLoadedAsync()
    {
        // An already loaded view rereads its applied range only when the service uses scoped
        // reads, otherwise it keeps what it has; an unloaded or failed view does a full load of
        // From/To.
        if (_loaded && !HasLoadFailure) return _service.UsesScopedReads
            ? RunAsync(RefreshAppliedRangeAsync, null, nameof(EnsureLoadedAsync), true)
            : Task.CompletedTask;
        return LoadAsync();
    }

    public Task ReloadAfterDateEditAsync(AttendanceDateResult saved)
    {
        // Invalidating the generation makes any load already in flight throw at its next currency
        // check instead of overwriting this edit.
        _snapshotGeneration++;
        _snapshot = null;
        if (_appliedFrom is DateTime from && _appliedTo is DateTime to)
        {
            var updated = saved.ReceiptIds.ToHashSet();
            var day = saved.Date.ToDateTime(TimeOnly.MinValue);
            // If the new date is inside the applied range, the edited receipts keep their time of
            // day on the new date; otherwise they leave the list. E.g. applied 01–05 and a receipt
            // moved to 07 is removed.
            _records = day >= from && day <= to
                ? _records.Select(row => updated.Contains(row.Id)
                    ? row with { AttendanceTime = day + row.AttendanceTime.TimeOfDay }
                    : row).ToArray()
                : _records.Where(row => !updated.Contains(row.Id)).ToArray();
            Filter();
        }
        // The applied range is then reread through ReloadAfterReadModalAsync.
        return ReloadAfterReadModalAsync(RefreshAppliedRangeAsync);
    }

    private Task RefreshAppliedRangeAsync() => RefreshRangeAsync(_appliedFrom ?? From, _appliedTo ?? To);

    public void ApplyDeletedReceipts(IReadOnlyCollection<long> ids)
    {
        // An empty id set leaves the rows and snapshot untouched.
        if (ids.Count == 0) return;
        var removed = ids.ToHashSet();
        _snapshot?.Remove(removed);
        _records = [.. _records.Where(row => !removed.Contains(row.Id))];
        Filter();
    }

    /// <summary>
    /// Receipt details come from the cached snapshot only while it belongs to the current signed-in
    /// owner, the account is not blocked, the factory is visible and both production and history
    /// reads are permitted.
    /// </summary>
    public bool CanUseReceiptDetails(long factory) =>
        _snapshot != null && _snapshotOwner == ProductionOwner && _snapshotOwner.User.HasValue &&
        !Ui.Session.AccountBlocked && FactoryVisible(factory) && _service.CanReadProduction(_menu, factory) &&
        _service.CanUseHistory(_readActor);

    /// <summary>
    /// Returns null whenever CanUseReceiptDetails fails, so callers never get data from another
    /// session's snapshot.
    /// </summary>
    public AppState? GetReceiptSnapshot(long id, long factory) =>
        CanUseReceiptDetails(factory) && _snapshotOwner.User is long user
            ? _snapshot?.ForReceipt(id, factory, user)
            : null;

    public void ReleaseReceiptDetails()
    {
        // Also invalidates in-flight loads and pending-delete reads, which both compare this
        // generation.
        _snapshotGeneration++;
        _snapshot = null;
        SetPendingDeletes([]);
        PendingDeletesError = "";
    }

    private Task RefreshAsync() => RefreshRangeAsync(From, To);

    private async Task RefreshRangeAsync(DateTime? requestedFrom, DateTime? requestedTo)
    {
        // The failure flag is cleared up front so the loading state shows without an old error.
        _loading = true;
        _loadFailed = false;
        NotifyLoadState();
        try
        {
            await LoadResultsAsync(requestedFrom, requestedTo);
            // Pending deletes are refreshed only on the Wpf platform and without awaiting;
            // background mode keeps its failures from failing this load.
            if (Ui.Session.Platform == AppPlatform.Wpf)
                _ = RefreshPendingDeletesAsync(true);
        }
        catch (Exception error) when (error is PermissionException or ValidationException or OperationCanceledException)
        {
            // Permission, validation and cancellation errors drop all results; any other error
            // keeps the previous rows and only marks the failure.
            InvalidateResults();
            throw;
        }
        catch { _loadFailed = true; throw; }
        finally
        {
            _loading = false;
            NotifyLoadState();
        }
    }

    /// <summary>
    /// Validates the range, reads it for all factories and replaces results only if the session and
    /// generation are unchanged after each await.
    /// </summary>
    private async Task LoadResultsAsync(DateTime? requestedFrom, DateTime? requestedTo)
    {
        if (requestedFrom is not DateTime from || requestedTo is not DateTime to)
            throw new ValidationException("Chọn đầy đủ từ ngày và đến ngày.");
        // A range ending on the last representable date is rejected.
        if (to.Date == DateTime.MaxValue.Date)
            throw new ValidationException("Chọn khoảng ngày chấm công hợp lệ.");
        var fromDate = DateOnly.FromDateTime(from);
        var toDate = DateOnly.FromDateTime(to);
        // An equal start and end date loads a single day.
        if (fromDate > toDate)
            throw new ValidationException("Từ ngày phải trước hoặc bằng đến ngày.");
        // Scope 0 reads every factory; the factory filter is applied locally by Filter.
        using var allFactories = Ui.Session.UseFactory(0L);
        var owner = ProductionOwner;
        long generation = _snapshotGeneration;
        void EnsureCurrent()
        {
            if (generation != _snapshotGeneration || owner != ProductionOwner || Ui.Session.AccountLockMessage != null)
                throw new OperationCanceledException("Phiên xem chấm công đã thay đổi.");
        }
        var state = await _service.LoadRangeAsync(_menu, fromDate, toDate);
        EnsureCurrent();
        var previous = _records;
        var workerHistory = Ui.WorkerAttendanceDialogs;
        // The snapshot and rows are built off the UI thread; the snapshot is skipped when the
        // state has no attendance history.
        var (snapshot, rows) = await Task.Run(() =>
            (state.AttendanceHistory == null ? null : new AttendanceHistorySnapshot(state),
             BuildRows(state, fromDate, toDate, previous, workerHistory)));
        EnsureCurrent();
        _readActor = state.Users.FirstOrDefault(u => u.Id == Ui.Session.User?.Id) ?? Ui.Session.User;
        ConfigureFactories(state, _menu, true, null, null, "Tất cả xưởng", true);
        Changed(nameof(Title));
        Changed(nameof(ShowFactories));
        _records = rows;
        _snapshot = snapshot;
        _snapshotOwner = owner;
        // Only date parts are stored, so HasPendingDates compares dates without time.
        _appliedFrom = from.Date;
        _appliedTo = to.Date;
        _loaded = true;
        _loadedAt = Ui.Clock.Now;
        Filter();
    }

    /// <summary>
    /// Builds rows for active records whose part belongs to the menu's department and whose
    /// attendance date lies within the inclusive range, newest record id first.
    /// </summary>
    private AttendanceHistoryRow[] BuildRows(AppState state, DateOnly fromDate, DateOnly toDate,
        AttendanceHistoryRow[] previousRows, IWorkerAttendanceDialogs? workerHistory)
    {
        var actor = state.Users.FirstOrDefault(u => u.Id == Ui.Session.User?.Id);
        // When this condition holds, Context passes no factory to the history permission check; a
        // missing actor never matches it.
        bool legacy = state.DatabaseId == Guid.Empty && actor?.FactoryGrants.Length == 0;
        long? Context(long factory) => legacy ? null : factory;
        // Worker history is offered only for factories 1 and 5, and not at all without a history
        // dialog service.
        long[] historyFactories = workerHistory == null ? []
            : new[] { 1L, 5L }.Where(factory => WorkerAttendanceService.CanViewHistory(actor, Ui.Session.Platform, Context(factory))).ToArray();
        var partIds = state.Parts.Where(p => p.DepartmentCode == MenuCatalog.Get(_menu).PartCode).Select(p => p.Id).ToHashSet();
        var workers = state.Workers.ToDictionary(w => w.Id); var users = state.Users.ToDictionary(u => u.Id);
        var machines = state.Machines.ToDictionary(m => m.Id, m => m.Name); var serials = state.Serials.ToDictionary(s => s.Id, s => s.Name);
        var previous = previousRows.ToDictionary(r => r.Id);
        return state.WorkData.Where(r => r.IsActive && partIds.Contains(r.PartId) &&
                r.AttendanceDate() >= fromDate && r.AttendanceDate() <= toDate)
            .OrderByDescending(r => r.Id).Select(r =>
            {
                // A missing worker shows a placeholder with its id and "?" initials; a missing
                // creator shows an empty name.
                workers.TryGetValue(r.WorkerId, out var worker); users.TryGetValue(r.CreatedByUserId, out var creator);
                var row = new AttendanceHistoryRow(r.Id, worker?.FullName ?? "Công nhân #" + r.WorkerId, worker?.Code ?? "",
                    worker?.Initials ?? "?", r.AttendanceTime(), r.CreatedDateTime, creator?.FullName ?? "",
                    EquipmentText(machines.GetValueOrDefault(r.MachineId), serials.GetValueOrDefault(r.SerialId)),
                    WageAmounts.WholeDong(r.TotalPrice), r.Done, ReadModalCommand(() => Ui.Navigation.OpenAsync(new(PageKind.AttendanceHistoryDetail, r.Id,
                        _menu, FactoryId: r.FactoryId)), nameof(BuildRows)))
                {
                    FactoryId = r.FactoryId, WorkerId = r.WorkerId, PartId = r.PartId, CreatorId = r.CreatedByUserId,
                    MachineId = r.MachineId, SerialId = r.SerialId, WorkGroupDataId = r.WorkGroupDataId, PayrollStatus = r.Status,
                    HistoryCommand = workerHistory == null || !historyFactories.Contains(r.FactoryId) ? null
                        : ReadModalCommand(async () =>
                        {
                            if (Ui.Session.AccountBlocked || !FactoryVisible(r.FactoryId) ||
                                !WorkerAttendanceService.CanViewHistory(Ui.Session.User, Ui.Session.Platform, Context(r.FactoryId)))
                                throw new PermissionException("Bạn không có quyền xem lịch sử chấm công tại xưởng này.");
                            using var _ = Ui.Session.UseFactory(r.FactoryId);
                            await workerHistory.ShowAsync(r.WorkerId);
                        }, nameof(BuildRows))
                };
                // An unchanged row is returned as the earlier instance, compared without its
                // commands, so the reconciler keeps the existing object and its commands.
                return previous.TryGetValue(row.Id, out var old) && row.CanViewHistory == old.CanViewHistory &&
                    row with { OpenCommand = old.OpenCommand, HistoryCommand = old.HistoryCommand } == old
                    ? old : row;
            }).ToArray();
    }
    /// <summary>
    /// Clears everything a load produced, including factories, snapshot and pending deletes, and
    /// leaves the view in the failed state.
    /// </summary>
    private void InvalidateResults()
    {
        ReleaseReceiptDetails();
        _loaded = false;
        _loadedAt = null;
        _loadFailed = true;
        _records = [];
        _readActor = null;
        Factories.Clear();
        Changed(nameof(Title));
        Changed(nameof(ShowFactories));
        Filter();
        NotifyLoadState();
    }

    private void NotifyLoadState()
    {
        Changed(nameof(CanCreateX1)); Changed(nameof(CanCreateX5)); Changed(nameof(IsLoading)); Changed(nameof(IsEmpty));
        Changed(nameof(HasLoadFailure)); Changed(nameof(HasPendingDates)); Changed(nameof(HasResults));
        Changed(nameof(CanExport)); Changed(nameof(AppliedRange)); Changed(nameof(LoadFailureText));
    }
    /// <summary>
    /// Machine and serial are looked up by id; a missing entry contributes no name.
    /// </summary>
    internal static string EquipmentText(AppState state, WorkData record) =>
        EquipmentText(
            state.Machines.FirstOrDefault(item => item.Id == record.MachineId)?.Name,
            state.Serials.FirstOrDefault(item => item.Id == record.SerialId)?.Name);

    /// <summary>
    /// Machine "M" with serial "S" gives "M · S"; only one of them gives that name alone; neither
    /// gives an empty string.
    /// </summary>
    private static string EquipmentText(string? machine, string? serial)
    {
        if (!string.IsNullOrWhiteSpace(machine)) return string.IsNullOrWhiteSpace(serial) ? machine : machine + " · " + serial;
        return string.IsNullOrWhiteSpace(serial) ? "" : serial;
    }

    /// <summary>
    /// A factory change only refilters the loaded rows and refreshes dependent properties; no data
    /// is reread.
    /// </summary>
    protected override void OnFactoryChanged() { Filter(); Changed(nameof(AppliedRange)); Changed(nameof(PendingDeletes)); Changed(nameof(CanCreateX1)); Changed(nameof(CanCreateX5)); }
    private void Filter()
    {
        var search = Search; var empty = string.IsNullOrWhiteSpace(search);
        // A row is kept when its factory is visible and, if search text is given, the text matches
        // its id, worker name, code, reference, creator or equipment.
        var shown = _records.Where(r => FactoryVisible(r.FactoryId) &&
            (empty || Display.Matches($"{r.IdText} {r.WorkerName} {r.WorkerCode} {r.Reference} {r.Creator} {r.Equipment}", search))).ToArray();
        // The total covers only the rows currently shown.
        _total = shown.Sum(r => r.Amount);
        // Rows is updated in place rather than replaced, so bindings keep the same collection.
        CollectionReconciler.Apply(Rows, shown);
        Changed(nameof(CountText)); Changed(nameof(Total)); Changed(nameof(IsEmpty));
        Changed(nameof(CanExport));
    }
}
