/*
 * Builds a warehouse import receipt for one factory and business day from the availability the
 * source reports, with a typed quantity per product, and sends it as a remote call. Loading runs
 * from LoadSelectionAsync into LoadCurrentAsync. That method first restores a pending create or
 * pending delete for the factory, then reads availability and merges unsaved drafts kept per
 * factory and day. CreateAsync validates the rows, shows a preview confirmation and passes a
 * RemoteCall to SubmitAsync, which keeps an uncertain call in _pending so VerifyCommand can resend
 * it. Awaits are bracketed by RequireScope, and TrackAsync writes an audit entry at each phase.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;
using CymeLio.Presentation;
using CymeLio.Wpf.Reports;
using CymeLio.Wpf.Services;

namespace CymeLio.Wpf.ViewModels;

public sealed class WorkImportCreateViewModel : ViewModelBase
{
    readonly IWorkImportCreation _source;
    readonly StockReportOwner _owner;
    /// <summary>
    /// When set, RequireScope rejects every factory except this one, and the factory picker
    /// receives it as well.
    /// </summary>
    readonly long? _fixedFactory;
    /// <summary>
    /// _operations and _ownerActions are set only when a detail dialog service is given and the
    /// source also implements IWorkImportOperations; otherwise opening receipts and verifying
    /// deletes stay disabled.
    /// </summary>
    readonly IWorkImportOperations? _operations;
    readonly IDesktopDetailDialogs? _details;
    readonly IReportFiles? _files;
    readonly WarehouseActionFlow? _ownerActions;
    /// <summary>
    /// Holds unsaved quantity text per product, keyed by factory and day. Each entry also keeps the
    /// product row, so a drafted product missing from a later availability read can still be shown.
    /// </summary>
    readonly Dictionary<(long, DateOnly), Dictionary<long, (WorkImportDifference Row, string Quantity)>> _drafts = [];
    DateTime _businessDate;
    (long FactoryId, DateOnly Day)? _shownScope;
    WorkImportCreateRow[] _rows = [];
    WorkImportCreateRow? _invalidRow;
    string _totals = "";
    WorkImportAvailability? _availability;
    /// <summary>
    /// A submitted call whose outcome is unknown. While it is set, date editing and creation are
    /// blocked.
    /// </summary>
    RemoteCall? _pending;

    public WorkImportCreateViewModel(IWorkImportCreation source, PresentationContext ui,
        IDesktopDetailDialogs? details = null, long? fixedFactory = null,
        IReportFiles? files = null) : base(ui)
    {
        _source = source;
        // Later IsCurrent checks against this captured owner abort RequireScope and skip audit
        // writes once it no longer matches the context.
        _owner = StockReportOwner.Capture(ui);
        _fixedFactory = fixedFactory;
        _details = details;
        _files = files;
        if (details is not null && source is IWorkImportOperations operations)
        {
            _operations = operations;
            _ownerActions = new WarehouseActionFlow(operations, ui, MenuId.WorkImportCreate);
        }
        _businessDate = Today;
        ConfigureFactoryPicker();
        RefreshCommand = new AsyncCommand(LoadAsync);
        CreateCommand = Command(() => CreateAsync(false), nameof(CreateCommand));
        CreateAllCommand = Command(() => CreateAsync(true), nameof(CreateAllCommand));
        // Resends the stored call unchanged, with the same RequestId, instead of building a new
        // request.
        VerifyCommand = Command(async () =>
        {
            var call = _pending;
            if (call?.WorkImport is null) return;
            await TrackAsync(call.Operation, "retry", call.WorkImport.BusinessDate, call.RequestId, call.WorkImport.Lines.Length);
            await SubmitAsync(call);
        }, nameof(VerifyCommand));
        OpenPendingReceiptCommand = Command(OpenPendingReceiptAsync, nameof(OpenPendingReceiptCommand));
        VerifyDeleteCommand = Command(VerifyDeleteAsync, nameof(VerifyDeleteCommand));
    }

    public DateTime Today => Ui.Clock.Now.Date;
    public DateTime? BusinessDate
    {
        get => _businessDate;
        set
        {
            // Ignored before the view is ready, while a submit is pending, or for null. The time
            // part is dropped, so 14:30 on a day equals that day, and a reload starts only when
            // Set reports a change.
            if (!IsReady || HasPendingRequest || value is null) return;
            if (Set(ref _businessDate, value.Value.Date)) LoadSelectionAsync("workImport.date");
        }
    }
    public WorkImportCreateRow[] Rows { get => _rows; private set => Set(ref _rows, value); }
    public WorkImportCreateRow? InvalidRow { get => _invalidRow; private set => Set(ref _invalidRow, value); }
    public string Totals { get => _totals; private set => Set(ref _totals, value); }
    internal int ListRevision { get; private set; }
    public bool HasPendingRequest => _pending is not null;
    public bool CanEditDate => !HasPendingRequest;
    /// <summary>
    /// A null Pending yields a null FactoryId, which never equals a long, so this is false when no
    /// delete is pending.
    /// </summary>
    public bool HasPendingDelete => _ownerActions?.Pending?.FactoryId == FactoryId;
    public bool CanOpenPendingReceipt => _operations is not null
        && _availability?.PendingId is > 0 && !HasPendingDelete;
    public bool CanEditQuantity => _availability is { Closed: false, HasPending: false }
        && !HasPendingRequest && !HasPendingDelete;
    /// <summary>
    /// _availability is non-null here because CanEditQuantity matched its property pattern first.
    /// At least one product must still have a positive Result.
    /// </summary>
    public bool CanCreate => CanEditQuantity && _availability!.Rows.Any(row => row.Result > 0m);
    /// <summary>
    /// Picks the first matching message in priority order: pending create, pending delete, closed
    /// day, unconfirmed receipt with or without an id, nothing left; otherwise empty.
    /// </summary>
    public string Status => _pending is not null
        ? $"Yêu cầu {_pending.RequestId:D} đang chờ xác minh."
        : HasPendingDelete ? $"Yêu cầu xóa {_ownerActions!.Pending!.RequestId:D} đang chờ xác minh."
        : _availability is { Closed: true } ? "Ngày nghiệp vụ đã chốt đối soát."
        : _availability is { HasPending: true, PendingId: { } pending } ? $"Xưởng còn phiếu #{pending} chưa xác nhận."
        : _availability is { HasPending: true } ? "Xưởng còn phiếu chưa xác nhận."
        : _availability is not null && !CanCreate ? "Không còn số lượng để nhập kho."
        : "";
    public AsyncCommand RefreshCommand { get; }
    public AsyncCommand CreateCommand { get; }
    public AsyncCommand CreateAllCommand { get; }
    public AsyncCommand VerifyCommand { get; }
    public AsyncCommand OpenPendingReceiptCommand { get; }
    public AsyncCommand VerifyDeleteCommand { get; }

    protected override void OnFactoryChanged() => LoadSelectionAsync("workImport.factory");

    public override Task LoadAsync() => LoadSelectionAsync();

    /// <summary>
    /// A "confirm" audit entry is written only for reloads triggered by a factory or date
    /// selection, using the selection name as the operation.
    /// </summary>
    Task LoadSelectionAsync(string? selection = null) => RunAsync(async () =>
    {
        Changed(nameof(Today));
        ConfigureFactoryPicker();
        if (selection is not null)
            await TrackAsync(selection, "confirm", DateOnly.FromDateTime(_businessDate));
        await LoadCurrentAsync();
    });

    void ConfigureFactoryPicker() => ConfigureFactories(null, MenuId.WorkImportCreate, false, _fixedFactory,
        ActionPermission.CreateWorkImport, "Tất cả xưởng", false);

    /// <summary>
    /// Saves rows with non-blank quantity text under the scope still shown. An empty result removes
    /// the earlier draft, so cleared entries do not reappear.
    /// </summary>
    void RememberDraft()
    {
        if (_shownScope is not { } scope) return;
        var draft = Rows.Where(row => !string.IsNullOrWhiteSpace(row.Quantity))
            .ToDictionary(row => row.Product.Id, row => (row.Product, row.Quantity));
        if (draft.Count == 0) _drafts.Remove(scope);
        else _drafts[scope] = draft;
    }

    async Task LoadCurrentAsync()
    {
        long factory = FactoryId;
        var day = DateOnly.FromDateTime(_businessDate);
        // Must run before the rows are cleared, while _shownScope still names the previous factory
        // and day.
        RememberDraft();
        _shownScope = null;
        Rows = [];
        InvalidRow = null;
        Totals = "";
        _availability = null;
        // A pending call for another factory is forgotten; one for the same factory is kept until
        // it is re-read below.
        if (_pending?.FactoryId != factory) _pending = null;
        UpdateState();
        RequireScope(factory, day);
        _pending = await _source.ReadPendingWorkImportAsync(factory);
        RequireScope(factory, day);
        // When a pending create exists, the screen jumps to that call's day and stops without
        // reading availability, leaving verification as the only action.
        if (_pending?.WorkImport is { BusinessDate: var pendingDay })
        {
            // Writing the field directly bypasses the BusinessDate setter, which refuses changes
            // while a request is pending.
            Set(ref _businessDate, pendingDay.ToDateTime(TimeOnly.MinValue), nameof(BusinessDate));
            UpdateState();
            await TrackAsync(_pending.Operation, "restored", pendingDay, _pending.RequestId,
                _pending.WorkImport.Lines.Length, defer: true);
            return;
        }
        else if (_ownerActions is not null) await _ownerActions.RestoreAsync(factory);
        RequireScope(factory, day);
        UpdateState();
        // Future days are rejected only after pending state has been restored, so a pending create
        // or delete still appears.
        if (day > DateOnly.FromDateTime(Today))
            throw new ValidationException("Ngày nghiệp vụ không được sau hôm nay.");
        WorkImportAvailability data;
        try
        {
            data = await _source.ReadWorkImportAvailabilityAsync(factory, day);
        }
        catch
        {
            // The scope is rechecked before auditing, so a failure from a changed selection is not
            // logged against the new one; the error is then rethrown.
            RequireScope(factory, day);
            await TrackAsync("workImport.availability", "failure", day, defer: true);
            throw;
        }
        RequireScope(factory, day);
        var draft = _drafts.GetValueOrDefault((factory, day));
        // Sums Number1, Number2 and Result over every source row into one line of text.
        Totals = $"Đã chấm {ReportText.Number(data.Rows.Sum(r => r.Number1))}    "
            + $"Đã nhập {ReportText.Number(data.Rows.Sum(r => r.Number2))}    "
            + $"Còn {ReportText.Number(data.Rows.Sum(r => r.Result))}";
        var sourceIds = data.Rows.Select(product => product.Id).ToHashSet();
        // Drafted products that are no longer in the source are appended with zeroed numbers,
        // keeping their text visible. Example: source products 1 and 2 with a draft for 2 and 5
        // give rows 1, 2 and 5, numbered 1 to 3, and row 5 has InSource false and Result 0.
        var sourceRows = draft is null ? data.Rows
            : data.Rows.Concat(draft.Values.Where(line => !sourceIds.Contains(line.Row.Id))
                .Select(line => line.Row with { Number1 = 0m, Number2 = 0m, Result = 0m }));
        // For a missing product the default tuple has a null Quantity, hence the fallback to "".
        Rows = [.. sourceRows.Select((product, index) => new WorkImportCreateRow(
            index + 1, factory, product, draft?.GetValueOrDefault(product.Id).Quantity ?? "",
            sourceIds.Contains(product.Id)))];
        // Scope and availability are assigned only after the rows are built, so a failed read
        // leaves both null and creation disabled.
        _shownScope = (factory, day);
        _availability = data;
        UpdateState();
        await TrackAsync("workImport.availability", "response", day, lineCount: data.Rows.Length,
            defer: true);
    }

    async Task OpenPendingReceiptAsync()
    {
        if (!CanOpenPendingReceipt || _availability is not
            { PendingId: { } id } data || _operations is null || _details is null) return;
        RequireScope(data.FactoryId, data.BusinessDate);
        var receipt = await _operations.ReadWorkImportReceiptAsync(data.FactoryId, id,
            MenuId.WorkImportCreate);
        RequireScope(data.FactoryId, data.BusinessDate);
        await ShowReceiptAsync(receipt, data.BusinessDate);
        // Reloads afterwards so availability reflects anything done in the receipt dialog.
        await LoadCurrentAsync();
    }

    async Task ShowReceiptAsync(WorkImportReceiptDetails receipt, DateOnly selectedDay)
    {
        if (_operations is null || _details is null) return;
        RequireScope(receipt.FactoryId, selectedDay);
        var detail = new StockReportDetailViewModel(StockReportDetailViewModel.ToReport(receipt),
            _files, Ui);
        await detail.EnableOperationsAsync(_operations, MenuId.WorkImportCreate, receipt);
        RequireScope(receipt.FactoryId, selectedDay);
        await _details.ShowAsync(detail, detail.Title);
        RequireScope(receipt.FactoryId, selectedDay);
        // In this class ListRevision is only ever incremented, each time a mutation happened or
        // may have happened.
        if (detail.Mutated || detail.HasPendingAction) ListRevision++;
    }

    async Task VerifyDeleteAsync()
    {
        if (!HasPendingDelete || _ownerActions?.Pending is not { } call) return;
        // Incremented before the retry because the delete may take effect even if the retry
        // throws; the finally block reloads in both cases.
        ListRevision++;
        try
        {
            var result = await _ownerActions.RetryAsync(call);
            Success = $"Đã xóa phiếu nhập kho #{result.Id}.";
        }
        finally
        {
            await LoadCurrentAsync();
        }
    }

    async Task CreateAsync(bool all)
    {
        if (!CanCreate || _availability is not { } data) return;
        RequireScope(data.FactoryId, data.BusinessDate);
        var operation = all ? "workImport.createAll" : "workImport.create";
        var request = Guid.NewGuid();
        InvalidRow = null;
        var lines = new List<(WorkImportCreateRow Row, decimal Quantity)>();
        foreach (var row in Rows)
        {
            row.Error = "";
            var max = row.Product.Result;
            // Create-all ignores typed text and takes the full Result of each positive row.
            // Results 5, 0 and 2.5 give lines of 5 and 2.5.
            if (all)
            {
                // Mọi dòng có kết quả dương đúng đủ số còn đóng gói.
                if (max > 0m) lines.Add((row, max));
                continue;
            }
            // A comma is accepted as the decimal separator, so "1,5" is parsed as "1.5".
            var text = row.Quantity.Trim().Replace(',', '.');
            if (text.Length == 0) continue;
            // Typed text on a row absent from the source is an error. In create-all such rows have
            // Result 0 and are skipped.
            if (!row.InSource)
            {
                row.Error = "Sản phẩm không còn trong nguồn của ngày này. Xóa số lượng để tiếp tục.";
                continue;
            }
            try
            {
                var quantity = WorkImportNumbers.Parse(text);
                // The upper bound is the row's remaining Result. With Result 3, an input of "3.5"
                // is flagged on the row.
                if (quantity > max) { row.Error = "Vượt số còn tại Đóng gói."; continue; }
                lines.Add((row, quantity));
            }
            catch (ValidationException) { row.Error = "Nhập số dương, tối đa 2 chữ số thập phân."; }
        }
        // Every row's Error was reset at the start of the loop. Any row still in error blocks the
        // whole submission, and the first one is exposed as InvalidRow.
        InvalidRow = Rows.FirstOrDefault(row => row.HasError);
        if (InvalidRow is not null || lines.Count == 0)
        {
            await TrackAsync(operation, "invalid", data.BusinessDate, request,
                Rows.Count(row => row.HasError));
            throw new ValidationException(InvalidRow is null ? "Tổng số lượng phải lớn hơn 0."
                : "Kiểm tra số lượng tại các dòng có lỗi.");
        }
        // The payload carries quantities formatted by WorkImportNumbers.Format. The detail and
        // message are used only for the preview dialog.
        var payload = lines.Select(p => new WorkImportLine(
            p.Row.Product.Id, WorkImportNumbers.Format(p.Quantity))).ToArray();
        var detail = string.Join('\n', lines.Select(p =>
            $"{p.Row.Product.Code} · {p.Row.Product.Name}: {ReportText.Number(p.Quantity)}"));
        var message = $"{FactoryName} · Ngày nghiệp vụ {ReportText.Day(data.BusinessDate)}\n"
            + $"{lines.Count} sản phẩm · Tổng số lượng {ReportText.Number(lines.Sum(p => p.Quantity))}"
            + $"\n\n{detail}";
        await TrackAsync(operation, "preview", data.BusinessDate, request, payload.Length);
        RequireScope(data.FactoryId, data.BusinessDate);
        var accepted = await Ui.Dialogs.ConfirmAsync("Xem trước phiếu nhập kho", message, "Xác nhận tạo phiếu");
        RequireScope(data.FactoryId, data.BusinessDate);
        await TrackAsync(operation, accepted ? "confirm" : "cancel", data.BusinessDate, request, payload.Length);
        if (!accepted) return;
        // The request id created above is shared by every audit entry and the call, and the
        // availability's SourceVersion travels with the input.
        await SubmitAsync(new RemoteCall(operation)
        {
            RequestId = request,
            Menu = MenuId.WorkImportCreate,
            FactoryId = data.FactoryId,
            DatabaseId = _owner.DatabaseId,
            WorkImport = new WorkImportInput(data.BusinessDate, data.SourceVersion, payload)
        });
    }

    async Task SubmitAsync(RemoteCall call)
    {
        var day = call.WorkImport!.BusinessDate;
        RequireScope(call.FactoryId, day);
        // Incremented before sending because server state may change even if the call fails.
        ListRevision++;
        WorkImportCreated receipt;
        try { receipt = await _source.SubmitWorkImportAsync(call); }
        catch (WorkImportRejectedException)
        {
            RequireScope(call.FactoryId, day);
            _pending = null;
            _availability = null;
            UpdateState();
            await TrackAsync(call.Operation, "rejected", day, call.RequestId, call.WorkImport.Lines.Length);
            throw;
        }
        catch
        {
            RequireScope(call.FactoryId, day);
            _availability = null;
            UpdateState();
            var pending = await _source.ReadPendingWorkImportAsync(call.FactoryId);
            RequireScope(call.FactoryId, day);
            _pending = pending;
            UpdateState();
            await TrackAsync(call.Operation, pending is null ? "failure" : "uncertain", day, call.RequestId, call.WorkImport.Lines.Length);
            throw;
        }
        RequireScope(call.FactoryId, day);
        // Clearing the draft and _shownScope stops the reload below from saving the submitted
        // quantities back through RememberDraft.
        _drafts.Remove((call.FactoryId, day));
        _shownScope = null;
        _pending = null;
        _availability = null;
        UpdateState();
        Success = $"Đã tạo phiếu nhập kho #{receipt.Id} · {FactoryName} · {ReportText.Day(receipt.BusinessDate)}.";
        await TrackAsync(call.Operation, "verified", day, call.RequestId, receipt.Lines.Length, receipt.Id);
        RequireScope(call.FactoryId, day);
        if (receipt.Snapshot is { } snapshot) await ShowReceiptAsync(snapshot, day);
        await LoadCurrentAsync();
    }

    async Task TrackAsync(string operation, string phase, DateOnly day,
        Guid? request = null, int? lineCount = null, long receiptId = 0, bool defer = false)
    {
        var audit = Ui.Audit;
        // Nothing is written without an audit sink or once the captured owner is no longer
        // current.
        if (audit is null || !_owner.IsCurrent(Ui)) return;
        var context = new ClientDiagnosticContext(Ui.Session, Ui.Device, FactoryId);
        var requestText = request?.ToString("D") ?? "";
        var details = JsonSerializer.Serialize(new
        {
            Surface = nameof(WorkImportCreateViewModel),
            Phase = phase,
            BusinessDate = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            LineCount = lineCount
        });
        // The success flag is false for the failure, invalid, uncertain and rejected phases. The
        // correlation uses the request id text when present, and entity fields are set only for a
        // positive receiptId.
        var entry = new AuditEntry(Guid.NewGuid(), Ui.Clock.Now, context.UserId,
            $"activity.{operation}", operation, context.Device,
            phase is not ("failure" or "invalid" or "uncertain" or "rejected"), details,
            "{}", request is null ? context.CorrelationId : requestText)
        {
            Application = context.Application,
            FactoryId = context.FactoryId,
            SourceDatabaseId = context.DatabaseId,
            UserName = context.UserName,
            AccountName = context.AccountName,
            AppSessionId = context.AppSessionId,
            ServerSessionId = context.ServerSessionId,
            SessionId = context.SessionId,
            RequestId = requestText,
            EntityType = receiptId > 0 ? "WorkImport" : "",
            EntityId = receiptId
        };
        // Deferred entries are queued without awaiting. Immediate writes swallow exceptions and
        // trace only the exception type, so an audit failure never breaks the operation.
        if (defer && Ui.QueueReadObservation is { } queueObservation)
        {
            queueObservation(() => audit.WriteAsync(entry));
            return;
        }
        try { await audit.WriteAsync(entry); }
        catch (Exception exception)
        {
            Trace.WriteLine("Work import audit storage: " + exception.GetType().Name);
        }
    }

    void RequireScope(long factory, DateOnly day)
    {
        // Throws unless the owner is current, the factory matches the selection and any fixed
        // factory, the day matches the selected date, and the user may create at that factory on
        // WPF.
        if (!_owner.IsCurrent(Ui) || factory != FactoryId
            || (_fixedFactory is { } expected && factory != expected)
            || day != DateOnly.FromDateTime(_businessDate)
            || !WorkImportService.CanCreateAt(Ui.Session.User, AppPlatform.Wpf, factory))
            throw new PermissionException("Phiên, ngày hoặc quyền tạo phiếu nhập kho tại xưởng đã thay đổi.");
    }

    /// <summary>
    /// The derived properties have no backing fields, so this must run after every change to
    /// _pending, _availability or the owner's pending delete.
    /// </summary>
    void UpdateState()
    {
        Changed(nameof(HasPendingRequest));
        Changed(nameof(HasPendingDelete));
        Changed(nameof(CanOpenPendingReceipt));
        Changed(nameof(CanEditDate));
        Changed(nameof(CanEditQuantity));
        Changed(nameof(CanCreate));
        Changed(nameof(Status));
    }
}
