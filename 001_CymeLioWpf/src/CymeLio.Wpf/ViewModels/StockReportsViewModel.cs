/*
 * Loads stock import receipts or reconciliation reports for a date range, turns them into
 * filtered, numbered rows, and opens detail, pending-receipt and creation dialogs from them.
 * LoadAsync stamps each run with a generation number, a cancellation token and a captured session
 * owner, and re-checks all three after every await so a superseded run drops its results.
 * ApplyFilters rebuilds the visible Rows from the cached _all array whenever search, status or
 * factory changes, without reloading. After rows load, pending remote actions and unconfirmed
 * receipts are gathered per factory when an operations service was supplied.
 */
using System.Collections.ObjectModel;
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Navigation;
using CymeLio.Presentation;
using CymeLio.Wpf.Reports;
using CymeLio.Wpf.Services;

namespace CymeLio.Wpf.ViewModels;

public sealed class StockReportsViewModel : ViewModelBase
{
    /// <summary>
    /// Creation pages cached per factory id so reopening keeps their state; the cache is emptied in
    /// OpenCreationAsync when the captured session owner changes.
    /// </summary>
    private readonly Dictionary<long, WorkImportCreateViewModel> _creationPages = [];
    private readonly IReportSource _source;
    private readonly IReportFiles _files;
    private readonly IDesktopDetailDialogs _details;
    private readonly IWorkImportOperations? _operations;
    private readonly IWorkImportCreation? _creation;
    private StockReportOwner? _creationOwner;
    /// <summary>
    /// Every row from the last accepted load, before filtering; ApplyFilters reads only this array.
    /// </summary>
    private StockReportRow[] _all = [];
    private DateTime _from;
    private DateTime _to;
    private string _search = "";
    /// <summary>
    /// Id -1 means no status filter; ApplyFilters compares other ids with each row's ReceiptStatus.
    /// </summary>
    private PickerOption _statusFilter = new(-1, "Tất cả trạng thái");
    private bool _isLoading;
    /// <summary>
    /// Incremented by every LoadAsync; a run or a row command whose stored value no longer matches
    /// has been superseded and stops.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Owner of the accepted rows, null while loading; ApplyFilters shows nothing unless it is
    /// still current.
    /// </summary>
    private StockReportOwner? _loadedOwner;
    private CancellationTokenSource? _loading;
    public bool IsReconciliation { get; }
    private MenuId Menu => IsReconciliation ? MenuId.WorkImportResults : MenuId.WorkImportList;
    public string DateLabel => IsReconciliation ? "Ngày nghiệp vụ" : "Ngày tạo phiếu";
    public string TimeLabel => IsReconciliation ? "Chốt lúc" : "Tạo lúc";
    public string PersonLabel => IsReconciliation ? "Người chốt" : "Người tạo";
    public string SearchPlaceholder => IsReconciliation ? "Mã đối soát, sản phẩm…" : "Mã phiếu, sản phẩm…";
    public string SearchHelp => IsReconciliation ? "Tìm theo mã đối soát, sản phẩm hoặc người chốt." : "Tìm theo mã phiếu, sản phẩm, người tạo hoặc người xác nhận.";
    public DateTime From { get => _from; set { if (Set(ref _from, value.Date)) LoadAsync(); } }
    public DateTime To { get => _to; set { if (Set(ref _to, value.Date)) LoadAsync(); } }
    public string Search { get => _search; set { if (Set(ref _search, value)) ApplyFilters(); } }
    public PickerOption[] StatusOptions { get; } = [new(-1, "Tất cả trạng thái"), new(0, "Chưa xác nhận"), new(1, "Đã xác nhận")];
    public PickerOption StatusFilter { get => _statusFilter; set { if (value is not null && Set(ref _statusFilter, value)) ApplyFilters(); } }
    public bool IsReceiptList => !IsReconciliation;
    public bool CanCreateX1 => CanCreateAt(1);
    public bool CanCreateX5 => CanCreateAt(5);
    public bool CanReadReports => MayRead(Ui.Session, Menu);

