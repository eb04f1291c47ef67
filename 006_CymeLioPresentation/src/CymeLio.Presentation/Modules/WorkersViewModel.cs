/*
 * Backs the worker register screen and a read-only worker detail screen. WorkersViewModel loads
 * the whole state through WorkerService and keeps one reusable ListRow per worker id. Whenever
 * search, part, inactive toggle, sort or factory scope change, it rebuilds the visible Rows from
 * _state.Workers, and CollectionReconciler applies each new sequence to the bound collections.
 * ApplySavedWorker patches one saved worker into the cached state without a reload. The _updating
 * flag silences Filter while several inputs change together, so a refresh ends in one filter pass.
 * WorkerDetailViewModel loads the same state, picks one worker by id and records the view.
 */
using System.Collections.ObjectModel;
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;

namespace CymeLio.Presentation.Modules;

/// <summary>Worker register with search, part filter,
/// inactive toggle and lazy cached list.</summary>
public sealed class WorkersViewModel : ViewModelBase
{
    readonly WorkerService _service;
    /// <summary>
    /// Rows are created once per worker id and then updated in place, so Filter maps workers onto
    /// the same row instances on every pass.
    /// </summary>
    readonly Dictionary<long, ListRow> _rowsById = new();
    AppState? _state;
    /// <summary>
    /// Rebuilt on each refresh before rows are updated, because UpdateRow reads department names
    /// from it.
    /// </summary>
    Dictionary<long, Part> _partsById = new();
    string _search = "";
    PickerOption? _part;
    bool _includeInactive;
    int _sortIndex;
    DateTime? _loadedAt;
    /// <summary>
    /// True while RefreshAsync or OnFactoryChanged assigns state; Filter returns early until it is
    /// cleared.
    /// </summary>
    bool _updating;

    public WorkersViewModel(WorkerService service, PresentationContext ui) : base(ui)
    {
        _service = service;
        Rows = new ObservableCollection<ListRow>();
        Parts = new ObservableCollection<PickerOption>();
    }

    public bool IsLoaded => _state is not null;
    public int LoadedCount => _rowsById.Count;
    /// <summary>
    /// Counts every cached row in a visible factory, not just the rows that pass the current
    /// filter.
    /// </summary>
    public int FactoryCount => _rowsById.Values.Count(row => FactoryVisible(row.FactoryId));
    public string CacheStatus => _loadedAt is { } loaded
        ? $"Đã tải lúc {loaded:HH:mm dd/MM}"
        : "Chưa tải danh sách công nhân";
    public AppState? EditorSnapshot => _state;
    public ObservableCollection<ListRow> Rows { get; }
    public ObservableCollection<PickerOption> Parts { get; }
    public string Search { get => _search; set { if (Set(ref _search, value)) Filter(); } }
    public PickerOption? SelectedPart { get => _part; set { if (Set(ref _part, value)) Filter(); } }

    public bool IncludeInactive
    {
        get => _includeInactive;
        set { if (Set(ref _includeInactive, value)) Filter(); }
    }

    /// <summary>
    /// The value is clamped before comparison; for example setting 7 stores 2, and if 2 was already
    /// stored, Set reports no change and Filter is skipped.
    /// </summary>
    public int SortIndex { get => _sortIndex; set { if (Set(ref _sortIndex, Math.Clamp(value, 0, 2))) Filter(); } }
    public string CountText => Rows.Count + " công nhân";
    public bool IsEmpty => Rows.Count == 0;
    /// <summary>
    /// Looks up the session user among the loaded users; before the first load the actor passed in
    /// is null.
    /// </summary>
    public bool CanAdd => Access.CanPerform(_state?.Users.FirstOrDefault(user =>
        user.Id == Ui.Session.User?.Id), ActionPermission.CreateWorker,
        Ui.Session.Platform, PermissionFactoryId);

    public AsyncCommand AddCommand => ReadCommand(async () =>
    {
        // Checked again when the command runs, so invoking it without permission raises this error
        // instead of navigating.
        if (!CanAdd) throw new PermissionException("Bạn không có quyền thêm công nhân.");
        await Ui.Navigation.OpenAsync(new(PageKind.WorkerEdit, Menu: MenuId.Workers,
            FactoryId: FactoryId));
    });

