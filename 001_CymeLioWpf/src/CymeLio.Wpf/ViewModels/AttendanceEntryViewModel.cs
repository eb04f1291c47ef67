/*
 * Runs a step-by-step attendance entry flow for one menu and factory. It restores a saved local
 * draft through the session, loads the catalog, moves through the form's steps, and turns the
 * draft into choice, member and quantity rows, paged to fit the viewport. User commands go through
 * ExecuteAsync, which drops any command that arrives while another runs, checks access, audits
 * failures and turns exceptions into a message. Edits mark the draft dirty and raise a revision
 * counter. CheckpointAsync, behind a one-slot semaphore, writes the draft and clears the dirty
 * flag only if no edit happened during the write. Saving passes a Review preflight, then stores
 * the request in the draft and checkpoints it before sending, so a reopened window can verify the
 * same request ID; packing member working changes follow the same pending pattern.
 */
using System.Diagnostics;
using System.IO;
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;
using CymeLio.Infrastructure.Transport;
using CymeLio.Presentation;
using CymeLio.Wpf.Services;

namespace CymeLio.Wpf.ViewModels;

public sealed class AttendanceEntryViewModel : ObservableObject
{
    /// <summary>
    /// Zero-based index of the page shown in paged mode. RefreshPage clamps it to the range 0 to
    /// _pageCount - 1 after every recount.
    /// </summary>
    private int _page;
    private readonly MenuId _menu;
    private readonly long _factory;
    private readonly PresentationContext _ui;
    private readonly IAttendanceEntrySession _session;
    private readonly AttendanceEntryForm _form;
    private readonly AttendanceEntryAudit _audit;
    /// <summary>
    /// Latest preflight from _form.Prepare. A confirmed save goes ahead only when the caller passes
    /// this exact instance. It is dropped when the packing roster changes or CRM rejects the save.
    /// </summary>
    private EntryReview? _review;
    /// <summary>
    /// Group whose member rows are cached in _packingRoster. Switching to another group rebuilds
    /// the rows from scratch; the same group updates the existing row objects in place.
    /// </summary>
    private long _packingRosterGroupId;
    /// <summary>
    /// _loaded turns on after the first restore. _catalogReady is false while the form takes in a
    /// new catalog. _busy marks a running command or close. _closed makes Guard throw and stops
    /// checkpoints. _dirty means the draft changed since its last write. _hasCheckpoint means a
    /// draft is held on disk. _readingCatalog covers the catalog fetch.
    /// </summary>
    private bool _loaded, _catalogReady, _busy, _closed, _dirty, _hasCheckpoint, _readingCatalog;
    /// <summary>
    /// Incremented by every MarkDirty. CheckpointAsync compares it before and after the write, so
    /// an edit made during the write keeps the draft dirty.
    /// </summary>
    private long _revision;
    /// <summary>
    /// Product ID and row index of the focused quantity row. In grid mode every row shares one
    /// product ID, so only the index tells rows apart.
    /// </summary>
    private (long ProductId, int Index)? _quantityFocus;
    // Changed() here means every property; the shared base fills in the caller's name instead.
    private void Changed() => Changed("");

    /// <summary>
    /// While workers are being chosen, the worker list shows the filtered choices; on confirm and
    /// member steps it shows the member rows.
    /// </summary>
    public EntryChoice[] VisibleWorkerRows => ShowWorkerChoices ? VisibleChoices : VisibleMembers;
    public bool HasPages => _pageCount > 1;
    public bool HasPreviousPage => _page > 0;
    public bool HasNextPage => _page + 1 < _pageCount;
    public string PageLabel => $"{_page + 1} / {_pageCount}";
    /// <summary>
    /// One column per 180 px of width, clamped to 1–4. For example, the default width of 900 gives
    /// 5, which is clamped to 4.
    /// </summary>
    public int NumberColumns => Math.Clamp((int)(_viewportWidth / 180), 1, 4);
    /// <summary>
    /// Worker and member lists, the product table and the product choice list are shown whole in
    /// one scroll viewer, so paging is off for them.
    /// </summary>
    private bool UsesScrollableList => ShowWorkerRows || ShowTable || (ShowChoice && Step == EntryStep.Product);
    public void SetViewport(double width, double height)
    {
        // Ignores collapsed sizes under 1 px and repeated identical sizes, so layout passes don't
        // repage for nothing.
        if (width < 1 || height < 1 || (_viewportWidth == width && _viewportHeight == height)) return;
        // The first item of the old page is captured before the size changes so it stays in view.
        // For example, page 2 at capacity 8 starts at item 16; at a new capacity of 12 that lands
        // on page 1.
        var firstVisible = _page * _capacity; _viewportWidth = width; _viewportHeight = height;
        // Short lists keep one scroll viewer.
        if (UsesScrollableList) return;
        RefreshPage(firstVisible); Changed();
    }
    /// <summary>
    /// The direction is a page offset. Clamping keeps the page in range, so moving past either end
    /// stays on the first or last page.
    /// </summary>
    public void MovePage(int direction) { _page = Math.Clamp(_page + direction, 0, _pageCount - 1); RefreshPage(); Changed(); }
    public void RevealRow(EntryQuantityRow row)
    {
        if (!ShowGrid) return;
        // Jumps to the page that holds the row, so a grid row that must be corrected (for example
        // an invalid quantity) becomes visible.
        var index = Array.IndexOf(Rows, row);
        // Rows not in the current Rows array, and rows already on the current page, cause no
        // change.
        if (index < 0 || index / _capacity == _page) return;
        _page = index / _capacity; RefreshPage(); Changed();
    }
    /// <summary>
    /// Recomputes page capacity and count from the viewport and slices the visible arrays. The
    /// optional first is an absolute item index whose page should be shown.
    /// </summary>
    private void RefreshPage(int? first = null)
    {
        // Outside the choice steps the choice list is empty, so paging counts the quantity rows
        // instead.
        var choices = (ShowChoice ? Choices : []);
        if (UsesScrollableList)
        {
            // Scrollable mode always has one page that holds every item.
            _page = 0; _pageCount = 1; VisibleChoices = choices;
            var members = ShowMembers ? FilterChoices(Members) : [];
            // Members are replaced only when their content differs, so a background refresh with
            // the same rows keeps the bound array.
            if (!VisibleMembers.SequenceEqual(members)) VisibleMembers = members;
            VisibleRows = ShowTable ? Rows : [];
            return;
        }
        // In paged mode either choices or quantity rows are shown, never both, so one count drives
        // the page math.
        var count = ShowChoice ? choices.Length : Rows.Length;
        // Grid cells are 56 px tall after 8 px of padding, multiplied by the number of columns.
        // List rows are 68 px for choices and 64 px for quantity rows after a 44 px header. At the
        // default height of 400, the grid gives 392/56 = 7 rows × 4 columns = 28, and a choice
        // list gives 356/68 = 5.
        _capacity = ShowGrid
            ? Math.Max(1, (int)((_viewportHeight - 8) / 56)) * NumberColumns
            : Math.Max(1, (int)((_viewportHeight - 44) / (ShowChoice ? 68 : 64)));
        // Ceiling division. For example, 20 rows at capacity 8 gives (20+7)/8 = 3 pages. An empty
        // list still has one page.
        _pageCount = Math.Max(1, (count + _capacity - 1) / _capacity);
        // With first set, the page holding that item is shown; otherwise the current page is kept.
        // Clamping covers a count that shrank.
        _page = Math.Clamp(first is null ? _page : first.Value / _capacity, 0, _pageCount - 1);
        var start = _page * _capacity;
        // Arrays that fit within one page are returned as they are. The Math.Min bounds keep the
        // range inside the array.
        static T[] Window<T>(T[] rows, int start, int capacity) => rows.Length > capacity
            ? rows[Math.Min(start, rows.Length)..Math.Min(start + capacity, rows.Length)]
            : rows;
        VisibleChoices = Window(choices, start, _capacity);
        // ShowMembers implies UsesScrollableList, so members are never shown in paged mode.
        VisibleMembers = [];
        VisibleRows = Window(Rows, start, _capacity);
    }
    /// <summary>
    /// Read through the form each time, because a restore replaces _form.Draft as a whole.
    /// </summary>
    private AttendanceEntryDraft Draft => _form.Draft;
    private EntryStep Step => Draft.Step;
    public EntryChoice[] VisibleChoices { get; private set; } = [];
    public EntryChoice[] VisibleMembers { get; private set; } = [];
    public EntryQuantityRow[] VisibleRows { get; private set; } = [];
    private EntryChoice[] _options = [];
    private EntryChoice[] _packingRoster = [];
    private string _search = "", _error = "";
    /// <summary>
    /// Capacity and page count defaults stand until the first RefreshPage recomputes them.
    /// </summary>
    private int _capacity = 8, _pageCount = 1;
    private double _viewportWidth = 900, _viewportHeight = 400;
    /// <summary>
    /// Lets only one checkpoint write run at a time. CloseAsync also holds it while deleting, so a
    /// checkpoint that was waiting then sees _closed and skips the write.
    /// </summary>
    private readonly SemaphoreSlim _checkpointGate = new(1, 1);