    /// <summary>
    /// With a database id set, access needs a factory grant that matches the factory (any grant
    /// when factory is null or 0) and passes Access.Can for that grant's own factory; otherwise
    /// Access.Can decides alone with the given factory.
    /// </summary>
    internal static bool MayRead(CurrentSession session, MenuId menu, long? factory = null) =>
        session.DatabaseId != Guid.Empty
            ? session.User?.FactoryGrants.Any(grant => (!factory.HasValue || factory.Value == 0 || grant.FactoryId == factory.Value) && Access.Can(session.User, menu, AppPlatform.Wpf, grant.FactoryId)) == true
            : Access.Can(session.User, menu, AppPlatform.Wpf, factory);
    /// <summary>
    /// Only the receipt list can create, and only with a creation service, a database id and an
    /// unblocked account.
    /// </summary>
    private bool CanCreateAt(long factory) =>
        !IsReconciliation && _creation is not null && Ui.Session.DatabaseId != Guid.Empty && !Ui.Session.AccountBlocked &&
        WorkImportService.CanCreateAt(Ui.Session.User, AppPlatform.Wpf, factory);
    /// <summary>
    /// EmptyText is raised here because its wording depends on the loading state.
    /// </summary>
    public bool IsLoading { get => _isLoading; private set { if (Set(ref _isLoading, value)) Changed(nameof(EmptyText)); } }
    public string CountText => $"{Rows.Count} phiếu";
    public string EmptyText => IsLoading ? "Đang tải danh sách…" : HasError ? "Chưa tải được danh sách" : _all.Length == 0 ? "Chưa có phiếu trong thời gian này" : "Không có phiếu phù hợp";
    public ObservableCollection<StockReportRow> Rows { get; } = [];
    public ObservableCollection<StockPendingAction> PendingActions { get; } = [];
    public ObservableCollection<StockPendingReceipt> PendingReceipts { get; } = [];
    public AsyncCommand RefreshCommand { get; }
    public AsyncCommand CreateX1Command { get; }
    public AsyncCommand CreateX5Command { get; }
    public StockReportsViewModel(
        bool reconciliation,
        IReportSource source,
        IReportFiles files,
        IDesktopDetailDialogs details,
        CymeLio.Presentation.PresentationContext ui,
        IWorkImportOperations? operations = null,
        IWorkImportCreation? creation = null)
        : base(ui)
    {
        IsReconciliation = reconciliation;
        _source = source; _files = files; _details = details; _operations = operations; _creation = creation;
        _to = ui.Clock.Now.Date;
        // The range counts today: reconciliation spans 30 days for admins and 10 otherwise,
        // receipts 15 and 7. For a non-admin receipt list, AddDays(1 - 7) puts From six days back,
        // covering seven days.
        _from = _to.AddDays(1 - (reconciliation ? ui.Session.User?.IsAdmin == true ? 30 : 10 : ui.Session.User?.IsAdmin == true ? 15 : 7));
        RefreshCommand = new AsyncCommand(LoadAsync);
        CreateX1Command = Command(() => OpenCreationAsync(1));
        CreateX5Command = Command(() => OpenCreationAsync(5));
    }
    /// <summary>
    /// The filter alone handles row visibility; reloading is needed only for the per-factory
    /// pending lists, which exist only with an operations service.
    /// </summary>
    protected override void OnFactoryChanged() { ApplyFilters(); if (_operations is not null) LoadAsync(); }
    public override async Task LoadAsync()
    {
        Changed(nameof(CanCreateX1)); Changed(nameof(CanCreateX5)); Changed(nameof(CanReadReports));
        ConfigureFactories(null, Menu);
        // The scope from UseFactory(0) is held across every await below and disposed when the
        // method exits.
        using var _ = Ui.Session.UseFactory(0);
        int generation = ++_generation;
        // Cancelling the previous run's token makes its Task.Run and checks stop; the new source
        // replaces it.
        _loading?.Cancel();
        _loading?.Dispose();
        _loading = new CancellationTokenSource();
        var token = _loading.Token;
        var owner = StockReportOwner.Capture(Ui);
        _loadedOwner = null;
        // State is cleared before the first await so rows from an older range or session never
        // show during loading.
        IsLoading = true; Error = ""; _all = []; Rows.Clear(); PendingActions.Clear(); PendingReceipts.Clear(); Changed(nameof(CountText));
        try
        {
            // Returning here still runs the finally block, which clears IsLoading.
            if (!CanReadReports) return;
            if (From > To)
                throw new InvalidOperationException("Từ ngày phải trước hoặc bằng Đến ngày.");
            // Loading and row projection run outside the UI thread.
            var from = DateOnly.FromDateTime(From);
            var to = DateOnly.FromDateTime(To);
            StockReportRow[] rows = await Task.Run(async () =>
            {
                if (IsReconciliation)
                {
                    var reconciliations = await _source.LoadReconciliationsAsync(from, to, token);
                    token.ThrowIfCancellationRequested();
                    // Newest business date first, ties broken by newer id; the index from Select
                    // gives the initial row numbers, which ApplyFilters renumbers.
                    return reconciliations.OrderByDescending(r => r.BusinessDate).ThenByDescending(r => r.Id).Select((report, index) =>
                        new StockReportRow(index + 1, report.Code, ReportText.Day(report.BusinessDate), ReportText.Time(report.ClosedAt), report.ClosedBy,
                            report.Matches ? "Khớp" : $"{report.DifferenceCount} không khớp", !report.Matches,
                            report.Code + " " + report.ClosedBy + " " + string.Join(" ", report.Lines.Select(l => l.Code + " " + l.Name)),
                            new AsyncCommand(() => OpenAsync(generation, report.FactoryId, () => new StockReportDetailViewModel(report, _files, Ui))))
                            { ReportId = report.Id, FactoryId = report.FactoryId }).ToArray();
                }
                var imports = await _source.LoadImportsAsync(from, to, token);
                token.ThrowIfCancellationRequested();
                // Receipts are ordered by id alone, newest first, and their code is the id
                // prefixed with '#'.
                return imports.OrderByDescending(r => r.Id).Select((report, index) =>
                    {
                        string code = "#" + report.Id;
                        return new StockReportRow(index + 1, code, ReportText.Day(report.BusinessDate), ReportText.Time(report.CreatedAt), report.Creator, report.StatusText,
                            report.Status != 1 || report.Deleted,
                            code + " " + report.Creator + " " + report.Approver + " " + string.Join(" ", report.Lines.Select(l => l.Code + " " + l.Name)),
                            new AsyncCommand(() => OpenAsync(generation, report.FactoryId, () => new StockReportDetailViewModel(report, _files, Ui))))
                        { ReportId = report.Id, FactoryId = report.FactoryId, ReceiptStatus = report.Status, DisplayCode = code.Length > 15 ? code[..6] + "…" + code[^8..] : code };
                    }).ToArray();
            }, token);
            // After the background work the run may be stale, cancelled, or under a different
            // session, and in any of those cases its rows are discarded.
            if (generation != _generation || token.IsCancellationRequested || !owner.IsCurrent(Ui)) return;
            _loadedOwner = owner;
            _all = rows;
            ApplyFilters();
            // Rows are shown before the slower per-factory checks below finish.
            IsLoading = false;
            if (_operations is not null)
                foreach (long factory in Factories.Where(f => f.Id > 0 && (FactoryId == 0 || f.Id == FactoryId)).Select(f => f.Id).ToArray())
                {
                    if (generation != _generation || token.IsCancellationRequested || !owner.IsCurrent(Ui)) return;
                    var recovery = new WarehouseActionFlow(_operations, Ui, Menu);
                    await recovery.RestoreAsync(factory);
                    if (generation != _generation || token.IsCancellationRequested || !owner.IsCurrent(Ui)) return;
                    RemoteCall? call = recovery.Pending;
                    if (call is not null)
                        PendingActions.Add(new($"Xưởng {factory} · #{call.Id} · Yêu cầu {call.RequestId:D} đang chờ", Command(() => VerifyAsync(recovery, call))));
                    if (!IsReconciliation)
                    {
                        long? id = await _operations.ReadCurrentWorkImportIdAsync(factory);
                        if (generation != _generation || token.IsCancellationRequested || !owner.IsCurrent(Ui)) return;
                        if (id is { } pendingReceipt)
                            PendingReceipts.Add(new($"Xưởng {factory} · Phiếu #{pendingReceipt} chưa xác nhận", ReadCommand(() => OpenPendingReceiptAsync(generation, factory, pendingReceipt))));
                    }
                }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex)
        {
            if (generation == _generation && !token.IsCancellationRequested && owner.IsCurrent(Ui))
            {
                Error = ex.Message;
                await ReportDiagnostics.WriteAsync(Ui, ex, IsReconciliation ? "WPF.Reconciliation.Load" : "WPF.Import.Load", defer: true);
            }
        }
        finally { if (generation == _generation) { IsLoading = false; Changed(nameof(EmptyText)); } }
    }
    private async Task VerifyAsync(WarehouseActionFlow flow, RemoteCall call)
    {
        // The message depends on whether the retried result carries a receipt; the finally block
        // reloads even when the retry throws.
        try { var retried = await flow.RetryAsync(call); Success = retried.Receipt is null ? $"Đã xác minh thao tác cho phiếu #{retried.Id}." : $"Đã xác nhận phiếu #{retried.Id}."; }
        finally { await LoadAsync(); }
    }
    private async Task OpenPendingReceiptAsync(int generation, long factory, long id)
    {
        // Access is rechecked for this factory, since rights or the session may have changed after
        // the row was built.
        if (_operations is null || generation != _generation || _loadedOwner?.IsCurrent(Ui) != true || !Access.Can(Ui.Session.User, Menu, AppPlatform.Wpf, factory)) return;
        WorkImportReceiptDetails detail = await _operations.ReadWorkImportReceiptAsync(factory, id, Menu);
        if (generation != _generation || _loadedOwner?.IsCurrent(Ui) != true) return;
        var receipt = new StockReportDetailViewModel(StockReportDetailViewModel.ToReport(detail), _files, Ui);
        await receipt.EnableOperationsAsync(_operations, Menu, detail);
        if (generation != _generation || _loadedOwner?.IsCurrent(Ui) != true) return;
        await _details.ShowAsync(receipt, receipt.Title);
        // Reloads after the dialog closes, because the receipt may have been confirmed there,
        // unless a newer load or session took over.
        if (generation == _generation && _loadedOwner?.IsCurrent(Ui) == true) await LoadAsync();
    }
    private async Task OpenAsync(int generation, long factoryId, Func<StockReportDetailViewModel> create)
    {
        if (generation != _generation) return;
        // If the session or rights changed, re-filtering hides rows the user can no longer read,
        // and the error asks for a reload.
        if (_loadedOwner?.IsCurrent(Ui) != true || !CanRead(factoryId))
        {
            ApplyFilters();
            Error = "Phiên hoặc quyền xem phiếu đã thay đổi. Vui lòng tải lại.";
            return;
        }
        var detail = create();
        if (_operations is not null)
        {
            try { await detail.EnableOperationsAsync(_operations, Menu); }
            catch (Exception ex) { if (generation == _generation && _loadedOwner?.IsCurrent(Ui) == true) Error = ex.Message; return; }
        }
        if (generation != _generation || _loadedOwner?.IsCurrent(Ui) != true || !CanRead(factoryId)) return;
        await _details.ShowAsync(detail, detail.Title);
        if (generation == _generation && _loadedOwner?.IsCurrent(Ui) == true)
            if (detail.Mutated || detail.HasPendingAction) await LoadAsync();
    }
    private async Task OpenCreationAsync(long factory)
    {
        if (!CanCreateAt(factory) || _creation is null) return;
        StockReportOwner owner = StockReportOwner.Capture(Ui);
        // StockReportOwner values are compared by !=, and a different owner drops every cached
        // page, so one session's drafts are not reused in another.
        if (_creationOwner != owner)
        {
            _creationPages.Clear();
            _creationOwner = owner;
        }
        if (!_creationPages.TryGetValue(factory, out WorkImportCreateViewModel? creation))
            _creationPages.Add(factory, creation = new WorkImportCreateViewModel(_creation, Ui, _details, factory, _files));
        string title = $"Tạo phiếu nhập kho Xưởng {factory}";
        // Each await below can outlast a logout or a rights change, so ownership and permission
        // are checked again after each one.
        await creation.TrackPageAsync(new(PageKind.Creation, 0, MenuId.WorkImportCreate, CatalogKind.Product, 0, default, default, factory), title, deferReadObservations: true);
        if (!owner.IsCurrent(Ui) || !CanCreateAt(factory)) return;
        await creation.LoadAsync();
        if (!owner.IsCurrent(Ui) || !CanCreateAt(factory)) return;
        // A changed ListRevision after the dialog closes means the creation page altered the list,
        // so the report is reloaded.
        int before = creation.ListRevision;
        await _details.ShowAsync(creation, title);
        // The user may log out or change factory while the page is open.
        if (creation.ListRevision != before && owner.IsCurrent(Ui) && CanReadReports) await LoadAsync();
    }
    private void ApplyFilters()
    {
        Rows.Clear();
        if (_loadedOwner?.IsCurrent(Ui) == true)
            foreach (var row in _all.Where(r => CanRead(r.FactoryId) && Display.Matches(r.SearchText, Search) && (IsReconciliation || StatusFilter.Id < 0 || r.ReceiptStatus == StatusFilter.Id)))
                Rows.Add(row with { Index = Rows.Count + 1 });
        Changed(nameof(CountText)); Changed(nameof(EmptyText));
    }
    /// <summary>
    /// A specific factory is passed to Access.Can only when the id is positive and the session has
    /// a database id or factory grants; otherwise null is passed.
    /// </summary>
    private bool CanRead(long factoryId) => FactoryVisible(factoryId) && Access.Can(Ui.Session.User, Menu, AppPlatform.Wpf, factoryId > 0 && (Ui.Session.DatabaseId != Guid.Empty || Ui.Session.User?.FactoryGrants.Length > 0) ? factoryId : null);
}