    public AsyncCommand ExportCommand => Command(async () =>
    {
        // Access is validated before the empty check, so a denied user gets the access error even
        // with no rows.
        await _service.ValidateAccessAsync();
        if (_state is null || Rows.Count == 0)
            throw new ValidationException("Không có công nhân để xuất. Hãy điều chỉnh bộ lọc.");
        // One snapshot of the current filtered rows, in display order, feeds both the document and
        // the count caption.
        var data = Rows.ToArray();
        await ExportTableAsync(TableExportDocuments.Workers(_state, data, Search,
            SelectedPart?.Name ?? "Tất cả bộ phận", IncludeInactive, Ui.Clock.Now),
            data.Length + " công nhân");
    });
    /// <summary>
    /// Each setter runs its own Filter pass; the first part option is the id-0 entry, so the part
    /// filter is cleared.
    /// </summary>
    public AsyncCommand ResetFiltersCommand => ActionCommand(() =>
    {
        Search = "";
        SelectedPart = Parts.FirstOrDefault();
        IncludeInactive = false;
    });

    public Task EnsureLoadedAsync() => IsLoaded ? Task.CompletedTask : LoadAsync();

    public AsyncCommand RefreshCommand => ReadCommand(RefreshAsync);
    /// <summary>
    /// EnsureLoadedAsync only reaches this when _state is still null; RefreshCommand reloads
    /// unconditionally.
    /// </summary>
    public override Task LoadAsync() => RunAsync(RefreshAsync);

    async Task RefreshAsync()
    {
        // The factory-0 scope is disposed only when the method returns, so the final Filter also
        // runs inside it.
        using var allFactories = Ui.Session.UseFactory(0);
        var state = await _service.LoadAsync(ReadObservations);
        // Set only after the await, so Filter calls made while loading still work against the
        // previous state.
        _updating = true;
        try
        {
        _state = state;
        ConfigureFactories(state, MenuId.Workers);
        Changed(nameof(CanAdd));
        _partsById = state.Parts.ToDictionary(item => item.Id);
        // Id 0 means no part was selected, or the id-0 entry was.
        var previous = SelectedPart?.Id ?? 0;
        // The list is an id-0 entry followed by active, visible parts in OrderNumber order.
        // Existing options with the same id and name are reused so the reconciler can keep those
        // instances.
        CollectionReconciler.Apply(Parts, new[] {
            new PickerOption(0, Ui.Session.Platform == AppPlatform.Wpf
                ? "Tất cả phòng ban"
                : "Tất cả bộ phận")
        }.Concat(state.Parts.Where(item => item.IsActive
            && FactoryVisible(item.FactoryId)).OrderBy(item => item.OrderNumber)
            .Select(item => new PickerOption(item.Id,
                FactoryId == 0 ? item.Name + " · Xưởng " + item.FactoryId : item.Name)))
            .Select(option => Parts.FirstOrDefault(item =>
                item.Id == option.Id && item.Name == option.Name) ?? option)
            .ToArray());
        // The backing field is set directly to avoid the setter's Filter. If part 12 was selected
        // and is now inactive, the selection falls back to Parts[0], the id-0 entry.
        _part = Parts.FirstOrDefault(item => item.Id == previous) ?? Parts[0];
        Changed(nameof(SelectedPart));
        var ids = state.Workers.Select(worker => worker.Id).ToHashSet();
        // Keys are copied with ToArray before removal, because the dictionary cannot change while
        // it is being enumerated.
        foreach (var id in _rowsById.Keys.Where(id => !ids.Contains(id)).ToArray())
            _rowsById.Remove(id);
        // History permission is computed once each for factories 1 and 5; workers in any other
        // factory get false here.
        var canHistory1 = CanViewWorkerHistory(1);
        var canHistory5 = CanViewWorkerHistory(5);
        foreach (var worker in state.Workers)
            UpdateRow(worker, worker.FactoryId switch
            {
                1 => canHistory1,
                5 => canHistory5,
                _ => false
            });
        _loadedAt = Ui.Clock.Now;
        Changed(nameof(IsLoaded));
        Changed(nameof(LoadedCount));
        Changed(nameof(CacheStatus));
        }
        finally { _updating = false; }
        // Runs after the flag is cleared, giving one pass over the fully updated state.
        Filter();
    }

    public void ApplySavedWorker(WorkerSaveResult result)
    {
        if (_state is null) return;
        // The with expression copies the record, so the cached list holds its own instance rather
        // than result.Worker.
        var saved = result.Worker with { };
        var index = _state.Workers.FindIndex(item => item.Id == saved.Id);
        // A worker not yet cached is appended, and UpdateRow then creates its row.
        if (index < 0) _state.Workers.Add(saved);
        else _state.Workers[index] = saved;
        // Unlike RefreshAsync, history permission is derived from the saved worker's own factory.
        UpdateRow(saved, CanViewWorkerHistory(saved.FactoryId));
        Filter();
        Changed(nameof(LoadedCount));
        Changed(nameof(CacheStatus));
    }

