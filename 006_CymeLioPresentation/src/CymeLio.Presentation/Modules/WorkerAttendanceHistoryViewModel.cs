/*
 * Shows one worker's attendance records for a date range, filters them by department and search
 * text, and exports the visible rows as a table. A refresh first clears the rows and the applied
 * range, then checks the dates and fetches the worker's history from the service. SetData then
 * rebuilds the department picker and keeps only the entries inside the range in _records, and
 * Filter projects those into Rows. The applied range is recorded only after a load succeeds.
 * Export and date-edit reloads reuse that recorded range rather than the pickers.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading;
using CymeLio.Application;
using CymeLio.Application.Reporting;
using CymeLio.Application.Services;
using CymeLio.Core.Rules;

namespace CymeLio.Presentation.Modules;

public sealed class WorkerAttendanceHistoryViewModel : ViewModelBase
{
    private readonly long _workerId;
    private readonly WorkerAttendanceService _service;
    private readonly CancellationToken _lifetime;
    private DateTime? _from;
    private DateTime? _to;
    /// <summary>
    /// Last range that loaded successfully. It is null while a refresh runs or after one fails, so
    /// export can tell that nothing has been applied.
    /// </summary>
    private DateTime? _appliedFrom;
    private DateTime? _appliedTo;
    private string _search = "";
    private string _workerName = "";
    private string _workerCode = "";
    private PickerOption? _department;
    /// <summary>
    /// Every entry inside the applied range before department and search filtering. Rows holds the
    /// filtered subset that the view shows.
    /// </summary>
    private WorkerAttendanceRow[] _records = [];
    private bool _hasLoadedData;
    private bool _finishedInitialLoad;
    private bool _isReadingHistory;

    public WorkerAttendanceHistoryViewModel(
        long workerId,
        WorkerAttendanceService service,
        PresentationContext ui,
        CancellationToken lifetime = default) : base(ui)
    {
        _workerId = workerId;
        _service = service;
        _lifetime = lifetime;
        // Defaults to the first day of the current month through today. For example, when Now
        // falls on the 15th, the range covers the 1st through the 15th, both at midnight.
        _from = new DateTime(ui.Clock.Now.Year, ui.Clock.Now.Month, 1);
        _to = ui.Clock.Now.Date;
    }

    public string WorkerName { get => _workerName; private set => Set(ref _workerName, value); }
    public string WorkerCode { get => _workerCode; private set => Set(ref _workerCode, value); }
    public long WorkerId => _workerId;
    public string WorkerIdText => _workerId.ToString(CultureInfo.InvariantCulture);
    public string WorkerIdCaption => "ID công nhân: " + WorkerIdText;
    public string Title => WorkerName.Length == 0
        ? "Lịch sử chấm công"
        : "Lịch sử chấm công · " + WorkerName;
    public DateTime? From { get => _from; set => Set(ref _from, value); }
    public DateTime? To { get => _to; set => Set(ref _to, value); }
    public string Search
    {
        get => _search;
        set
        {
            // Set reports whether the value changed, so Filter reruns only on a real change.
            // Filtering works in memory on _records and never calls the service.
            if (Set(ref _search, value))
                Filter();
        }
    }
    public PickerOption? SelectedDepartment
    {
        get => _department;
        set
        {
            if (Set(ref _department, value))
                Filter();
        }
    }
    public ObservableCollection<PickerOption> Departments { get; } = new();
    public ObservableCollection<WorkerAttendanceRow> Rows { get; } = new();
    /// <summary>
    /// CountText, Total and IsEmpty are computed from Rows and are re-announced by Filter after
    /// each rebuild.
    /// </summary>
    public string CountText => Rows.Count + " phiếu chấm công";
    public string Total => Display.Money(Rows.Sum(row => row.Amount));
    public bool IsEmpty => Rows.Count == 0;
    public bool HasLoadedData { get => _hasLoadedData; private set => Set(ref _hasLoadedData, value); }
    public bool FinishedInitialLoad
    {
        get => _finishedInitialLoad;
        private set => Set(ref _finishedInitialLoad, value);
    }
    public bool IsReadingHistory { get => _isReadingHistory; private set => Set(ref _isReadingHistory, value); }
    /// <summary>
    /// Once data has loaded, Departments always begins with the "all" option, so a count above one
    /// means at least one department is granted. Before the first load the list is empty, so the
    /// no-permission text shows.
    /// </summary>
    public string EmptyText => Departments.Count > 1
        ? "Chưa có phiếu chấm công phù hợp. Hãy điều chỉnh ngày hoặc bộ lọc."
        : "Tài khoản chưa được cấp quyền xem chấm công của bộ phận nào.";
    public AsyncCommand ApplyCommand => ReadCommand(RefreshAsync);
    /// <summary>
    /// Sets both bounds to today's date and then refreshes with that single-day range.
    /// </summary>
    public AsyncCommand TodayCommand => ReadCommand(async () =>
    {
        From = Ui.Clock.Now.Date;
        To = From;
        await RefreshAsync();
    });
    public AsyncCommand ExportCommand => Command(async () =>
    {
        // Captures the applied range before anything else runs. The range check comes after a
        // fresh fetch, so export always works on current data rather than the cached rows.
        var from = _appliedFrom;
        var to = _appliedTo;
        ClearRows();
        var data = await ReadHistoryAsync();
        if (!from.HasValue || !to.HasValue)
            throw new ValidationException("Hãy áp dụng khoảng ngày trước khi xuất lịch sử chấm công.");
        // Passing true makes SetData throw if the chosen department is no longer granted, rather
        // than quietly widening the export to all departments.
        SetData(data, from.Value, to.Value, true);
        var rows = Rows.ToArray();
        if (rows.Length == 0)
            throw new ValidationException("Không có phiếu chấm công để xuất. Hãy điều chỉnh bộ lọc.");
        await ExportTableAsync(CreateExport(rows, from.Value, to.Value), rows.Length + " phiếu chấm công");
    });

    /// <summary>
    /// FinishedInitialLoad is set in finally, so it becomes true even when the first refresh
    /// throws.
    /// </summary>
    public override async Task LoadAsync()
    {
        try
        {
            await RunAsync(RefreshAsync);
        }
        finally
        {
            FinishedInitialLoad = true;
        }
    }

    /// <summary>
    /// Reloads the last applied range and falls back to the picker values only when no range has
    /// been applied yet.
    /// </summary>
    public Task ReloadAfterDateEditAsync() => ReloadAfterReadModalAsync(() =>
        RefreshRangeAsync(_appliedFrom ?? From, _appliedTo ?? To));

    /// <summary>
    /// Drops deleted receipts from the local records without fetching again. An empty id set
    /// returns at once and leaves the rows untouched.
    /// </summary>
    public void ApplyDeletedReceipts(IReadOnlyCollection<long> ids)
    {
        if (ids.Count == 0)
            return;
        var removed = ids.ToHashSet();
        _records = _records.Where(row => !removed.Contains(row.Id)).ToArray();
        Filter();
    }

    private Task RefreshAsync() => RefreshRangeAsync(From, To);

    private async Task RefreshRangeAsync(DateTime? requestedFrom, DateTime? requestedTo)
    {
        // Clears the rows and the applied range first, so a failed refresh leaves neither stale
        // rows nor a stale range behind.
        ClearRows();
        _appliedFrom = null;
        _appliedTo = null;
        if (requestedFrom is not { } from || requestedTo is not { } to)
            throw new ValidationException("Chọn đầy đủ từ ngày và đến ngày.");
        // The returned range is discarded. The call runs before the service read, so any exception
        // it raises stops the refresh before data is fetched.
        _ = VietnamTime.DateRange(DateOnly.FromDateTime(from), DateOnly.FromDateTime(to));
        var data = await ReadHistoryAsync();
        SetData(data, from.Date, to.Date, false);
        _appliedFrom = from.Date;
        _appliedTo = to.Date;
    }

    private async Task<WorkerAttendanceData> ReadHistoryAsync()
    {
        var owner = new ClientDiagnosticContext(Ui.Session, Ui.Device, FactoryId);
        _lifetime.ThrowIfCancellationRequested();
        IsReadingHistory = true;
        try
        {
            var data = await _service.LoadAsync(_workerId, ReadObservations, _lifetime);
            _lifetime.ThrowIfCancellationRequested();
            if (!owner.MatchesOwner(Ui.Session, Ui.Device) || Ui.Session.AccountBlocked)
                throw new OperationCanceledException("Phiên xem lịch sử công nhân đã thay đổi.");
            return data;
        }
        finally
        {
            // Reset in finally, so the busy flag clears on success, failure or cancellation alike.
            IsReadingHistory = false;
        }
    }

    private void SetData(
        WorkerAttendanceData data,
        DateTime from,
        DateTime to,
        bool rejectRevokedDepartment)
    {
        // Treats a missing selection as id 0, the "all" option, so a first load never counts as
        // revoked.
        var selected = SelectedDepartment?.Id ?? 0L;
        FactoryId = Ui.Session.ActiveFactoryId;
        WorkerName = data.Worker.FullName;
        WorkerCode = data.Worker.Code;
        Changed(nameof(Title));
        Departments.Clear();
        Departments.Add(new PickerOption(0, "Tất cả bộ phận được cấp quyền"));
        foreach (var department in data.Departments)
            Departments.Add(new PickerOption((long)department.Id, department.Title));
        // Assigns the field directly instead of the property, which avoids running Filter against
        // the old _records. The Changed calls below announce the new selection instead.
        _department = Departments.FirstOrDefault(item => item.Id == selected);
        var revoked = _department is null;
        // When the previous department has disappeared from the granted list, the selection falls
        // back to "all".
        _department ??= Departments[0];
        Changed(nameof(SelectedDepartment));
        Changed(nameof(EmptyText));
        // Throws only after the picker has been rebuilt, so the picker already shows "all" when
        // the permission error surfaces.
        if (revoked && rejectRevokedDepartment)
            throw new PermissionException("Bạn không còn quyền xem chấm công của bộ phận đã chọn. Hãy chọn lại bộ phận.");
        var (start, end) = VietnamTime.DateRange(DateOnly.FromDateTime(from), DateOnly.FromDateTime(to));
        // Keeps entries with start <= AttendanceTime < end, an inclusive start and an exclusive
        // end, using the bounds VietnamTime.DateRange derives from the two dates.
        _records = data.Entries
            .Where(entry => entry.AttendanceTime >= start && entry.AttendanceTime < end)
            .Select(entry => new WorkerAttendanceRow(entry.Id, entry.Menu, entry.AttendanceTime,
                entry.CreatedAt, entry.Creator, entry.Equipment, entry.Amount, entry.Done)
            {
                FactoryId = entry.FactoryId,
                PartId = entry.PartId,
                CreatorId = entry.CreatorId,
                MachineId = entry.MachineId,
                SerialId = entry.SerialId,
                WorkGroupDataId = entry.WorkGroupDataId,
                PayrollStatus = entry.PayrollStatus,
                OpenCommand = ReadModalCommand(() => Ui.Navigation.OpenAsync(new PageRequest(
                    PageKind.AttendanceHistoryDetail, entry.Id, entry.Menu, CatalogKind.Factories,
                    FactoryId: entry.FactoryId)))
            })
            .ToArray();
        Filter();
        HasLoadedData = true;
    }

    private void ClearRows()
    {
        // Empties both the source records and, through Filter, the visible rows, and marks the
        // data as not loaded.
        HasLoadedData = false;
        _records = [];
        Filter();
    }

    private void Filter()
    {
        var rows = _records.Where(row => Matches(row)).ToArray();
        // Rows is get-only and exposed to the view, so it is updated in place to match the
        // filtered array rather than replaced.
        CollectionReconciler.Apply(Rows, rows);
        Changed(nameof(CountText));
        Changed(nameof(Total));
        Changed(nameof(IsEmpty));
    }

    private TableExportDocument CreateExport(
        IReadOnlyList<WorkerAttendanceRow> rows, DateTime from, DateTime to)
    {
        var exportedAt = Ui.Clock.Now;
        var columns = new[]
        {
            new ExportColumn("STT", ExportColumnKind.Number),
            new ExportColumn("ID phiếu"), new ExportColumn("Số phiếu"),
            new ExportColumn("ID công nhân"), new ExportColumn("Mã công nhân"),
            new ExportColumn("Họ và tên"), new ExportColumn("ID bộ phận"),
            new ExportColumn("Bộ phận"), new ExportColumn("Ngày chấm công", ExportColumnKind.Date),
            new ExportColumn("ID người tạo"), new ExportColumn("Người tạo"),
            new ExportColumn("ID máy"), new ExportColumn("ID Serial"),
            new ExportColumn("Máy / Serial"), new ExportColumn("ID phiếu nhóm"),
            new ExportColumn("Trạng thái"), new ExportColumn("Xưởng"),
            new ExportColumn("Thành tiền", ExportColumnKind.Money)
        };
        // Each row's values follow the order of the columns above. STT counts from 1.
        var exportRows = rows.Select((row, index) => (IReadOnlyList<object?>)
        [
            index + 1, row.IdText, row.Reference, WorkerIdText, WorkerCode, WorkerName,
            row.PartId.ToString(CultureInfo.InvariantCulture), row.Department,
            row.AttendanceTime, OptionalIdentifier(row.CreatorId), row.Creator,
            OptionalIdentifier(row.MachineId), OptionalIdentifier(row.SerialId),
            row.Equipment, OptionalIdentifier(row.WorkGroupDataId), row.Status,
            row.FactoryName, row.Amount
        ]).ToArray();
        // The totals row has one cell per column, with the label in the first cell and the amount
        // sum under the money column.
        var totals = new object?[columns.Length];
        totals[0] = "Tổng tiền";
        // Finds the money column by its header text, so both copies of "Thành tiền" must stay
        // identical. Otherwise FindIndex returns -1 and the assignment throws.
        totals[Array.FindIndex(columns, column => column.Header == "Thành tiền")] =
            rows.Sum(row => row.Amount);
        return new TableExportDocument(
            "Lịch sử chấm công · " + WorkerName,
            $"Lich-su-cham-cong-{_workerId}-{from:yyyyMMdd}-{to:yyyyMMdd}-{exportedAt:HHmmss}",
            columns,
            exportRows,
            [
                new("Xuất lúc (giờ Việt Nam)", Display.Time(exportedAt)),
                new("ID công nhân", WorkerIdText),
                new("Mã công nhân", WorkerCode),
                new("Họ và tên", WorkerName),
                new("Xưởng", FactoryName),
                new("Từ ngày đã áp dụng", from.ToString("dd/MM/yyyy")),
                new("Đến ngày đã áp dụng", to.ToString("dd/MM/yyyy")),
                new("Bộ phận", SelectedDepartment?.Name ?? ""),
                new("Tìm kiếm", Search),
                new("Số phiếu", rows.Count.ToString(Display.Vietnam))
            ],
            totals);
    }

    /// <summary>
    /// Zero or negative ids become an empty cell. For example, 0 gives "" and 17 gives "17".
    /// </summary>
    private static string OptionalIdentifier(long id)
        => id <= 0 ? "" : id.ToString(CultureInfo.InvariantCulture);

    private bool Matches(WorkerAttendanceRow row)
    {
        var department = SelectedDepartment;
        // No selection or the "all" option (id 0 or below) passes every row. Otherwise the row's
        // Menu must equal the chosen department id, and the search text is matched against the
        // joined id, reference, department, creator, equipment and status.
        return (department is null || department.Id <= 0 || (long)row.Menu == department.Id)
            && Display.Matches($"{row.IdText} {row.Reference} {row.Department} {row.Creator} {row.Equipment} {row.Status}", Search);
    }
}
