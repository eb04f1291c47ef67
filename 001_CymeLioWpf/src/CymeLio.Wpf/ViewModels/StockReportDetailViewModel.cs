/*
 * Backs a detail screen for either a stock import receipt or a reconciliation report, picked by
 * which constructor runs. Each constructor formats the header texts and rows once and wires the
 * print, confirm, remove and verify commands. Confirm and remove stay disabled until
 * EnableOperationsAsync attaches a WarehouseActionFlow, loads the receipt and checks that session,
 * factory and receipt are unchanged. ApplyAsync and VerifyPendingAsync send work through that flow
 * and feed results to ApplyResult. UpdateActions then raises change notifications for the derived
 * permission properties. Mutated records any change, including a rejected one.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;
using CymeLio.Presentation;
using CymeLio.Wpf.Reports;

namespace CymeLio.Wpf.ViewModels;

/// <summary>
/// Holds preformatted display strings. For import receipts Imported and Difference are empty and
/// IsWarning is false; only unmatched reconciliation lines set IsWarning.
/// </summary>
public sealed record StockDetailRow(
    int Index,
    string Code,
    string Name,
    string Produced,
    string Imported,
    string Difference,
    bool IsWarning)
{
    /// <summary>
    /// Splits rows into an unmatched group and a matched group; import rows always land in the
    /// matched group because their IsWarning is false.
    /// </summary>
    public string Group => IsWarning ? "Không khớp" : "Khớp";
}

public sealed class StockReportDetailViewModel : ViewModelBase
{
    public StockReportDetailViewModel(ImportReport report, IReportFiles? files, PresentationContext ui) : base(ui)
    {
        _owner = StockReportOwner.Capture(ui);
        FactoryId = report.FactoryId;
        _target = report.Id;
        _day = report.BusinessDate;
        _hasFiles = files is not null;
        Title = "Phiếu nhập kho #" + report.Id + " · " + report.FactoryName;
        CodeText = "Mã phiếu: #" + report.Id;
        DayText = "Ngày nghiệp vụ: " + ReportText.Day(report.BusinessDate);
        PersonText = "Người tạo: " + report.Creator;
        TimeText = "Tạo lúc: " + ReportText.Time(report.CreatedAt);
        // ApprovalText stays empty until the report has a confirmation time.
        _approvalText = report.ConfirmedAt is { } at ? "Xác nhận: " + report.Approver + " · " + ReportText.Time(at) : "";
        _status = report.StatusText;
        TotalText = "Tổng số lượng: " + ReportText.Number(report.Total);
        // Rows are numbered from 1 in the report's own line order.
        Rows = report.Lines.Select((l, i) => new StockDetailRow(i + 1, l.Code, l.Name, ReportText.Number(l.Quantity), "", "", false)).ToArray();
        // The save delegate reads _receipt when the command runs, so it prints a receipt loaded
        // later by EnableOperationsAsync or a confirm if there is one, and the original report
        // otherwise. Without files the command completes and does nothing.
        PrintCommand = new AsyncCommand(() => files is null
            ? Task.CompletedTask
            : PrintAsync(() => files.SaveImportAsync(_receipt is null ? report : ToReport(_receipt), CancellationToken.None), files, report.Id));
        ConfirmCommand = Command(() => ApplyAsync("workImport.confirm"), "ConfirmCommand");
        RemoveCommand = Command(() => ApplyAsync("workImport.delete"), "RemoveCommand");
        VerifyCommand = Command(VerifyPendingAsync, "VerifyCommand");
    }

    public StockReportDetailViewModel(ReconciliationReport report, IReportFiles? files, PresentationContext ui) : base(ui)
    {
        _owner = StockReportOwner.Capture(ui);
        FactoryId = report.FactoryId;
        _target = report.Id;
        _day = report.BusinessDate;
        _hasFiles = files is not null;
        IsReconciliation = true;
        Title = "Phiếu đối soát " + report.Code + " · " + report.FactoryName;
        CodeText = "Mã đối soát: " + report.Code;
        DayText = "Ngày nghiệp vụ: " + ReportText.Day(report.BusinessDate);
        PersonText = "Người chốt: " + report.ClosedBy;
        TimeText = "Chốt lúc: " + ReportText.Time(report.ClosedAt);
        _status = report.Matches ? "Khớp" : "Không khớp";
        TotalText = $"{report.MatchingCount} khớp · {report.DifferenceCount} không khớp";
        // OrderBy on a bool puts false first, so unmatched lines lead, then by Id: lines Id 1
        // matched, 2 unmatched and 3 unmatched become rows 2, 3, 1 with Index 1, 2, 3.
        Rows = report.Lines.OrderBy(l => l.Matches).ThenBy(l => l.Id)
            .Select((l, i) => new StockDetailRow(i + 1, l.Code, l.Name, ReportText.Number(l.Produced),
                ReportText.Number(l.Imported), ReportText.Number(l.Difference), !l.Matches)).ToArray();
        PrintCommand = new AsyncCommand(() => files is null ? Task.CompletedTask
            : PrintAsync(() => files.SaveReconciliationAsync(report, CancellationToken.None), files, report.Id));
        // Confirm has nothing to do for a reconciliation report, so this command is a no-op.
        ConfirmCommand = Command(() => Task.CompletedTask, "ConfirmCommand");
        RemoveCommand = Command(() => ApplyAsync("workImportChecking.delete"), "RemoveCommand");
        VerifyCommand = Command(VerifyPendingAsync, "VerifyCommand");
    }

    public async Task EnableOperationsAsync(IWorkImportOperations source, MenuId origin, WorkImportReceiptDetails? receipt = null)
    {
        // FactoryId is captured before the awaits so that a change made while waiting is caught by
        // the check below.
        var factory = FactoryId;
        var flow = new WarehouseActionFlow(source, Ui, origin);
        await flow.RestoreAsync(factory);
        // Only import receipts are fetched; a reconciliation report keeps whatever receipt was
        // passed in, which may be null.
        if (!IsReconciliation && receipt is null)
            receipt = await source.ReadWorkImportReceiptAsync(factory, _target, origin);
        // On a mismatch the method throws before any field is assigned, so _actions stays null and
        // CanAct keeps every action disabled.
        if (!_owner.IsCurrent(Ui) || FactoryId != factory
            || (receipt is not null && (receipt.Id != _target || receipt.BusinessDate != _day)))
            throw new PermissionException("Phiên hoặc phiếu đang xem đã thay đổi.");
        _origin = origin;
        _receipt = receipt;
        _actions = flow;
        if (receipt is not null)
        {
            _removed = receipt.Deleted;
            ApplyReceipt(receipt);
        }

        UpdateActions();
    }

    private async Task ApplyAsync(string operation)
    {
        var confirm = operation == "workImport.confirm";
        var flow = _actions;
        // Returns silently when no flow is attached or the permission for this operation no longer
        // holds.
        if (flow is null || (confirm ? !MayConfirm : !MayRemove)) return;
        var title = confirm ? "Xác nhận nhập kho?"
            : IsReconciliation ? "Mở lại ngày đối soát?" : "Xóa phiếu nhập kho?";
        var confirmText = confirm ? "Xác nhận nhập kho" : RemoveLabel;
        var message = $"#{_target}\n" + (confirm
            ? TotalText + ". Phiếu đã xác nhận sẽ không sửa hoặc xóa được."
            : IsReconciliation
                ? "Ngày được mở lại, các phiếu nhập đã xác nhận vẫn giữ nguyên."
                : "Phiếu chưa xác nhận sẽ mất hiệu lực.");
        var viewed = _receipt;
        // viewed is non-null here because MayConfirm requires IsNew, which requires a receipt. The
        // expected lines are sent only for a confirm.
        var expected = confirm
            ? viewed!.Lines.Select(line => new WorkImportLine(line.WorkId, WorkImportNumbers.Format(line.Number))).ToArray()
            : null;
        try
        {
            // The reason is sent only for removal. The callback re-checks permission inside the
            // flow; for a confirm it also requires _receipt to be the same object that was viewed,
            // so a receipt replaced in the meantime blocks it. A null result applies nothing.
            var result = await flow.ConfirmAsync(FactoryId, _day, operation, title, message, confirmText,
                _target, confirm ? null : Reason, "", Rows.Length,
                () => confirm ? MayConfirm && ReferenceEquals(_receipt, viewed) : MayRemove,
                expected);
            if (result is not null) ApplyResult(result);
        }
        catch (WorkImportRejectedException)
        {
            // A rejection sets _refreshRequired, which disables CanAct and ShowPrint until the
            // screen is reloaded, then rethrows; finally still refreshes the bindings.
            _refreshRequired = true;
            Mutated = true;
            throw;
        }
        finally
        {
            UpdateActions();
        }
    }

    private async Task VerifyPendingAsync()
    {
        // Acts only when a pending action exists and targets this report, which is the same
        // condition CanVerify exposes.
        if (_actions is not { Pending: { } pending } flow || pending.Id != _target) return;
        try { ApplyResult(await flow.RetryAsync(pending)); }
        catch (WorkImportRejectedException)
        {
            _refreshRequired = true;
            Mutated = true;
            throw;
        }
        finally { UpdateActions(); }
    }

    /// <summary>
    /// A result that carries a receipt is handled as a confirm. A result without one is handled as
    /// a removal, and setting _removed then turns off every action and printing.
    /// </summary>
    private void ApplyResult(WorkImportActionResult result)
    {
        Mutated = true;
        if (result.Receipt is { } receipt)
        {
            _receipt = receipt;
            ApplyReceipt(receipt);
            Success = $"Đã xác nhận phiếu #{result.Id}.";
            return;
        }
        _removed = true;
        _status = IsReconciliation ? "Đã mở lại ngày" : "Đã xóa phiếu";
        Changed(nameof(Status));
        Success = _status + ".";
    }

    /// <summary>
    /// Rebuilds an ImportReport from the receipt so that printing and StatusText use the same shape
    /// as the constructor's input. FactoryId is set through the object initializer.
    /// </summary>
    public static ImportReport ToReport(WorkImportReceiptDetails receipt) => new(receipt.Id,
        receipt.BusinessDate, receipt.CreatedAt, receipt.Creator, receipt.ApprovedAt, receipt.Approver,
        receipt.Status, receipt.Lines.Select(l => new ImportLine(l.WorkId, l.Code, l.Name, l.Number)).ToArray(),
        receipt.Deleted)
    { FactoryId = receipt.FactoryId };

    internal static ReconciliationReport ToReport(WorkImportReconciliationDetails result) => new(result.Id,
        result.Code, result.BusinessDate, result.CreatedAt, result.Creator,
        result.Rows.Select(row => new ReconciliationLine(row.Id, row.Code, row.Name,
            row.Number1, row.Number2, row.Result)).ToArray()) { FactoryId = result.FactoryId };

    /// <summary>
    /// Status goes through ImportReport.StatusText so it matches the text built by the constructor.
    /// </summary>
    private void ApplyReceipt(WorkImportReceiptDetails receipt)
    {
        var report = ToReport(receipt);
        _status = report.StatusText;
        _approvalText = receipt.ApprovedAt is { } at
            ? "Xác nhận: " + receipt.Approver + " · " + ReportText.Time(at) : "";
        Changed(nameof(Status));
        Changed(nameof(ApprovalText));
    }

    /// <summary>
    /// The notified properties are all computed, so bindings only see new values after these
    /// notifications.
    /// </summary>
    private void UpdateActions()
    {
        Changed(nameof(MayConfirm));
        Changed(nameof(MayRemove));
        Changed(nameof(HasPendingAction));
        Changed(nameof(CanVerify));
        Changed(nameof(ActionStatus));
        Changed(nameof(ShowPrint));
    }

    private Task PrintAsync(Func<Task<string?>> save, IReportFiles files, long reportId) => RunAsync(async () =>
    {
        // Permission is checked both before and after the save, because it may have been lost
        // during the awaited save. A null path stops the method without opening anything.
        RequirePrint();
        var path = await save();
        if (path is null) return;
        RequirePrint();
        // CanPrint is passed as a delegate, so OpenAsync can re-check it when it needs to.
        await files.OpenAsync(path, CanPrint, Title, new ReportPrintScope(
            IsReconciliation ? MenuId.WorkImportResults : MenuId.WorkImportList,
            FactoryId, reportId));
    });

    private void RequirePrint()
    {
        if (!CanPrint()) throw new PermissionException("Không còn quyền in phiếu này. Kết nối lại để xác minh.");
    }

    private bool CanPrint() => ShowPrint && _owner.IsCurrent(Ui);

    private readonly StockReportOwner _owner;
    private readonly long _target;
    private readonly DateOnly _day;
    private readonly bool _hasFiles;
    private WarehouseActionFlow? _actions;
    private MenuId _origin;
    private WorkImportReceiptDetails? _receipt;
    /// <summary>
    /// Each of these flags, once set, disables actions; ShowPrint also turns off when either is
    /// true.
    /// </summary>
    private bool _removed, _refreshRequired;

    internal long ReportId => _target;
    public bool IsReconciliation { get; }
    public string QuantityHeader => IsReconciliation ? "Đã chấm" : "Số lượng";
    public string Title { get; }
    public string CodeText { get; }
    public string DayText { get; }
    public string PersonText { get; }
    public string TimeText { get; }
    private string _approvalText = "";
    public string ApprovalText => _approvalText;
    private string _status;
    public string Status => _status;
    public string TotalText { get; }
    public StockDetailRow[] Rows { get; }
    public AsyncCommand PrintCommand { get; }
    public AsyncCommand ConfirmCommand { get; }
    public AsyncCommand RemoveCommand { get; }
    public AsyncCommand VerifyCommand { get; }
    public bool Mutated { get; private set; }

    /// <summary>
    /// Printing is checked against PermissionFactoryId under the report's menu, while actions use
    /// FactoryId and _origin.
    /// </summary>
    public bool ShowPrint => _hasFiles && !_removed && !_refreshRequired
        && Access.Can(Ui.Session.User, IsReconciliation ? MenuId.WorkImportResults : MenuId.WorkImportList,
            AppPlatform.Wpf, PermissionFactoryId);

    public bool HasPendingAction => _actions?.Pending is not null;

    public bool CanVerify => _actions?.Pending?.Id == _target;

    /// <summary>
    /// The request id is shown in D format, as hyphenated hex groups.
    /// </summary>
    public string ActionStatus => HasPendingAction
        ? $"Yêu cầu {_actions!.Pending!.RequestId:D} đang chờ xác minh." : "";

    public string RemoveLabel => IsReconciliation ? "Mở lại ngày" : "Xóa phiếu";

    public string ReasonLabel => IsReconciliation ? "Lý do mở lại ngày" : "Lý do xóa phiếu";

    private string _reason = "";
    public string Reason { get => _reason; set => Set(ref _reason, value); }

    /// <summary>
    /// This is the shared gate for confirm and remove. It needs an attached flow, no removal, no
    /// pending refresh or action, the same session owner and access to the origin menu.
    /// </summary>
    private bool CanAct => _actions is not null && !_removed && !_refreshRequired && !HasPendingAction
        && _owner.IsCurrent(Ui) && Access.Can(Ui.Session.User, _origin, AppPlatform.Wpf, FactoryId);

    /// <summary>
    /// A receipt is new when its Status is 0 and it is not deleted; a null receipt is never new.
    /// </summary>
    private bool IsNew => _receipt is { Status: 0, Deleted: false };

    /// <summary>
    /// Only a user other than the creator may confirm, and only when the screen was opened from
    /// WorkImportList.
    /// </summary>
    public bool MayConfirm => CanAct && IsNew
        && _receipt!.CreatedByUserId != Ui.Session.User?.Id && Access.CanPerform(Ui.Session.User,
            ActionPermission.ConfirmWorkImport, AppPlatform.Wpf, FactoryId)
        && _origin is MenuId.WorkImportList;

    /// <summary>
    /// A reconciliation needs the delete-checking permission. A new import receipt can be removed
    /// by its creator, or by a user holding DeleteWorkImport when the screen was opened from
    /// WorkImportList.
    /// </summary>
    public bool MayRemove => CanAct && (IsReconciliation
        ? Access.CanPerform(Ui.Session.User, ActionPermission.DeleteWorkImportChecking,
            AppPlatform.Wpf, FactoryId)
        : IsNew && (_receipt!.CreatedByUserId == Ui.Session.User?.Id
            || (_origin is MenuId.WorkImportList && Access.CanPerform(Ui.Session.User,
                ActionPermission.DeleteWorkImport, AppPlatform.Wpf, FactoryId))));
}