    public EntryQuantityRow[] Rows { get; private set; } = [];
    public EntryChoice[] Members { get; private set; } = [];
    public string PackingSummary { get; private set; } = "";
    public IReadOnlyList<PackingRosterChange> PackingChanges { get; private set; } = [];
    public IReadOnlyList<EntryContextField> ContextFields { get; private set; } = [];
    public EntryShare[] Shares { get; private set; } = [];
    public EntryReviewRow[] ReviewRows { get; private set; } = [];
    public string TotalQuantity { get; private set; } = "0";
    public string TotalMoney { get; private set; } = Display.Money(0);

    public AttendanceEntryViewModel(MenuId menu, long factory, PresentationContext ui, IAttendanceEntrySession session)
    {
        // The form and the audit are created for the same menu and factory. The draft starts at
        // the form's first step.
        _menu = menu; _factory = factory; _ui = ui; _session = session; _form = new(menu, factory); _audit = new(ui, menu, factory); Draft.Step = _form.Steps[0];
        // Every command is wrapped in ExecuteAsync, so all of them share the busy, access and
        // error handling.
        NextCommand = new(() => ExecuteAsync(() => NextAsync())); BackCommand = new(() => ExecuteAsync(async () =>
        {
            // The check is repeated inside the command because the state may change between the
            // button enabling and the command running.
            if (!CanBack) return;
            // Back moves exactly one entry earlier in the form's step list, then force-checkpoints
            // through TrackAsync.
            ChangeStep(_form.Steps[Array.IndexOf(_form.Steps, Step) - 1]);
            await TrackAsync("back", "Quay lại bước trước", checkpoint: true);
        })); ProductsCommand = new(() => ExecuteAsync(ChooseProductsAsync));
    }
    public string Title => $"Tạo chấm công {MenuCatalog.Get(_menu).Title}";
    /// <summary>
    /// Tuple of factory, menu, workflow ID and current step, read fresh from the draft each time.
    /// </summary>
    internal (long FactoryId, MenuId Menu, Guid SessionId, EntryStep Step) AuditContext => (_factory, _menu, Draft.Workflow, Step);
    internal string FactoryName => $"Xưởng {_factory}";
    /// <summary>
    /// Computed from the current clock on every read, so the shown date can change while the window
    /// stays open.
    /// </summary>
    internal string ExpectedDate => AttendanceCalendar.DefaultDate(_menu, _factory, _ui.Clock.Now).ToString("dd/MM/yyyy", Display.Vietnam);
    public string Scope => $"{FactoryName}   ·   Ngày chấm công dự kiến {ExpectedDate}";
    public bool Busy => _busy;
    /// <summary>
    /// Shows loading while the catalog is read, or while a command runs before any catalog is
    /// ready. It is not shown for a pending request, which skips the catalog reload.
    /// </summary>
    public bool IsLoadingData => _readingCatalog || (Busy && !_catalogReady && !Pending);
    /// <summary>
    /// ExecuteAsync returns at once when this is false, so commands arriving while busy, closed or
    /// saved are dropped, not queued.
    /// </summary>
    public bool Ready => !_busy && !_closed && Saved is null;
    public string Error => _error;
    public bool HasError => _error.Length > 0;
    public bool Pending => Draft.Pending is not null;
    public bool PendingMemberChange => Draft.PendingMemberChange is not null;
    /// <summary>
    /// With a pending request, the text tells whether that request is already written locally (a
    /// checkpoint exists and nothing is dirty) or not yet. Otherwise the waiting text appears only
    /// on entry screens, and a clean checkpoint reads as held.
    /// </summary>
    public string DraftStatus => Saved is not null ? $"Đã lưu · Phiếu {string.Join(", ", Saved.WorkDataIds)}"
        : Pending || PendingMemberChange ? (!_hasCheckpoint || _dirty
            ? "Yêu cầu chưa được lưu trên máy. Hãy kiểm tra lại trước khi gửi."
            : "Đang xác minh kết quả với CRM. Yêu cầu đã được giữ.")
        : !_hasCheckpoint || _dirty ? ShowEntry ? "Thay đổi đang chờ lưu nháp" : "" : "Nháp đã giữ trên máy";
    /// <summary>
    /// Choice lists are hidden until a catalog has loaded and while a save request is pending.
    /// </summary>
    public bool ShowChoice => _catalogReady && !Pending && Step is EntryStep.Product or EntryStep.Machine or EntryStep.Serial or EntryStep.Workers or EntryStep.Group;
    public bool ShowMembers => _catalogReady && !Pending && Step is EntryStep.ConfirmWorkers or EntryStep.Members;
    public bool ShowWorkerChoices => ShowChoice && Step == EntryStep.Workers;
    public bool ShowTieredWorkerChecks => ShowWorkerChoices && _form.Tiered;
    public bool ShowWorkerRows => ShowWorkerChoices || ShowMembers;
    public bool ShowPackingMembers => ShowMembers && Step == EntryStep.Members;