    void UpdateRow(Worker worker, bool canViewHistory)
    {
        if (!_rowsById.TryGetValue(worker.Id, out var row))
        {
            row = CreateRow(worker.Id);
            _rowsById.Add(worker.Id, row);
        }
        row.FactoryId = worker.FactoryId;
        row.Name = worker.FullName;
        row.Initials = worker.Initials;
        row.Subtitle = worker.Code;
        // Part ids with no entry in _partsById display as a dash.
        row.MainDepartment = _partsById.GetValueOrDefault(worker.PartId)?.Name ?? "—";
        row.SupportDepartment = _partsById.GetValueOrDefault(worker.SubPartId)?.Name ?? "—";
        // Lists each department id that is a known part and marks the main part. For example,
        // PartId 3 with ids [3, 7] gives the main label for part 3, then the support label for
        // part 7.
        row.Metadata = string.Join(" · ", worker.DepartmentIds()
            .Where(_partsById.ContainsKey)
            .Select(id => (id == worker.PartId ? "Chính: " : "Hỗ trợ: ")
                + _partsById[id].Name));
        row.Status = worker.IsActive ? "Đang làm" : "Ngừng sử dụng";
        row.IsPaused = !worker.IsActive;
        row.CanViewHistory = canViewHistory;
        // The open button caption depends on EditWorker permission at the worker's factory.
        row.OpenCaption = Access.CanPerform(_state?.Users.FirstOrDefault(user =>
            user.Id == Ui.Session.User?.Id),
            ActionPermission.EditWorker, Ui.Session.Platform,
            PermissionFactory(worker.FactoryId))
            ? "Sửa" : "Xem";
    }

    /// <summary>
    /// The commands capture only the id and resolve the factory when run, so a row kept across
    /// refreshes targets the worker's current factory.
    /// </summary>
    ListRow CreateRow(long id)
    {
        var history = ReadCommand(async () =>
        {
            var factory = CurrentWorkerFactory(id);
            if (Ui.WorkerAttendanceDialogs is not { } dialog || !CanViewWorkerHistory(factory))
                throw new PermissionException(
                    "Bạn không có quyền xem lịch sử chấm công tại xưởng này.");
            // The dialog runs with the session scoped to the worker's factory.
            using var scope = Ui.Session.UseFactory(factory);
            await dialog.ShowAsync(id);
        });
        return new ListRow
        {
            Id = id,
            HistoryCommand = history,
            OpenCommand = ReadCommand(() =>
                Ui.Navigation.OpenAsync(new(PageKind.WorkerEdit, id, MenuId.Workers,
                    FactoryId: CurrentWorkerFactory(id))))
        };
    }

    /// <summary>
    /// Both the loaded user record and the session user must pass. The dialog service must also
    /// exist and the account must not be blocked.
    /// </summary>
    bool CanViewWorkerHistory(long factory)
    {
        var permissionFactory = PermissionFactory(factory);
        var actor = _state?.Users.FirstOrDefault(user => user.Id == Ui.Session.User?.Id);
        return Ui.WorkerAttendanceDialogs is not null && !Ui.Session.AccountBlocked
            && WorkerAttendanceService.CanViewHistory(actor,
                Ui.Session.Platform, permissionFactory)
            && WorkerAttendanceService.CanViewHistory(Ui.Session.User,
                Ui.Session.Platform, permissionFactory);
    }

    /// <summary>
    /// Throws unless the worker has a cached row, its factory is visible, and the session user can
    /// open the workers menu there.
    /// </summary>
    long CurrentWorkerFactory(long workerId)
    {
        if (!_rowsById.TryGetValue(workerId, out var row)
            || !FactoryVisible(row.FactoryId)
            || !Access.Can(Ui.Session.User, MenuId.Workers, Ui.Session.Platform,
                PermissionFactory(row.FactoryId)))
            throw new PermissionException("Công nhân không còn trong phạm vi xưởng được xem.");
        return row.FactoryId;
    }

