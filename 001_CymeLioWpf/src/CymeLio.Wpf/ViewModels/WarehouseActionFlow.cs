/*
 * Runs one warehouse work-import action through preview, a confirmation dialog, submission and
 * retry, and writes an audit entry at each phase. Before and after each await, RequireOwner
 * re-checks that the factory is 1 or 5, that the owner captured at construction is still current,
 * and that the user still has access. ConfirmAsync also re-checks an optional caller predicate.
 * Pending holds a call whose outcome is unknown: RestoreAsync loads it from the source, a
 * non-rejection submit failure sets it, and ConfirmAsync refuses to start while it is set.
 */
using System.Diagnostics;
using System.Text.Json;
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;
using CymeLio.Presentation;
using CymeLio.Wpf.Reports;

namespace CymeLio.Wpf.ViewModels;

internal sealed class WarehouseActionFlow
{
    private readonly IWorkImportOperations _source;
    private readonly PresentationContext _ui;
    private readonly MenuId _origin;
    /// <summary>
    /// Snapshot taken from the UI context at construction; IsCurrent compares the live context
    /// against it, so a changed session or user makes every later step throw.
    /// </summary>
    private readonly StockReportOwner _owner;
    public WarehouseActionFlow(IWorkImportOperations source, PresentationContext ui, MenuId origin)
    {
        _source = source; _ui = ui; _origin = origin; _owner = StockReportOwner.Capture(_ui);
    }
    /// <summary>
    /// Cleared after a verified or rejected submit; RestoreAsync overwrites it with whatever the
    /// source reports, which may be null.
    /// </summary>
    public RemoteCall? Pending { get; private set; }
    public async Task RestoreAsync(long factory)
    {
        // Ownership is checked again after the read, so a result fetched for a session that has
        // since changed is never stored.
        RequireOwner(factory); var call = await _source.ReadPendingWorkImportActionAsync(factory, _origin);
        RequireOwner(factory); Pending = call;
    }
    public async Task<WorkImportActionResult?> ConfirmAsync(long factory, DateOnly day, string operation,
        string title, string details, string accept, long id = 0, string? reason = null, string version = "",
        int? lineCount = null, Func<bool>? current = null, WorkImportLine[]? lines = null)
    {
        EnsureCurrent();
        // A new action cannot start until the earlier unresolved one is restored or retried.
        if (Pending != null) throw new ValidationException("Còn yêu cầu kho đang chờ xác minh.");
        // Delete operations need a reason that, after trimming, is non-empty, at most 1000
        // characters and free of NUL; for example "  note " is stored as "note".
        if (operation.EndsWith(".delete", StringComparison.Ordinal))
        {
            reason = reason?.Trim(); if (string.IsNullOrEmpty(reason) || reason.Length > 1000 || reason.Contains('\0'))
                throw new ValidationException("Nhập lý do xóa hoặc mở lại, tối đa 1.000 ký tự.");
        }
        // Null lines become an empty array, so WorkImportInput always receives an array.
        var call = new RemoteCall(operation) { FactoryId = factory, DatabaseId = _ui.Session.DatabaseId, Id = id, Menu = _origin, WorkImport = new WorkImportInput(day, version, lines ?? Array.Empty<WorkImportLine>()), Reason = reason };
        await TrackAsync(call, "preview", lineCount);
        EnsureCurrent();
        var ok = await _ui.Dialogs.ConfirmAsync(title, "Xưởng " + factory + " · " + Reports.ReportText.Day(day) + "\n" + details, accept); EnsureCurrent();
        // A cancel is audited too, and the method then returns null without submitting.
        await TrackAsync(call, ok ? "confirm" : "cancel", lineCount);
        EnsureCurrent();
        return ok ? await SubmitAsync(call) : null;

        // Runs after every await; a predicate that returns false throws, and a null predicate is
        // skipped.
        void EnsureCurrent()
        {
            RequireOwner(factory);
            if (current?.Invoke() == false) throw new ValidationException("Dữ liệu đang xem đã thay đổi. Tải lại và xác nhận.");
        }
    }
    public async Task<WorkImportActionResult> RetryAsync(RemoteCall call)
    {
        // The retry is audited before the owner check, so it is still recorded when the check then
        // throws.
        await TrackAsync(call, "retry"); RequireOwner(call.FactoryId);
        return await SubmitAsync(call);
    }
    private async Task<WorkImportActionResult> SubmitAsync(RemoteCall call)
    {
        RequireOwner(call.FactoryId);
        WorkImportActionResult result;
        try { result = await _source.SubmitWorkImportActionAsync(call); }
        catch (WorkImportRejectedException)
        {
            // The source refused the call, so it is no longer pending; the exception is rethrown
            // to the caller.
            RequireOwner(call.FactoryId); Pending = null; await TrackAsync(call, "rejected"); throw;
        }
        catch (Exception)
        {
            // The outcome is unknown, so the call is kept first. RestoreAsync then replaces it
            // with the source's view, and if that restore throws, the call stays pending.
            RequireOwner(call.FactoryId); Pending = call;
            try { await RestoreAsync(call.FactoryId); }
            catch (Exception restoreException) { Trace.WriteLine("Warehouse request restore: " + restoreException.GetType().Name); }
            // "failure" means the restore found nothing pending; "uncertain" means a pending call
            // is still held.
            RequireOwner(call.FactoryId); await TrackAsync(call, Pending == null ? "failure" : "uncertain"); throw;
        }
        RequireOwner(call.FactoryId); Pending = null;
        // The count is the receipt's line count, or the reconciliation's row count when there is
        // no receipt.
        await TrackAsync(call, "verified", result.Receipt?.Lines.Length ?? result.Reconciliation?.Rows.Length, result.Id);
        RequireOwner(call.FactoryId);
        return result;
    }
    private void RequireOwner(long factory)
    {
        if ((factory != 1 && factory != 5) || !_owner.IsCurrent(_ui) || !AccessWarehouse(factory))
            throw new PermissionException("Phiên hoặc quyền nhập kho tại xưởng đã thay đổi. Hãy mở lại màn hình.");
    }
    private bool AccessWarehouse(long factory) => Access.Can(_ui.Session.User, _origin, Core.Navigation.AppPlatform.Wpf, factory);
    private async Task TrackAsync(RemoteCall call, string phase, int? count = null, long id = 0)
    {
        IAuditWriter? audit = _ui.Audit;
        if (audit is null || !_owner.IsCurrent(_ui)) return;
        var ctx = new ClientDiagnosticContext(_ui.Session, _ui.Device, call.FactoryId);
        var requestId = call.RequestId.ToString("D");
        var meta = JsonSerializer.Serialize(new { menu = _origin.ToString(), phase,
            businessDate = call.WorkImport?.BusinessDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), lineCount = count });
        // The success flag is false only for the failure, uncertain and rejected phases. EntityId
        // uses the passed id when positive, otherwise the call's Id.
        var entry = new AuditEntry(Guid.NewGuid(), _ui.Clock.Now, ctx.UserId, "activity." + call.Operation,
            call.Operation, ctx.Device, phase is not "failure" and not "uncertain" and not "rejected", meta, "{}", requestId)
        { Application = ctx.Application, FactoryId = call.FactoryId, SourceDatabaseId = ctx.DatabaseId,
            UserName = ctx.UserName, AccountName = ctx.AccountName, AppSessionId = ctx.AppSessionId,
            ServerSessionId = ctx.ServerSessionId, SessionId = ctx.SessionId, RequestId = requestId,
            EntityType = call.Operation.StartsWith("workImportChecking.", StringComparison.Ordinal) ? "WorkImportChecking" : "WorkImport", EntityId = id > 0 ? id : call.Id };
        // Audit storage errors are only traced, so logging never breaks the action.
        try { await audit.WriteAsync(entry); }
        catch (Exception exception) { Trace.WriteLine("Warehouse activity storage: " + exception.GetType().Name); }
    }
}