    /// <summary>
    /// The permission is checked against the session user on every read, so it follows permission
    /// changes.
    /// </summary>
    public bool CanChangePackingMembers => ShowPackingMembers && GroupService.CanSetMemberWorking(_ui.Session.User, AppPlatform.Wpf, _factory);
    public bool CanEditPackingMembers => CanChangePackingMembers && !PendingMemberChange;
    public bool HasPackingChanges => ShowPackingMembers && PackingChanges.Count > 0;
    /// <summary>
    /// Built fresh from the group's members each time. It lists members who are not eligible or not
    /// working, and is always empty outside packing.
    /// </summary>
    public IReadOnlyList<EntryChoice> ExcludedPackingMembers => _menu != MenuId.Packing ? []
        : [.. PackingMembers(_form.Group).Where(member => !member.Eligible || !member.Working)];
    /// <summary>
    /// True on the Members step when no member is both eligible and working. Next then reloads the
    /// catalog instead of advancing, and CanNext stays true so the user can retry.
    /// </summary>
    public bool PackingNeedsWorkers => ShowPackingMembers && !Members.Any(member => member.Eligible && member.Working);
    public bool ShowEntry => _catalogReady && !Pending && Step is EntryStep.Quantity or EntryStep.Review;
    public bool ShowGrid => ShowEntry && _form.Grid;
    public bool CompactQuantityInputs => _menu == MenuId.FlourHandling || _form.IsRemoval;
    public bool ShowTable => ShowEntry && !_form.Grid;
    private bool IsSorting => _menu == MenuId.Sorting;
    public bool HasProductTablePicker => _form.CanPickProducts;
    public bool PickProducts => ShowTable && !ShowReview && _form.CanPickProducts;
    /// <summary>
    /// Only for single-product forms with a chosen product, on the Product or Quantity step.
    /// </summary>
    public bool CanRemoveSingleProduct => _catalogReady && !Pending && _form.SelectsSingleProduct && _form.Product is not null && Step is EntryStep.Product or EntryStep.Quantity;
    public bool EmptyProductTable => PickProducts && Rows.Length == 0;
    public bool ShowReview => _catalogReady && !Pending && Step == EntryStep.Review;
    public EntryReview? CurrentReview => ShowReview ? _review : null;
    public bool ShowTotals => ShowEntry;
    /// <summary>
    /// Back is blocked while a save or member change is pending, because the draft must stay as
    /// sent until it is verified.
    /// </summary>
    public bool CanBack => _catalogReady && !Pending && !PendingMemberChange && Array.IndexOf(_form.Steps, Step) > 0;
    /// <summary>
    /// Next stays available to retry a pending request, to reload a missing catalog, or to reload
    /// an empty packing roster, even when the step itself is not valid.
    /// </summary>
    public bool CanNext => Ready && (Pending || PendingMemberChange || !_catalogReady || PackingNeedsWorkers || _form.Valid(Step));
    /// <summary>
    /// The button text follows the same priority as NextAsync: pending work first, then a catalog
    /// reload, then the step.
    /// </summary>
    public string PrimaryText => Pending || PendingMemberChange ? "Kiểm tra lại" : !_catalogReady ? "Tải lại" : Step switch
    {
        EntryStep.Quantity or EntryStep.Review => "Lưu",
        EntryStep.Members when PackingNeedsWorkers => "Tải lại danh sách",
        EntryStep.Members or EntryStep.ConfirmWorkers => "Xác nhận công nhân",
        EntryStep.Workers when _menu is MenuId.FlourHandling or MenuId.DayRemoval => "Xác nhận công nhân",
        _ => "Tiếp tục",
    };
    /// <summary>
    /// Tiered worker selection shows the count against the worker limit; other multi-worker steps
    /// show only the count.
    /// </summary>
    public string Heading => Pending ? "Phiếu đang chờ xác minh" : !_catalogReady ? "Danh mục chấm công" : Step switch
    {
        EntryStep.Product => "Chọn một sản phẩm",
        EntryStep.Machine => "Chọn máy Cắt bánh",
        EntryStep.Serial => "Chọn Serial",
        EntryStep.Workers when _form.Tiered => $"Chọn 1 hoặc 2 công nhân · Đã chọn {Draft.Workers.Length}/{_form.WorkerLimit}",
        EntryStep.Workers => _form.WorkerLimit == 1 ? "Chọn một công nhân" : $"Chọn 1–2 công nhân · Đã chọn {Draft.Workers.Length}",
        EntryStep.Group => "Chọn nhóm Đóng gói",
        EntryStep.Members => "Xác nhận người đang làm",
        EntryStep.ConfirmWorkers => "Xác nhận công nhân",
        EntryStep.Quantity or EntryStep.Review when _form.Grid => "Nhập sản lượng",
        EntryStep.Quantity or EntryStep.Review when _menu == MenuId.Sorting => "Bảng nhập nhanh Lựa bánh",
        _ => "Sản phẩm chấm công",
    };
    public string ContextLabel
    {
        get
        {
            // A pending request shows its request ID as 32 hex digits without dashes, so it can be
            // matched with the sent request.
            if (Pending) return $"Mã yêu cầu {Draft.Pending!.RequestId:N}. Xác minh bằng đúng yêu cầu đã gửi.";
            // The product header appears only in grid mode with a chosen product, and only where
            // totals or the single-product remove action are visible.
            if ((!ShowTotals && !CanRemoveSingleProduct) || !_form.Grid || _form.Product is not { } product) return "";
            if (_form.Rates is not { } rates) return $"{product.Code} · {product.Name} · {Display.Rate(product.Price)}{(string.IsNullOrWhiteSpace(product.Unit) ? "" : "/" + product.Unit)}";
            // Tiered rates price the first 240 kg at the first product's rate and anything above
            // at the excess product's rate.
            return $"{rates.First.Name} · 240 kg đầu {Display.Rate(rates.FirstRate)}/kg · {rates.Excess.Code} · Phần vượt {Display.Rate(rates.ExcessRate)}/kg";
        }
    }
    public EntryProgress[] Progress => _form.Steps.Select((step, i) => new EntryProgress(i + 1, AttendanceEntryForm.Label(step), step == Step)).ToArray();
    /// <summary>
    /// Only an actual change, as reported by Set, resets to the first page and refilters.
    /// </summary>
    public string Search { get => _search; set { if (Set(ref _search, value)) { _page = 0; RefreshPage(); Changed(); } } }
    public EntryChoice[] Choices => FilterChoices(_options);
    /// <summary>
    /// A blank search returns the rows as they are. Otherwise the trimmed text is matched against
    /// the code, name and detail joined by spaces.
    /// </summary>
    private EntryChoice[] FilterChoices(EntryChoice[] rows) => string.IsNullOrWhiteSpace(Search) ? rows : [.. rows.Where(row => Display.Matches(row.Code + " " + row.Name + " " + row.Detail, Search.Trim()))];
    public bool EmptyChoices => (ShowChoice || ShowMembers) && !(ShowMembers ? VisibleMembers : VisibleChoices).Any();
    /// <summary>
    /// Table rows are matched by product ID only, grid rows by ID and index. If the focused row is
    /// gone, for example after a product is removed, the first row is used.
    /// </summary>
    internal EntryQuantityRow? CurrentQuantity => _quantityFocus is { } focus
        ? Rows.FirstOrDefault(row => row.Id == focus.ProductId && (!_form.Grid || row.Index == focus.Index)) ?? Rows.FirstOrDefault() : Rows.FirstOrDefault();
    public string QuantityPosition
    {
        get
        {
            if (CurrentQuantity is not { } row) return "";
            // Counts rows with any text, valid or not, as entered.
            var taken = Rows.Count(item => !string.IsNullOrWhiteSpace(item.NumberText));
            // Grid rows show a two-digit index, for example "Dòng 03/20".
            var position = _form.Grid ? $"Dòng {row.Index:00}/{Rows.Length}" : $"{row.Code} · {row.Name}";
            var unit = string.IsNullOrWhiteSpace(row.Unit) ? "" : $" · {row.Unit}";
            return $"{position}{unit} · Đã nhập {taken} dòng";
        }
    }
    internal void SelectQuantity(EntryQuantityRow row)
    {
        // Ignores focus when no entry is shown, rows from an older Rows array, and a repeat of the
        // current focus, which avoids needless change notices.
        if (!ShowEntry || !Rows.Contains(row) || _quantityFocus is { } focus &&
            focus.ProductId == row.Id && focus.Index == row.Index) return;
        // Only the position text depends on focus, so only it is notified.
        _quantityFocus = (row.Id, row.Index); Changed(nameof(QuantityPosition));
    }
    public AsyncCommand NextCommand { get; }
    public AsyncCommand BackCommand { get; }
    public AsyncCommand ProductsCommand { get; }
    public AttendanceResult? Saved { get; private set; }
    public event Action? Finished;
    public event Action<EntryQuantityRow>? InvalidQuantity;