    void Filter()
    {
        if (_state is null || _updating) return;
        // Search matches the identifier, name, code and both phones joined by spaces. The part
        // test is skipped when no part is selected or its id is 0.
        var filtered = _state.Workers.Where(item =>
            FactoryVisible(item.FactoryId)
            && (IncludeInactive || item.IsActive)
            && Display.Matches(Display.Identifier(item.Id) + " " + item.FullName + " "
                + item.Code + " " + item.Phone1 + " " + item.Phone2, Search)
            && (SelectedPart is not { Id: > 0 } part || item.WorksIn(part.Id)));
        // Index 0 sorts by name ascending and 1 by name descending, both with the Display.Vietnam
        // culture ignoring case; 2 sorts by code, ordinal and ignoring case.
        var ordered = SortIndex switch
        {
            1 => filtered.OrderByDescending(item => item.FullName,
                StringComparer.Create(Display.Vietnam, false)),
            2 => filtered.OrderBy(item => item.Code, StringComparer.OrdinalIgnoreCase),
            _ => filtered.OrderBy(item => item.FullName,
                StringComparer.Create(Display.Vietnam, false))
        };
        // Sorting ties break on id for a stable order. The indexer relies on every cached worker
        // having a row, which RefreshAsync and ApplySavedWorker both ensure.
        var visible = ordered.ThenBy(item => item.Id)
            .Select(item => _rowsById[item.Id]).ToArray();
        // Indexes are 1-based and restart on every pass.
        for (var i = 0; i < visible.Length; i++) visible[i].Index = i + 1;
        CollectionReconciler.Apply(Rows, visible);
        Changed(nameof(CountText));
        Changed(nameof(IsEmpty));
        Changed(nameof(FactoryCount));
    }

    /// <summary>
    /// Rebuilds part options for the new factory scope and resets the selection to the first entry.
    /// Option instances from before are not reused.
    /// </summary>
    protected override void OnFactoryChanged()
    {
        if (_state is null) return;
        _updating = true;
        CollectionReconciler.Apply(Parts, new[] { new PickerOption(0, "Tất cả bộ phận") }
            .Concat(_state.Parts.Where(p => p.IsActive && FactoryVisible(p.FactoryId))
                .OrderBy(p => p.OrderNumber).Select(p => new PickerOption(p.Id,
                    FactoryId == 0 ? p.Name + " · Xưởng " + p.FactoryId : p.Name)))
            .ToArray());
        _part = Parts.FirstOrDefault();
        Changed(nameof(SelectedPart));
        Changed(nameof(CanAdd));
        _updating = false;
        Filter();
    }
}

/// <summary>Read-only worker detail view.</summary>
public sealed class WorkerDetailViewModel : ViewModelBase
{
    readonly long _id;
    readonly WorkerService service;
    AppUser? _principal;
    Worker _worker = new();

    public WorkerDetailViewModel(long id, WorkerService service, PresentationContext ui)
        : base(ui)
    {
        _id = id;
        this.service = service;
        PartsText = "";
    }

    public string IdText => Display.RecordId(_id);
    /// <summary>
    /// Permission is checked without a factory argument, unlike the register screen.
    /// </summary>
    public bool CanEdit => Access.CanPerform(_principal, ActionPermission.EditWorker,
        Ui.Session.Platform);
    public Worker Worker { get => _worker; private set => Set(ref _worker, value); }
    public string PartsText { get; private set; }
    public string Birthday => Worker.Birthday?.ToString("dd/MM/yyyy") ?? "Chưa có";
    public string Sex => Worker.Sex switch { 1 => "Nam", 2 => "Nữ", _ => "Khác / chưa xác định" };
    public string State => Worker.IsActive ? "Đang sử dụng" : "Ngừng sử dụng";
    public string Updated => Display.Time(Worker.UpdatedDateTime ?? Worker.CreatedDateTime);
    public AsyncCommand EditCommand => ReadCommand(() =>
        Ui.Navigation.OpenAsync(new(PageKind.WorkerEdit, _id, MenuId.Workers)));
    /// <summary>
    /// Both commands navigate to the same edit page.
    /// </summary>
    public AsyncCommand PartsCommand => EditCommand;

    public override Task LoadAsync() => RunAsync(RefreshAsync);

    async Task RefreshAsync()
    {
        var state = await service.LoadAsync();
        _principal = state.Users.FirstOrDefault(user => user.Id == Ui.Session.User?.Id);
        Changed(nameof(CanEdit));
        // First throws if the id is not in the loaded workers, so nothing below runs.
        Worker = state.Workers.First(item => item.Id == _id);
        // The view is recorded only after the worker is found, so the entry can include the full
        // name.
        await service.RecordViewAsync(MenuId.Workers, "workers", _id, "Xem công nhân " + Worker.FullName);
        // PartsText has no notifying setter, so Changed is raised for it explicitly, along with
        // the derived display properties.
        PartsText = string.Join(" · ", Worker.DepartmentIds()
            .Select(partId => state.Parts.FirstOrDefault(p => p.Id == partId)?.Name));
        Changed(nameof(PartsText));
        Changed(nameof(Birthday));
        Changed(nameof(Sex));
        Changed(nameof(State));
        Changed(nameof(Updated));
    }
}
