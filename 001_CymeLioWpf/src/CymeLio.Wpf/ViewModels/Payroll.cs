/*
 * Backs a monthly payroll screen. It holds the chosen month, factory, department and search text,
 * a loaded snapshot, and the filtered selection built from that snapshot. Its commands print a
 * payroll PDF batch, print a roster, reload, open the last PDF and retry syncing. Changing Month
 * or the factory reloads the data, while Search and SelectedPart only re-run ApplyFilters on data
 * already held. A batch can be paused, and the paused batch locks the filters. Most Can* and *Text
 * properties are computed from shared private fields, so code that changes those fields must raise
 * Changed for every dependent name.
 */
using System.Collections.ObjectModel;
using CymeLio.Application.Services;
using CymeLio.Presentation;
using CymeLio.Wpf.Reports;
using CymeLio.Wpf.Services;

namespace CymeLio.Wpf.ViewModels;

public sealed partial class PayrollViewModel : ViewModelBase, IPreparedReportAccess
{
    readonly IReportSource _source;
    readonly IReportFiles _files;
    readonly PayrollJournal _journal;
    readonly IDesktopDetailDialogs _details;
    readonly Dictionary<long, PayrollSelection> _workerSelections = [];
    readonly long? _ownerId;
    /// <summary>
    /// _snapshot gates printing through its CanPrint flag and prepared-data access, while
    /// _selection feeds the totals, counts and print checks.
    /// </summary>
    PayrollSnapshot? _snapshot;
    PayrollSelection? _selection;
    PayrollSnapshot? _projectedSnapshot;
    CancellationTokenSource? _loading;
    DateTime _month;
    string _search = "";
    ReportPart _part;
    bool _isLoading;
    int _generation;
    PayrollPrintJob? _lastPdf;
    bool _hasPending;
    bool _refreshingJournal;
    PayrollBatchInfo? _pausedBatch;
    PayrollSelection? _generatingSelection;
    bool _generating;
    bool _pauseRequested;
    string _progressText = "";
    /// <summary>
    /// Each of these two flags, when set, disables both print commands on its own.
    /// </summary>
    bool _cacheConsumed;
    bool _uniformUnverified;
    bool _syncing;
    string _downloadText = "";
    int _printRun;
    long? _selectedWorkerId;

    event Action<PayrollSnapshot>? JournalSnapshotChanged;