    /// <summary>
    /// Shared wrapper for every command. It skips when not Ready, sets busy, checks access, runs
    /// the operation, and on failure audits it, stores a message and reveals the first invalid row.
    /// </summary>
    private async Task ExecuteAsync(Func<Task> operation)
    {
        if (!Ready) return;
        // The cleared error and busy state are published before the work starts.
        _busy = true; _error = ""; Changed();
        // Access is checked before each operation, so a revoked session fails before any draft
        // change.
        try { _session.CheckAccess(); await operation(); }
        catch (Exception error)
        {
            // Failures before the first load are not audited. CRM rejections are not audited here
            // because SendPendingAsync already writes their evidence.
            if (_loaded && error is not AttendanceRejectedException)
            {
                // The evidence is captured from the draft as it stands when the error arrives,
                // before any checkpoint changes it.
                var failure = _audit.Capture(Draft, _form.People, "attempt_failed", "Chưa hoàn tất thao tác chấm công", error: error);
                // A forced checkpoint runs only when a draft file already exists. A failure in
                // that checkpoint is traced by type name only and does not replace the original
                // error.
                if (failure is not null && _hasCheckpoint)
                {
                    // A failure preserves the draft before evidence is written.
                    try { Guard(); await CheckpointAsync(force: true); } catch (Exception diagnostic) { Trace.WriteLine("Attendance failure checkpoint: " + diagnostic.GetType().Name); }
                }
                // Written even when the capture or the checkpoint failed; what WriteAsync does
                // with a null capture is up to the audit.
                await _audit.WriteAsync(failure);
            }
            // Never absorb user-permission failures into a connection message.
            try { _session.CheckAccess(); _error = await ConnectionErrors.MessageAsync(error, _ui.Internet, AppPlatform.Wpf) ?? error.Message; Guard(); } catch (PermissionException permissionError) { _error = permissionError.Message; }
            // Leave the faulty row visible so the user can correct it without guessing each invalid quantity.
            if (ShowEntry && Rows.FirstOrDefault(r => r.HasError) is { } firstInvalid) InvalidQuantity?.Invoke(firstInvalid);
        }
        finally { _busy = false; Changed(); }
    }
    /// <summary>
    /// Called after every await. It stops the flow once the window is closed or access is revoked,
    /// so late results don't change a detached draft.
    /// </summary>
    private void Guard() { if (_closed) throw new OperationCanceledException("Cửa sổ đã đóng."); _session.CheckAccess(); }
    public Task OpenAsync() => ExecuteAsync(LoadAsync);
    private async Task LoadAsync()
    {
        // The restore and the start audit happen only on the first open; later calls, such as the
        // reload from Next, only refresh the catalog.
        var opening = !_loaded;
        if (opening)
        {
            // Guard right after the await stops work if the window closed during the restore.
            var restored = await _session.RestoreAsync(); Guard();
            if (restored is not null)
            {
                var pending = restored.Pending;
                var memberChange = restored.PendingMemberChange;
                // The mutation identity, exact remote arguments and expected working answer must match this open form.
                if (restored.Version != 1
                    || restored.Workflow == Guid.Empty
                    || !_form.Steps.Contains(restored.Step)
                    || restored.Numbers is not { Length: 20 }
                    || restored.Numbers.Any(number => number is null)
                    || restored.Workers is null || restored.Products is null
                    || restored.ConfirmedMembers is null || restored.WorkerProducts is null
                    || (pending is not null && (pending.Attendance?.MenuId != _menu || pending.FactoryId != _factory
                        || pending.DatabaseId != _ui.Session.DatabaseId || pending.Operation != "attendance.save" || pending.RequestId == Guid.Empty))
                    || (memberChange is not null && (_menu != MenuId.Packing || restored.Step != EntryStep.Members
                        || pending is not null || memberChange.Operation != "groups.member.working"
                        || memberChange.Id != restored.Group || memberChange.Id <= 0
                        || memberChange.Ids is not { Length: 1 } || memberChange.Ids[0] <= 0
                        || memberChange.IsWorking is not bool || memberChange.IsWorking != (memberChange.ExpectedPauseUntil is null)
                        || memberChange.FactoryId != _factory || memberChange.DatabaseId != _ui.Session.DatabaseId || memberChange.RequestId == Guid.Empty)))
                    throw new InvalidDataException("Bản nháp không khớp phạm vi hoặc phiên bản. Giữ tệp để đối chiếu.");
                // The accepted draft replaces the form's draft as a whole. _hasCheckpoint is set
                // because that draft already exists on disk.
                _form.Draft = restored; _hasCheckpoint = true;
                // A pending request keeps its Review step so it can be verified as sent.
                if (!Pending && Step == EntryStep.Review)
                {
                    // Review itself is never an entry surface; resume at Quantity.
                    Draft.Step = EntryStep.Quantity;
                }
            }
            // Set before the start audit, so failures from here on are audited and checkpoints can
            // run.
            _loaded = true;
            // Resumed sessions force a checkpoint. The audit write goes into the observation queue
            // when one is present, instead of being awaited.
            await TrackAsync(restored is null ? "started" : "resumed", restored is null ? "Mở tạo chấm công" : "Mở lại lượt chấm công", restored is not null, defer: true);
            Guard();
        }
        // A pending request skips the catalog reload, so the request is shown and retried exactly
        // as stored.
        if (!Pending) await ReloadAsync();
        // On first open an empty product table opens the product picker at once.
        if (opening && EmptyProductTable) await ChooseProductsAsync();
        // A restored member change needs verification first, so the message tells the user to
        // check it with Next.
        if (PendingMemberChange) { _error = "Cần xác minh trạng thái tạm nghỉ đang chờ phản hồi từ CRM."; Changed(); }
    }
    private async Task ReloadAsync()
    {
        // Loading is flagged only around the fetch; try/finally clears it even when the fetch or
        // Guard throws.
        _readingCatalog = true; Changed(nameof(IsLoadingData));
        AppState state;
        try { state = await _session.CatalogAsync(); Guard(); }
        finally { _readingCatalog = false; Changed(nameof(IsLoadingData)); }
        // Choice and entry views stay hidden while the form takes in the new catalog.
        _catalogReady = false;
        _form.LoadCatalog(state);
        // Defaults apply only on the Product step with no product and no entered numbers. The
        // first saved default still in the catalog is used; FirstOrDefault gives 0 when none is.
        if (Step == EntryStep.Product && Draft.Product == 0 && !Draft.Numbers.Any(HasNumber))
        {
            var productDefaults = await _session.ProductDefaults.ReadAsync(); Guard();
            Draft.Product = productDefaults.FirstOrDefault(_form.Products.ContainsKey);
        }
        _catalogReady = true;
        // Finds the earliest step before the current one that the new catalog makes invalid. For
        // example, with steps Product then Quantity and the chosen product removed, first becomes
        // Product. Otherwise first stays the current step.
        var first = _form.Steps.TakeWhile(s => s != Step).FirstOrDefault(s => !_form.Valid(s), Step);
        // For multi-worker forms, workers no longer in the catalog are dropped and the draft is
        // marked dirty.
        if (first == EntryStep.Workers && _form.WorkerLimit > 1 && Draft.Workers.Any(id => !_form.Workers.ContainsKey(id)))
        { Draft.Workers = [.. Draft.Workers.Where(_form.Workers.ContainsKey)]; MarkDirty(); }
        // ChangeStep rebuilds as part of moving back. A pending member change keeps its step so it
        // can be verified.
        if (first != Step && !PendingMemberChange) ChangeStep(first); else Rebuild();
    }
    private void ChangeStep(EntryStep step)
    {
        // Moving between Quantity and Review keeps the current page.
        if (!(Step == EntryStep.Quantity && step == EntryStep.Review) &&
            !(Step == EntryStep.Review && step == EntryStep.Quantity)) _page = 0;
        // The search is cleared on the field directly; Rebuild's full notification updates the
        // view.
        Draft.Step = step; MarkDirty(); _search = "";
        Rebuild();
    }
    private void Rebuild()
    {
        // Context fields are built only where totals are shown, that is on the Quantity and Review
        // steps.
        ContextFields = ShowTotals ? DescribeContext() : [];
        // Each choice is created with Selected set from the draft. Steps without a choice list get
        // none.
        _options = Step switch
        {
            EntryStep.Product => [.. _form.Products.Values.Select(p => new EntryChoice(p.Id, p.Name, $"{p.Code} · {Display.Rate(p.Price)} / {p.Unit}", p.Id == Draft.Product))],
            EntryStep.Machine => [.. _form.Machines.Values.Select(m => new EntryChoice(m.Id, m.Name, m.Code, m.Id == Draft.Machine))],
            EntryStep.Serial => [.. _form.Serials.Values.Select(s => new EntryChoice(s.Id, s.Code, s.Name, s.Id == Draft.Serial))],
            EntryStep.Group => [.. _form.Groups.Values.Select(g => new EntryChoice(g.Id, g.Name, g.Code, g.Id == Draft.Group))],
            EntryStep.Workers => [.. _form.Workers.Values.Select((worker, index) => WorkerRow(worker, index, Draft.Workers.Contains(worker.Id)))],
            _ => [],
        };
        // The packing group is read only on the Members step; elsewhere it stays null and the
        // summary below is empty.
        var packingGroup = Step == EntryStep.Members ? _form.Group : null;
        // Off the Members step, members are the selected workers still in the catalog, shown as
        // rows that can't be selected.
        Members = Step == EntryStep.Members
            ? RefreshPackingRoster(packingGroup)
            : [.. Draft.Workers.Where(_form.Workers.ContainsKey).Select((id, index) => WorkerRow(_form.Workers[id], index, selected: false))];
        // For example, 5 members with 3 eligible and working, 1 eligible and paused, and 1
        // ineligible read "… 3 được chia tiền · 1 tạm nghỉ · 1 không đủ điều kiện".
        PackingSummary = packingGroup is { } ? $"{packingGroup.Name} · {Members.Count(member => member is { Eligible: true, Working: true })} được chia tiền" +
            $" · {Members.Count(member => member is { Eligible: true, Working: false })} tạm nghỉ" +
            $" · {Members.Count(member => !member.Eligible)} không đủ điều kiện" : "";
        RebuildRows();
        if (ShowTotals) UpdateTotals();
        RefreshPage();
        Changed();
    }
    private EntryChoice[] RefreshPackingRoster(GroupWorkState? group)
    {
        // No group, or a different group, builds fresh rows and caches the group ID, or 0 when
        // there is no group.
        if (group is null || group.GroupId != _packingRosterGroupId)
        {
            _packingRosterGroupId = group?.GroupId ?? 0;
            return _packingRoster = PackingMembers(group);
        }
        // For the same group, existing rows for members still present keep their old order and are
        // renumbered in place. Members new to the group are appended in group order, and members
        // who left drop out.
        var current = group.Members.ToDictionary(member => member.Id);
        // Matched members are removed from current in the first loop, so the second loop adds only
        // new members.
        var roster = new List<EntryChoice>(current.Count);
        // Do not clear and re-type the existing row collection on its own background poll.
        foreach (var row in _packingRoster)
            if (current.Remove(row.Id, out var member))
            {
                // Each kept row's ordinal follows its new position in the roster.
                row.UpdatePackingMember(member, roster.Count + 1, WorkerRole(member.Id));
                roster.Add(row);
            }
        foreach (var member in group.Members)
            if (current.ContainsKey(member.Id)) roster.Add(CreatePackingMember(member, roster.Count + 1));
        // The cached array is replaced only when the row sequence differs.
        if (!_packingRoster.SequenceEqual(roster)) _packingRoster = [.. roster];
        return _packingRoster;
    }
    /// <summary>
    /// Rows are numbered from 1 in the group's member order; a null group gives no rows.
    /// </summary>
    private EntryChoice[] PackingMembers(GroupWorkState? group) => group?.Members.Select((member, index) =>
        CreatePackingMember(member, index + 1)).ToArray() ?? [];
    private EntryChoice CreatePackingMember(GroupMemberWorkState member, int ordinal)
    { var row = new EntryChoice(member.Id, member.Name, "", false); row.UpdatePackingMember(member, ordinal, WorkerRole(member.Id)); return row; }
    /// <summary>
    /// Compares the working member IDs now against an earlier snapshot of IDs and labels. If they
    /// differ, it lists additions (sorted by ID) and removals, drops the review, returns to Members
    /// with a message, and returns true so the caller stops.
    /// </summary>
    private bool ReconfirmPacking(IReadOnlyDictionary<long, string> before)
    {
        if (_menu != MenuId.Packing || _form.Group is null) return false;
        // Entered numbers are not touched; only the step, the review and the change list are
        // reset.
        var now = _form.WorkingMembers().ToHashSet();
        // The same set in any order counts as unchanged.
        if (now.SetEquals(before.Keys)) return false;
        // Removed members use their label from the snapshot, since they may no longer be found in
        // the catalog.
        PackingChanges = [.. now.Where(id => !before.ContainsKey(id)).Order()
            .Select(id => new PackingRosterChange(true, _form.PeopleLabel(id))),
            .. before.Where(item => !now.Contains(item.Key)).Select(item => new PackingRosterChange(false, item.Value))];
        // ChangeStep to Members marks the draft dirty, so the caller's checkpoint records the
        // return.
        _review = null; ChangeStep(EntryStep.Members);
        _error = "Danh sách chia tiền đã thay đổi. Xem lại công nhân và xác nhận để tiếp tục. Số lượng đã nhập vẫn được giữ.";
        return true;
    }
    /// <summary>
    /// Unknown workers show a dash. A worker whose part matches the form's part is the main worker;
    /// any other worker is support.
    /// </summary>
    private string WorkerRole(long id) => _form.Workers.GetValueOrDefault(id) is not { } worker
        ? "—" : worker.PartId == _form.Part.Id ? "Làm chính" : "Hỗ trợ";
    /// <summary>
    /// In tiered mode, unselected rows stop being selectable once the limit is reached. For
    /// example, with a limit of 2 and 2 chosen, only the chosen two can be unchecked.
    /// </summary>
    private EntryChoice WorkerRow(Worker worker, int index, bool selected) => new(worker.Id, worker.FullName, worker.Code + " · " + WorkerRole(worker.Id), selected)
    {
        Ordinal = index + 1, Code = worker.Code, Role = WorkerRole(worker.Id), Status = "Đang sử dụng", Working = true,
        CanToggleSelection = !_form.Tiered || selected || Draft.Workers.Length < _form.WorkerLimit,
    };
    private IReadOnlyList<EntryContextField> DescribeContext()
    {
        // Only machine, serial and group IDs that resolve in the catalog add a field; the worker
        // field is always added.
        var fields = new List<EntryContextField>(4);
        if (_form.Machines.TryGetValue(Draft.Machine, out var machine)) fields.Add(new("Máy", machine.Name));
        if (_form.Serials.TryGetValue(Draft.Serial, out var serial)) fields.Add(new("Serial", serial.Code));
        if (_form.Groups.TryGetValue(Draft.Group, out var group)) fields.Add(new("Nhóm", group.Name));
        var people = _form.People;
        // Packing with more than 3 people shows a head count instead of the names.
        fields.Add(new("Công nhân", _menu == MenuId.Packing && people.Length > 3
            ? $"{people.Length} công nhân đang làm" : string.Join(", ", people.Select(_form.PeopleLabel))));
        return fields;
    }
    private void RebuildRows()
    {
        // Grid mode makes one row per Numbers slot, all for the draft's product. Table mode makes
        // one row per entry in Draft.Products, in dictionary order.
        var source = _form.Grid ? Draft.Numbers.Select((v, i) => (Id: Draft.Product, Number: v, Index: i)) : Draft.Products.Select((p, i) => (Id: p.Key, Number: p.Value, Index: i));
        // Products missing from the catalog keep their row with a discontinued label and price 0.
        // Each row's callback writes its text back to the captured slot or product ID, marks the
        // draft dirty and recomputes totals.
        Rows = source.Select(item => { var id = item.Id; var product = _form.Products.GetValueOrDefault(id); var number = item.Number; var i = item.Index; return new EntryQuantityRow(id, i + 1, product?.Code ?? "", product?.Name ?? $"Sản phẩm #{id} đã ngừng sử dụng", product?.Unit ?? "", product?.Price ?? 0, number, text => { MarkDirty(); if (_form.Grid) Draft.Numbers[i] = text; else Draft.Products[id] = text; UpdateTotals(); }); }).ToArray();
    }
    private void UpdateTotals()
    {
        try
        {
            // Only rows that parse to a positive number count. A parse failure goes to the catch,
            // which shows a dash for both totals.
            var rows = Rows.Select(r => (Row: r, Number: r.Parse())).Where(x => x.Number > 0).ToArray();
            var lines = rows.Select(x => new QuantityLine(x.Row.Id, x.Number, _form.Products.GetValueOrDefault(x.Row.Id)?.Price ?? 0)).ToArray();
            // With tiered rates, the lines are repriced by the rates; otherwise product prices are
            // used.
            var priced = _form.Rates?.PriceLines(lines).ToArray() ?? lines;
            // The calculator is given the people count, so the total reflects how the money is
            // shared; no lines gives 0.
            TotalMoney = Display.Money(priced.Length > 0 ? AttendanceCalculator.Calculate(priced, _form.People.Length).Total : 0);
            // Quantities are summed per unit. For example, 12 kg plus 3 in another unit reads "12
            // kg · 3 <unit>", and a blank unit is trimmed away.
            TotalQuantity = rows.Length == 0 ? "0" : string.Join(" · ", rows.GroupBy(x => x.Row.Unit).Select(g => (Display.Quantity(g.Sum(x => x.Number)) + " " + g.Key).TrimEnd()));
        }
        catch (Exception error) when (error is ValidationException or OverflowException) { TotalQuantity = TotalMoney = "—"; }
        // Position is notified too, because its count of entered rows changes with every edit.
        Changed(nameof(TotalMoney)); Changed(nameof(TotalQuantity)); Changed(nameof(QuantityPosition));
    }
    public Task ChooseAsync(EntryChoice choice) => ExecuteAsync(async () =>
    {
        // A choice object not in the current options, from an older rebuild, is ignored.
        if (!ShowChoice || !_options.Contains(choice)) return; var id = choice.Id;
        if (Step == EntryStep.Product)
        {
            // Picking the same product again skips the confirmation and keeps the numbers.
            var changed = Draft.Product != id;
            // Changing the product with numbers entered needs confirmation, because every grid
            // slot is cleared.
            if (changed && Draft.Numbers.Any(HasNumber) && !await _ui.Dialogs.ConfirmAsync("Đổi sản phẩm", "Đổi sản phẩm sẽ xóa số lượng đã nhập. Tiếp tục?", "Đổi sản phẩm"))
                return;
            Guard();
            // The default is saved before the draft changes, so a failed save leaves the draft as
            // it was.
            await _session.ProductDefaults.SaveAsync([id]); Guard();
            Draft.Product = id;
            if (changed)
            {
                // Selection flags are switched on the existing option objects. This branch returns
                // without Rebuild, so the list stays the same.
                _options.FirstOrDefault(option => option.Selected)?.Selected = false;
                choice.Selected = true;
                // Each grid number slot is reset to empty text, and the rows are rebuilt to match.
                Array.Fill(Draft.Numbers, "");
                RebuildRows();
            }
            // The product step does not advance on its own; the user presses Next.
            MarkDirty(); await CheckpointAsync();
            return;
        }
        else if (Step == EntryStep.Group && Draft.Group != id)
        {
            // Changing group discards the product table, so entered values need confirmation
            // first.
            if (Draft.Products.Any(p => !string.IsNullOrWhiteSpace(p.Value)) && !await _ui.Dialogs.ConfirmAsync("Đổi nhóm", "Đổi nhóm sẽ xóa bảng sản phẩm của nhóm đang nhập.", "Xác nhận")) return;
            // Confirmed members belong to the old group, so they are cleared as well.
            Guard(); Draft.Group = id; Draft.Products.Clear(); Draft.ConfirmedMembers = [];
            PackingChanges = [];
        }
        // Three separate ifs; only the one matching the current step applies.
        if (Step == EntryStep.Machine) Draft.Machine = id; if (Step == EntryStep.Serial) Draft.Serial = id; if (Step == EntryStep.Workers) _form.SelectWorker(id);
        MarkDirty(); Rebuild();
        // Non-tiered removal and cutting go straight to ConfirmWorkers once the second worker is
        // picked.
        if (Step == EntryStep.Workers && Draft.Workers.Length == 2 && ((_form.IsRemoval && !_form.Tiered) || _menu == MenuId.Cutting)) ChangeStep(EntryStep.ConfirmWorkers);
        // Checkpoints only when something is dirty, which every path that reaches here has marked.
        await CheckpointAsync();
    });
    private async Task ChooseProductsAsync()
    {
        // Works only in table mode outside Review, for forms that let products be picked.
        if (!PickProducts) return;
        // Products already in the table start checked.
        var options = _form.Products.Values.Select(p => new SelectionOption(p.Id, p.Name, $"{p.Code} · {Display.Rate(p.Price)} / {p.Unit}", "", Draft.Products.ContainsKey(p.Id), true)).ToArray();
        var selected = await _ui.Dialogs.SelectAttendanceProductsAsync("Chọn sản phẩm " + MenuCatalog.Get(_menu).Title, options); Guard();
        // Null means the dialog was cancelled, so nothing changes.
        if (selected is null) return;
        // Only unchecked products that already have a number need confirmation; empty ones drop
        // silently.
        var kept = selected.ToHashSet(); var removed = Draft.Products.Where(p => !kept.Contains(p.Key) && !string.IsNullOrWhiteSpace(p.Value)).ToArray();
        if (removed.Length > 0 && !await _ui.Dialogs.ConfirmAsync("Bỏ sản phẩm đã nhập số lượng?", string.Join("\n", removed.Select(p => (_form.Products.GetValueOrDefault(p.Key)?.Name ?? $"#{p.Key}") + " · " + p.Value)), "Xác nhận")) return;
        Guard();
        // Preserve already-entered numbers; shape the editable rows to the saved selection order.
        var products = selected.Distinct().ToDictionary(id => id, id => Draft.Products.GetValueOrDefault(id, ""));
        // The new selection is saved as the defaults before the draft changes.
        await _session.ProductDefaults.SaveAsync([.. products.Keys]); Guard();
        if (IsSorting) Draft.SortingDefaultsApplied = true;
        Draft.Products = products; MarkDirty(); Rebuild(); await CheckpointAsync();
    }
    private static bool HasNumber(string number) => !string.IsNullOrWhiteSpace(number);