    public PayrollViewModel(
        IReportSource source,
        IReportFiles files,
        PayrollJournal journal,
        IDesktopDetailDialogs details,
        PresentationContext ui)
        : base(ui)
    {
        // The id-0 entry uses the same caption that PrintScopeText falls back to when no part is
        // chosen.
        Parts.Add(new(0, "Tất cả bộ phận"));
        _source = source; _files = files; _journal = journal; _details = details;
        // This stays null when the session has no user.
        _ownerId = ui.Session.User?.Id;
        // Truncates the clock to the first day of the current month, so day 17 becomes day 1 of
        // that month.
        _month = new(ui.Clock.Now.Year, ui.Clock.Now.Month, 1);
        PrintCommand = new(() => RunAsync(() => PrintAsync(null, PayrollPrintLayout.DailySummary)));
        PrintRosterCommand = new(() => RunAsync(PrintRosterAsync));
        // Unlike the other commands, refresh calls LoadAsync directly rather than through
        // RunAsync.
        RefreshCommand = new(LoadAsync);
        OpenPdfCommand = new(() => RunAsync(OpenLastPdfAsync));
        RetrySyncCommand = new(() => RunAsync(SyncAsync));
        PauseCommand = new(() =>
        {
            (_files as IPausablePayrollFiles)?.RequestPause();
            // Setting this makes CanPause false, so a second pause cannot be requested while the
            // first is pending.
            _pauseRequested = true;
            _progressText = "Đang tạm dừng sau công nhân hiện tại…";
            NotifyBatch();
            return Task.CompletedTask;
        });
        // Every property that reads IsBusy is recomputed here whenever IsBusy changes.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(IsBusy)) return;
            Changed(nameof(CanPrint)); Changed(nameof(CanPrintRoster));
            Changed(nameof(CanEditFilters)); Changed(nameof(CanChooseFactory));
            Changed(nameof(CanChooseMonth)); Changed(nameof(CanRetrySync));
        };
    }

    public DateTime Month
    {
        get => _month;
        set
        {
            var first = new DateTime(value.Year, value.Month, 1);
            // Set returns false for the same first-of-month value, so picking another day in the
            // same month does not reload.
            if (Set(ref _month, first)) { Changed(nameof(MonthText)); LoadAsync(); }
        }
    }

    public string MonthText => PayrollMonth.From(Month).ToString();

    public string Search
    {
        get => _search;
        set { if (Set(ref _search, value)) ApplyFilters(); }
    }

    public ReportPart SelectedPart
    {
        get => _part;
        set
        {
            if (!Set(ref _part, value)) return;
            ApplyFilters();
            Changed(nameof(PrintScopeText));
        }
    }
    public ObservableCollection<ReportPart> Parts { get; } = [];
    public ObservableCollection<PayrollWorkerRow> Rows { get; } = [];
    /// <summary>
    /// The row is found by the stored worker id, so the selection survives Rows being rebuilt.
    /// Assigning null keeps the old id but still raises Changed.
    /// </summary>
    public PayrollWorkerRow? SelectedRow { get => Rows.FirstOrDefault(r => r.Worker.Id == _selectedWorkerId); set { if (value != null) _selectedWorkerId = value.Worker.Id; Changed(nameof(SelectedRow)); } }
    public bool IsLoading
    {
        get => _isLoading;
        private set { if (Set(ref _isLoading, value)) { Changed(nameof(CanPrint)); Changed(nameof(CanPrintRoster)); Changed(nameof(HasPdf)); Changed(nameof(EmptyText)); NotifyStages(); } }
    }
    public bool CanUsePreparedData => _snapshot is { } data && PreparedReportAccess.Allows(Ui.Session, data.SessionId, data.OfflineUntil, data.FactoryId, data.DatabaseId);
    /// <summary>
    /// Factory choice requires the base rule, editable filters, and an account that is not flagged
    /// unverified.
    /// </summary>
    public override bool CanChooseFactory => base.CanChooseFactory && CanEditFilters && !Ui.Session.AccountUnverified;
    protected override void OnFactoryChanged() => LoadAsync();
    public bool CanChooseMonth => CanEditFilters && !Ui.Session.AccountUnverified;
    /// <summary>
    /// A paused batch locks month, factory and part until it is finished, so the batch cannot
    /// change scope.
    /// </summary>
    public bool CanEditFilters => IsReady && _pausedBatch is null;
    public string PrintCaption => _pausedBatch is not null ? "In tiếp" : "In lương";
    public bool HasBatchProgress => _generating || _pausedBatch is not null;
    public bool CanPause => _generating && !_pauseRequested;
    public string BatchProgressText => _progressText;
    /// <summary>
    /// While loading, this shows the download text if any, otherwise a generic loading caption.
    /// After loading, the caption depends on whether a snapshot exists.
    /// </summary>
    public string LoadStageText => IsLoading ? _downloadText.Length > 0 ? _downloadText : "Đang tải…" : _snapshot is not null ? "Đã tải đủ" : "Chưa có dữ liệu";
    public string PdfStageText => _generating || _pausedBatch is not null ? BatchProgressText : HasPdf ? "Đã tạo PDF" : "Chưa tạo PDF";
    /// <summary>
    /// Precedence: syncing, then a running or paused batch, then an openable PDF (acknowledged,
    /// then split on whether anything was written), then pending journal work, then a dash.
    /// </summary>
    public string CrmStageText => _syncing ? "Đang xác nhận…" : _generating || _pausedBatch is not null ? "Chờ tạo PDF" : HasPdf ? _lastPdf?.Acknowledged == true ? HasPayrollWrites(_lastPdf.Calculation) ? "Đã xác nhận" : "Không có phiếu hoặc khoản mới" : "Chờ đồng bộ" : HasPending ? "Có đợt chờ đồng bộ" : "—";
    public bool CanRetrySync => HasPending && !_syncing && !IsBusy && !IsLoading && JournalScope is not null;

    public string PrintScopeText
    {
        get
        {
            // Precedence: the selection being generated, then a paused batch whose worker is in
            // the current selection, then the last PDF's summary, then the live filters.
            if (_generatingSelection is { } work)
                return BatchScope(work.Month, work.FactoryName, work.Department, work.PrintedWorkerCount, work.Receipts.Length);
            if (_pausedBatch is { } paused && _selection?.ForWorker(paused.WorkerId) is { } same)
                return BatchScope(paused.Month, same.FactoryName, same.Department, paused.WorkerIds.Length, same.Receipts.Length);
            if (HasPdf && _lastPdf?.Summary is { } printed)
                return BatchScope(printed.Month, _snapshot?.FactoryName ?? (FactoryId == 0 ? "X1 + X5" : FactoryName), printed.Department, printed.WorkerCount, printed.ReceiptIds.Length);

            // During a load the snapshot name is ignored, because it may belong to the previous
            // month or factory.
            var factory = !IsLoading ? _snapshot?.FactoryName : null;
            factory ??= FactoryId == 0 ? "X1 + X5" : FactoryName;
            return $"{MonthText} · {factory} · {_part?.Name ?? "Tất cả bộ phận"}";
        }
    }

    /// <summary>
    /// Both counts use the N0 format with Display.Vietnam formatting.
    /// </summary>
    static string BatchScope(PayrollMonth month, string? factory, string department, int workers, int receipts)
        => $"{month} · {factory} · {department} · {workers.ToString("N0", Display.Vietnam)} công nhân · {receipts.ToString("N0", Display.Vietnam)} phiếu";

    /// <summary>
    /// ReceiptIds is read directly, while each optional id array counts only if it is non-null and
    /// non-empty. For example, no receipts but one uniform id gives true.
    /// </summary>
    static bool HasPayrollWrites(PayrollCalculation request)
        => request.ReceiptIds.Length != 0
            || request.WorkUniformIds is { Length: > 0 }
            || request.WorkPunishmentIds is { Length: > 0 }
            || request.WorkAdvanceIds is { Length: > 0 }
            || request.WorkTaxIds is { Length: > 0 }
            || request.WorkSupportIds is { Length: > 0 }
            || request.WorkBonusIds is { Length: > 0 }
            || request.WorkRewardIds is { Length: > 0 }
            || request.WorkContributionIds is { Length: > 0 };

    /// <summary>
    /// Amounts appear only when no batch is running or paused and the last PDF can still be opened.
    /// </summary>
    public string PrintAmountsText => !_generating && _pausedBatch is null && HasPdf && _lastPdf?.Summary is { } summary
        ? "Tiền công " + Display.Money(summary.Total) + " · Thực lĩnh " + Display.Money(summary.NetTotal) : "";
    public AsyncCommand PauseCommand { get; }
    /// <summary>
    /// A blocked account can print only when prepared data is usable. PayrollAccess is also told
    /// whether the session has an empty database id.
    /// </summary>
    public bool CanPrint => !IsBusy && !IsLoading && !_cacheConsumed && !_uniformUnverified && _selection is { } data && data.HasPrintableWorkers && _snapshot?.CanPrint == true && (!Ui.Session.AccountBlocked || CanUsePreparedData) && PayrollAccess.CanPrint(Ui.Session.User, FactoryId, Ui.Session.DatabaseId == Guid.Empty);
    /// <summary>
    /// Differs from CanPrint in two ways: it refuses during a paused batch, and it needs any
    /// workers rather than printable ones.
    /// </summary>
    public bool CanPrintRoster => !IsBusy && !IsLoading && !_cacheConsumed && !_uniformUnverified && _pausedBatch is null && _selection is { Workers.Length: > 0 } && _snapshot?.CanPrint == true && (!Ui.Session.AccountBlocked || CanUsePreparedData) && PayrollAccess.CanPrint(Ui.Session.User, FactoryId, Ui.Session.DatabaseId == Guid.Empty);
    public string TotalText => _selection is null ? "—" : Display.Money(_selection.NetTotal);
    public string UniformSummary => _selection is null ? "" : PayrollAmounts.Summary(_selection, " · ");
    public string CountText => _selection is null ? "— công nhân" : $"{Rows.Count} công nhân";
    /// <summary>
    /// The loading caption wins first, then the load-error caption. Otherwise, receipts or search
    /// text choose between "no matching workers" and "no attendance this month".
    /// </summary>
    public string EmptyText { get => !IsLoading ? HasError ? "Chưa tải được dữ liệu tháng" : _snapshot?.Receipts.Length != 0 || !string.IsNullOrWhiteSpace(Search) ? "Không có công nhân phù hợp" : "Tháng này chưa có chấm công" : "Đang tải đầy đủ dữ liệu tháng…"; }
    /// <summary>
    /// A recorded print job counts only while CanOpenArchive accepts it.
    /// </summary>
    public bool HasPdf => _lastPdf is { } d && CanOpenArchive(d);
    public bool HasPending => _hasPending;

    /// <summary>
    /// Re-raises the access-dependent properties and re-filters, but skips filtering during a load.
    /// </summary>
    public void NotifyAccessChanged()
    {
        Changed(nameof(CanPrint));
        Changed(nameof(CanPrintRoster));
        Changed(nameof(HasPdf));
        Changed(nameof(CanChooseMonth));
        NotifyStages();
        if (!IsLoading) ApplyFilters();
    }

    public AsyncCommand PrintCommand { get; }
    public AsyncCommand PrintRosterCommand { get; }
    public AsyncCommand RefreshCommand { get; }
    public AsyncCommand OpenPdfCommand { get; }
    public AsyncCommand RetrySyncCommand { get; }
}