    public Task RemoveProductAsync(EntryQuantityRow? row = null) => ExecuteAsync(async () =>
    {
        long productId;
        string entry;
        // A row is removed only when it belongs to the current table; the single grid product is
        // removed only when called without a row.
        if (row is not null && PickProducts && Rows.Contains(row))
        {
            productId = row.Id;
            // A row with no number gets an empty prompt text, which skips the confirmation dialog.
            entry = HasNumber(row.NumberText) ? $"{row.Code} · {row.Name}\nSố lượng đã nhập {row.NumberText}" : "";
        }
        else if (row is null && CanRemoveSingleProduct && _form.Product is { } chosen)
        {
            productId = chosen.Id;
            var taken = Draft.Numbers.Count(HasNumber);
            entry = taken > 0 ? $"{chosen.Code} · {chosen.Name}\nSố dòng đã nhập số lượng {taken}" : "";
        }
        else return;
        // The dialog appears only when something was entered.
        if (entry.Length > 0 && !await _ui.Dialogs.ConfirmRemoveAttendanceProductAsync(entry)) return;
        Guard();
        // Removes the product from the saved defaults first, so a failure there leaves the draft
        // unchanged.
        await _session.ProductDefaults.RemoveAsync(productId);
        Guard();
        // Removing the single product clears all numbers and returns to the Product step.
        if (row is null)
        {
            Draft.Product = 0;
            Array.Fill(Draft.Numbers, "");
            ChangeStep(EntryStep.Product);
        }
        else
        {
            // Removing a table row keeps the current step and the other rows' numbers.
            Draft.Products.Remove(productId);
            if (IsSorting) Draft.SortingDefaultsApplied = true;
            MarkDirty();
            Rebuild();
        }
        await CheckpointAsync();
    });
    public Task ConfirmSaveAsync(EntryReview review) => ExecuteAsync(() => NextAsync(review));
    private async Task NextAsync(EntryReview? confirmedReview = null)
    {
        // A confirmation for a review that is no longer current is ignored.
        if (confirmedReview is not null && !ReferenceEquals(CurrentReview, confirmedReview)) return;
        // Pending work is retried before anything else, and nothing else runs in the same press.
        if (Pending) { await SendPendingAsync(); return; }
        if (PendingMemberChange) { await SendPendingMemberChangeAsync(); return; }
        // Plain Next on Review does nothing; saving needs the confirmed review object.
        if (Step == EntryStep.Review && confirmedReview is null) return;
        // Without a catalog, Next acts as a reload, restoring the draft first if it has never
        // loaded.
        if (!_catalogReady) { await LoadAsync(); return; }
        // An empty packing roster makes Next reload and wait, not advance.
        if (PackingNeedsWorkers) { await ReloadAsync(); return; }
        // The form decides validity for the step. This exception type shows its message without
        // audit evidence being skipped.
        if (!_form.Valid(Step)) throw new ValidationException("Chọn đầy đủ thông tin trước khi tiếp tục.");
        // Quantity and Review reread the catalog before every preflight, so a save always uses
        // current prices and rosters.
        if (Step is EntryStep.Review or EntryStep.Quantity)
        {
            // Invalid counts never start a moment-of-save reread or checkpoint.
            var scopedStep = Step;
            // Snapshots the confirmed members and their labels before the reload, for
            // ReconfirmPacking to compare.
            var before = Draft.ConfirmedMembers.Distinct().ToDictionary(id => id, _form.PeopleLabel);
            // Row validation on Quantity runs before the reload.
            if (scopedStep == EntryStep.Quantity) AttendanceEntryForm.ValidateQuantities(Rows);
            // A roster change sends the user back to Members with a forced checkpoint and ends
            // this press.
            await ReloadAsync(); if (ReconfirmPacking(before)) { await TrackAsync("review_changed", "Yêu cầu xác nhận lại công nhân Đóng gói", checkpoint: true); return; }
            // If the reload moved the step back, the old selection is invalid and the save stops.
            if (Step != scopedStep) throw new ValidationException("Danh mục đã thay đổi. Kiểm tra lại lựa chọn.");
            EntryReview working;
            // On a preflight error, a moved step is rebuilt, and Review drops back to Quantity.
            // The error is rethrown so ExecuteAsync shows it and reveals the first invalid row.
            try { working = _form.Prepare(Rows); }
            catch (ValidationException) { if (Step != scopedStep) ChangeStep(Step); else if (scopedStep == EntryStep.Review) ChangeStep(EntryStep.Quantity); throw; }
            // True only when the user confirmed a review that matches the freshly prepared one.
            var unchanged = confirmedReview?.SameAs(working) == true;
            _review = working;
            // Shares use expected worker IDs when present. Shares are matched to people by
            // position in Cost.Shares and People.
            var people = working.Input.ExpectedWorkerIds ?? working.Input.WorkerIds;
            Shares = [.. people.Select((id, i) => { var worker = _form.Workers.GetValueOrDefault(id); return new EntryShare(i + 1, worker?.FullName ?? working.People[i], worker?.Code ?? "", Display.Money(working.Cost.Shares[i])); })];
            // Each review line shows quantity times price as its money.
            ReviewRows = [.. working.Lines.Select((l, i) => new EntryReviewRow(i + 1, l.Name, (Display.Quantity(l.Number) + " " + l.Unit).TrimEnd(), Display.Rate(l.Price), Display.Money(l.Number * l.Price)) { Code = l.Code })];
            // Confirming the same preflight sends it; a different preflight cannot be saved blind.
            if (unchanged)
            {
                // The request is stored in the draft before sending; SendPendingAsync then
                // force-checkpoints it, so its request ID survives a crash.
                Draft.Pending = new("attendance.save") { FactoryId = _factory, DatabaseId = _ui.Session.DatabaseId, Attendance = working.Input };
                MarkDirty(); await SendPendingAsync();
                // After a send attempt, success or failure, this press ends.
                return;
            }
            // Review is a preflight step only. Save is the sole command that reaches remote write work.
            ChangeStep(EntryStep.Review); await TrackAsync("reviewed", "Kiểm tra phiếu trước khi lưu", checkpoint: true);
            // Reaching here from Review means the preflight differed from what the user confirmed.
            if (scopedStep == EntryStep.Review) _error = "Thông tin phiếu đã đổi. Vui lòng kiểm tra lại trước khi lưu.";
            return;
        }
        // The group list is reloaded so a deleted or changed group can't move forward.
        if (Step == EntryStep.Group)
        {
            await ReloadAsync();
            // The group check is repeated on the freshly loaded catalog.
            if (!_form.Valid(EntryStep.Group)) throw new ValidationException("Danh sách nhóm đã đổi. Chọn lại nhóm Đóng gói.");
        }
        if (Step == EntryStep.Members)
        {
            // The roster is fetched at command time. Reload it on every press.
            var packing = _form.WorkingMembers();
            var before = packing.ToDictionary(id => id, _form.PeopleLabel);
            // A reload that moved the step off Members means the roster became invalid.
            await ReloadAsync(); if (Step != EntryStep.Members) throw new ValidationException("Thành viên đang làm của nhóm đã thay đổi. Vui lòng kiểm tra và xác nhận lại.");
            if (ReconfirmPacking(before)) { await TrackAsync("review_changed", "Yêu cầu xác nhận lại công nhân Đóng gói", checkpoint: true); return; }
            // The confirmed set is what later saves are compared against.
            Draft.ConfirmedMembers = packing; PackingChanges = [];
        }
        // Tiered worker confirmation rereads the catalog so removed workers send the user back.
        if (Step == EntryStep.ConfirmWorkers && _form.Tiered)
        {
            await ReloadAsync();
            if (Step != EntryStep.ConfirmWorkers) throw new ValidationException("Danh sách công nhân đã thay đổi. Chọn lại công nhân trước khi nhập sản lượng.");
        }
        // Moves to the next entry in the form's step list. Before entering Quantity, sorting
        // prefills defaults when no sorting draft exists, and other pickers prefill when the table
        // is empty.
        var next = _form.Steps[Array.IndexOf(_form.Steps, Step) + 1];
        // Prefill only when the operator actually enters that step.
        if (next == EntryStep.Quantity && _form.CanPickProducts && (IsSorting ? !_form.HasSortingDraft : Draft.Products.Count == 0))
        {
            // The defaults are read only when Quantity is actually entered.
            var products = await _session.ProductDefaults.ReadAsync();
            Guard();
            _form.ApplyProductDefaults(products);
        }
        // The step change marks the draft dirty; TrackAsync then forces the checkpoint.
        ChangeStep(next);
        await TrackAsync("step_confirmed", "Xác nhận bước nhập chấm công", checkpoint: true);
        // An empty product table opens the picker right after Quantity is entered.
        if (EmptyProductTable) { Guard(); await ChooseProductsAsync(); }
    }
    public Task ChangeMemberWorkingAsync(EntryChoice choice) => ExecuteAsync(async () =>
    {
        // Ignored without permission, while another change is pending, for ineligible or stale
        // rows, or when no group is chosen.
        if (!CanChangePackingMembers || PendingMemberChange || !choice.Eligible || !Members.Contains(choice) ||
            _form.Group is not { } group) return;
        var worker = new SelectionOption(choice.Id, choice.Name, choice.Code, "", false, true);
        // The new state is the opposite of the row's current state; a pause gets a resume time
        // below.
        var working = !choice.Working; DateTime? until = null;
        var groupTitle = group.Name + " · Xưởng " + _factory;
        if (working)
        {
            // Setting a worker back to working needs only a confirmation, with no resume time.
            if (!await _ui.Dialogs.ConfirmWorkerWorkingAsync(groupTitle, worker)) return;
        }
        else do
        {
            // The resume time is worked out before each dialog. If the clock crosses into another
            // resume time while the dialog is open, the loop asks again with the new time, so the
            // sent time is the one the user saw.
            until = VietnamTime.NextPackingResume(_ui.Clock.Now);
            if (!await _ui.Dialogs.ConfirmTemporaryLeaveAsync(new(groupTitle, [worker],
                "Tự trở lại: " + until.Value.ToString("HH:mm · dd/MM/yyyy", Display.Vietnam) + " (giờ Việt Nam)"))) return;
            // Guard after each confirmation stops the loop if the window closed or access was
            // lost.
            Guard();
        } while (until != VietnamTime.NextPackingResume(_ui.Clock.Now));
        Guard();
        // Permission may change while asking; recheck before preserving the exact pending request.
        GroupService.RequireSetMemberWorking(_ui.Session.User, AppPlatform.Wpf, _factory);
        // IsWorking true always pairs with a null pause time, which is the same rule LoadAsync
        // checks on restore.
        Draft.PendingMemberChange = new("groups.member.working") { FactoryId = _factory, DatabaseId = _ui.Session.DatabaseId,
            Id = group.GroupId, Ids = [choice.Id], IsWorking = working, ExpectedPauseUntil = until };
        // The draft is marked dirty so the send path's checkpoint writes the pending change first.
        MarkDirty(); await SendPendingMemberChangeAsync();
    });
    private async Task SendPendingMemberChangeAsync()
    {
        // First preserve the pending identity locally. A crash after CRM completion can verify it with the same request ID.
        var request = Draft.PendingMemberChange!; await CheckpointAsync(); Guard();
        // Only a CRM rejection is caught. Any other failure leaves the pending change in the draft
        // for a retry.
        string? rejected = null;
        try { await _session.SetMemberWorkingAsync(request, Draft.Workflow); }
        catch (GroupMemberChangeRejectedException error) { rejected = error.Message; }
        // The roster is reloaded whether the change succeeded or was rejected, to show the real
        // state.
        Guard(); await ReloadAsync();
        // Clearing the confirmed members means the roster must be confirmed again after any
        // change.
        Draft.PendingMemberChange = null; Draft.ConfirmedMembers = []; MarkDirty();
        // If the checkpoint fails, the pending change is restored in memory so memory keeps the
        // last checkpointed state, and the error propagates.
        try { await CheckpointAsync(); }
        catch { Draft.PendingMemberChange = request; MarkDirty(); throw; }
        // If the group disappeared, the user goes back to choosing a group.
        if (_form.Group is null) ChangeStep(EntryStep.Group);
        // The rejection message is set after the reload, so it is the message shown.
        if (rejected is not null) _error = rejected;
    }
    private async Task SendPendingAsync()
    {
        // The forced checkpoint in TrackAsync puts the pending request on disk before anything is
        // sent.
        await TrackAsync("save_clicked", "Xác minh phiếu chấm công với CRM", checkpoint: true); Guard();
        // Times only the send, up to the completed audit.
        var sending = Stopwatch.StartNew();
        AttendanceResult receipt;
        // Other send failures propagate and leave the request pending for verification with the
        // same ID.
        try { receipt = await _session.SendAsync(Draft.Pending!, Draft.Workflow); }
        catch (AttendanceRejectedException error)
        {
            // 422 is a business decision, not a lost packet. Replaying it would hide the rule being enforced.
            Guard();
            await TrackAsync("attempt_failed", "CRM đã từ chối phiếu chấm công", error: error);
            Guard();
            // Keeps the rejected request so it can be put back if the checkpoint fails.
            var rejected = Draft.Pending!;
            // Confirmed members are snapshotted before the reload that follows.
            var before = Draft.ConfirmedMembers.Distinct().ToDictionary(id => id, _form.PeopleLabel);
            // A rejection clears the pending request and returns to Quantity with the numbers
            // kept.
            Draft.Pending = null; Draft.Step = EntryStep.Quantity; _review = null; MarkDirty();
            // If this checkpoint fails, memory is set back to the pending request, matching the
            // last checkpoint, and the error propagates.
            try { await CheckpointAsync(); }
            catch { Draft.Pending = rejected; MarkDirty(); throw; }
            // Reload exactly like a new attempt; numbers remain, visible roster membership always wins.
            _catalogReady = false; await ReloadAsync();
            // A changed roster is treated as the reason; the user is sent to Members and the
            // rejection is not rethrown.
            if (ReconfirmPacking(before))
            {
                await TrackAsync("review_changed", "CRM yêu cầu xác nhận lại công nhân Đóng gói", checkpoint: true);
                return;
            }
            // Rethrown so ExecuteAsync shows CRM's message; that handler skips auditing this
            // exception type.
            throw;
        }
        Guard();
        // Completion is audited with the receipt before the local draft is deleted.
        await TrackAsync("completed", "Đã xác nhận phiếu chấm công", receipt: receipt, saveDurationMs: sending.ElapsedMilliseconds);
        Guard();
        // Delete the checkpoint before promoting the completed window. A failed delete leaves it retryable.
        await _session.CompleteAsync(); Guard();
        // Setting Saved makes Ready false, so no further commands run, and no more checkpoints are
        // written.
        Saved = receipt; _dirty = false; Finished?.Invoke();
    }
    private async Task TrackAsync(string stage, string description, bool checkpoint = false, AttendanceResult? receipt = null, Exception? error = null, long? saveDurationMs = null, bool defer = false)
    {
        // The entry is captured from the draft before the checkpoint, so it records the state the
        // stage describes.
        var entry = _audit.Capture(Draft, _form.People, stage, description, receipt, error, saveDurationMs);
        // A forced write happens even when nothing is dirty.
        if (checkpoint) await CheckpointAsync(force: true);
        // Deferred writes go into the observation queue when one is present; otherwise the write
        // is awaited inline.
        if (defer && _ui.QueueReadObservation is { } queue) queue(() => _audit.WriteAsync(entry));
        else await _audit.WriteAsync(entry);
    }
    /// <summary>
    /// Raising the revision lets a checkpoint already running notice this edit.
    /// </summary>
    private void MarkDirty() { _dirty = true; _revision++; Changed(nameof(DraftStatus)); }
    public async Task AutoCheckpointAsync()
    {
        // Skips while a command runs, when nothing changed, while a request is pending, and before
        // the first load.
        if (!Ready || !_dirty || Pending || !_loaded) return;
        // A failure shows a message without throwing, so a background timer caller is not
        // disturbed.
        try { await CheckpointAsync(); }
        catch (Exception error) { _error = "Chưa giữ được bản nháp. " + error.Message; Changed(nameof(Error)); Changed(nameof(HasError)); }
    }
    private async Task CheckpointAsync(bool force = false)
    {
        // The skip conditions are read after entering the gate, so a caller that waited sees the
        // latest state.
        await _checkpointGate.WaitAsync();
        try
        {
            // No writes after close or save. A clean draft is written only when forced.
            if (!_loaded || _closed || Saved is not null || (!_dirty && !force)) return;
            // For example, if revision 5 is captured and an edit moves it to 6 during the write,
            // _dirty stays true for the next checkpoint.
            var revision = _revision; await _session.CheckpointAsync(Draft); _hasCheckpoint = true; _dirty = revision != _revision; Changed(nameof(DraftStatus));
        }
        finally { _checkpointGate.Release(); }
    }
    /// <summary>
    /// Returns false when busy, already closed, declined or failed. The draft is kept when a save
    /// or member change is pending, or when nothing loaded; otherwise it is deleted after
    /// confirmation.
    /// </summary>
    public async Task<bool> CloseAsync()
    {
        if (_busy || _closed) return false;
        // This intentionally retains the pending workflow until its confirmation is known.
        var keepDraft = Pending || PendingMemberChange || !_loaded; _busy = true; Changed();
        try
        {
            // The kept branch leaves the draft file in place, with its pending request ID, for
            // verification on reopen.
            if (keepDraft)
            {
                var title = Pending ? "Phiếu chấm công đang chờ CRM xác minh." : PendingMemberChange ? "Thay đổi trạng thái Đóng gói đang chờ CRM xác minh." : "Chưa xác minh được dữ liệu của lượt chấm công.";
                // A submitted request must not be deleted casually: keep its remote request ID for retry.
                if (!await _ui.Dialogs.ConfirmAsync("Đóng cửa sổ chấm công?", title + " Ứng dụng sẽ giữ dữ liệu để kiểm tra khi mở lại.", "Đóng cửa sổ")) return false;
                // Force-checkpoints the draft only when it was loaded, so a draft that failed to
                // load is never rewritten.
                if (_loaded) await TrackAsync("draft_closed", "Đóng cửa sổ và giữ yêu cầu chờ xác minh", checkpoint: true);
                // Closing here makes later Guard calls throw and stops checkpoints.
                _closed = true;
            }
            else
            {
                // Cancelling deletes the draft, so the next session starts at the first step.
                if (!await _ui.Dialogs.ConfirmCancelAttendanceAsync(MenuCatalog.Get(_menu).Title + " · Xưởng " + _factory + "\n\nThông tin đang nhập của lượt này sẽ bị xóa. Lần tạo chấm công tiếp theo sẽ bắt đầu từ bước đầu.")) return false;
                // Holding the gate keeps a checkpoint from writing while the draft is deleted.
                await _checkpointGate.WaitAsync();
                // The flags change only after CompleteAsync succeeds, so a failed delete leaves
                // the window open and the draft still held.
                try { await _session.CompleteAsync(); _closed = true; _dirty = _hasCheckpoint = false; }
                finally { _checkpointGate.Release(); }
                await TrackAsync("cancelled", "Đã hủy và xóa bản nháp chấm công");
            }
            // True only when the window may close.
            return true;
        }
        catch (Exception error) { _error = (keepDraft ? "Chưa giữ được bản nháp. " : "Chưa xóa được bản nháp chấm công. ") + error.Message; return false; }
        finally { _busy = false; Changed(); }
    }
    /// <summary>
    /// Marks the window closed without any dialog. Later Guard calls throw and checkpoints stop,
    /// but the draft file stays.
    /// </summary>
    public void Detach() => _closed = true;
}
