/*
 * Opens per-worker payroll adjustment dialogs and applies single create-or-delete changes for six
 * kinds of adjustment: punishments, advances, taxes, supports, bonuses and rewards. For each kind,
 * a Show dialog method builds either an editor or a list view model over a one-worker selection
 * and hands this view model to it. A Change method then rechecks permission and snapshot identity,
 * sets _uniformUnverified, runs the source write through the uniform mutation guard and reloads.
 * The CanChange predicates read the shared state: _snapshot, _uniformUnverified, the busy and
 * loading flags, and the session. A change counts as confirmed only when, after the reload, a
 * snapshot exists and the unverified flag is no longer set.
 */
using CymeLio.Application.Services;
using CymeLio.Core.Navigation;
using CymeLio.Core.Models;
using CymeLio.Core.Rules;
using CymeLio.Presentation;
using CymeLio.Wpf.Reports;
using CymeLio.Wpf.Services;

namespace CymeLio.Wpf.ViewModels;

public sealed partial class PayrollViewModel : ViewModelBase, IPreparedReportAccess
{
    /// <summary>
    /// Create mode opens an empty editor whose title has no month. List mode opens the worker's
    /// entries under a title that includes the selection's month. opened, when given, goes to
    /// AdjustmentWorkerSelection along with the worker id.
    /// </summary>
    private async Task ShowPunishmentDialogAsync(long workerId, bool create, PayrollSelection? opened = null)
    {
        var selection = AdjustmentWorkerSelection(workerId, opened);
        // A null selection ends the call quietly, with no dialog and no error, so a caller cannot
        // tell it apart from a dialog that opened and closed.
        if(selection is null) return;
        if(create)
        {
            var draft = new WorkPunishmentEditorViewModel(selection, Ui, _details, this);
            await _details.ShowAsync(draft, "Phạt vi phạm");
            return;
        }
        var list = new WorkPunishmentListViewModel(selection, Ui, _details, this);
        await _details.ShowAsync(list, $"Phạt vi phạm · {selection.Month}");
    }

    /// <summary>
    /// An id of zero means create and needs the Create permission. Any other id is passed through
    /// as the entry to delete and needs the Delete permission. The checks run before the try block,
    /// so a refused change throws without touching Error or _uniformUnverified.
    /// </summary>
    internal async Task ChangePunishmentAsync(PayrollSelection selection, long factoryId, DateOnly date, long price, string note, long id = 0)
    {
        // Single throws unless the selection holds exactly one worker, so a multi-worker selection
        // never reaches the source.
        var worker = selection.Workers.Single();
        // There are three gates. The first is the kind's CanChange predicate, which requires
        // permission in at least one of the worker's factories. The second is the same permission
        // for the exact factoryId being written. The third requires the selection's bundle and
        // database ids to match the current snapshot and session, so a dialog left open across a
        // reload or a database switch is refused.
        if(!CanChangePunishment(worker, id == 0 ? ActionPermission.CreateWorkPunishment : ActionPermission.DeleteWorkPunishment)
            || !Access.CanPerform(Ui.Session.User, id == 0 ? ActionPermission.CreateWorkPunishment : ActionPermission.DeleteWorkPunishment, AppPlatform.Wpf, factoryId)
            || _snapshot?.BundleId != selection.BundleId || selection.DatabaseId != Ui.Session.DatabaseId)
            throw new PermissionException("Chưa thể thay đổi phạt vi phạm. Kiểm tra quyền, hoàn tất đợt in và tải lại tháng.");
        // The flag is set before the write, and both print properties are raised so their bindings
        // re-read state while the shown payroll may differ from what is stored. While the flag is
        // set, every CanChange predicate in this class returns false.
        _uniformUnverified = true;
        Changed(nameof(CanPrint));
        Changed(nameof(CanPrintRoster));
        // On any failure, including a write that succeeded followed by a reload that did not, the
        // message goes to Error, the filters are reapplied and the exception is rethrown to the
        // dialog. _uniformUnverified is not reset on this path.
        try
        {
            // The write is wrapped in a lambda so that the guard decides when it runs. Task.Run
            // moves the source call off the calling thread, and CancellationToken.None means
            // neither step can be cancelled once started.
            await ((IWorkUniformMutationGuard)_files).ChangeUniformWhenIdleAsync(selection, () => Task.Run(() => ((IWorkPunishmentSource)_source).ChangePunishmentAsync(
                selection, worker.Id, factoryId, date, price, note, id, CancellationToken.None)), CancellationToken.None);
            await LoadAsync();
            // After the write, a missing snapshot or a flag that is still set means the new
            // payroll could not be confirmed. The message then says the change was saved and asks
            // the user to reload the month by hand.
            if(_snapshot is null || _uniformUnverified)
                throw new InvalidOperationException("Đã lưu thay đổi phạt vi phạm. Chưa tải được bộ lương mới; đóng cửa sổ và bấm Tải lại tháng.");
            // Success is set only after the reload is confirmed. Its text depends on the same id
            // == 0 test that chose the permission.
            Success = id == 0 ? "Đã thêm phạt vi phạm và cập nhật tiền lương." : "Đã xóa khoản phạt vi phạm và cập nhật tiền lương.";
        }
        catch(Exception ex){ Error = ex.Message; ApplyFilters(); throw; }
    }

    /// <summary>
    /// Every condition must hold. The view model must not be busy or loading and must have no
    /// unconfirmed change. The source and file services must implement the needed interfaces, with
    /// no consumed cache and no paused batch. There must be a snapshot of format version 5 or later
    /// that still contains the worker. The session user must be the owner, with an account that is
    /// neither blocked nor unverified. Finally, the user must hold the permission in at least one
    /// of the worker's factories. A null snapshot makes the lifted &gt;= comparison false, which
    /// stops evaluation before _snapshot.Workers is read.
    /// </summary>
    internal bool CanChangeAdvance(ReportWorker worker, ActionPermission permission) => !IsBusy && !IsLoading && !_uniformUnverified
        && _source is IWorkAdvanceSource && _files is IWorkUniformMutationGuard && !_cacheConsumed && _pausedBatch is null
        && _snapshot?.FormatVersion >= 5 && _snapshot.Workers.Any(w => w.Id == worker.Id)
        && Ui.Session.User?.Id == _ownerId && !Ui.Session.AccountBlocked && !Ui.Session.AccountUnverified
        && worker.FactoryIds.Any(f => Access.CanPerform(Ui.Session.User, permission, AppPlatform.Wpf, f));

    /// <summary>
    /// Opens list mode for the selection's only worker. Single throws if the selection holds zero
    /// workers or several.
    /// </summary>
    internal Task ShowAdvancesAsync(PayrollSelection selection)
        => ShowAdvanceDialogAsync(selection.Workers.Single().Id, false, selection);

    /// <summary>
    /// Failures from building or showing the dialog do not propagate: they go to Error and to
    /// diagnostics under the WPF.Advance.Open tag.
    /// </summary>
    private async Task RunAdvanceDialogAsync(long workerId, bool create)
    {
        try { await ShowAdvanceDialogAsync(workerId, create); }
        catch(Exception ex){ Error = ex.Message; await ReportDiagnostics.WriteAsync(Ui, ex, "WPF.Advance.Open", false); }
    }

    /// <summary>
    /// This follows the same branch as the punishment dialog, using the advance editor and list
    /// view models and their own titles.
    /// </summary>
    private async Task ShowAdvanceDialogAsync(long workerId, bool create, PayrollSelection? opened = null)
    {
        var selection = AdjustmentWorkerSelection(workerId, opened);
        if(selection is null) return;
        if(create)
        {
            var draft = new WorkAdvanceEditorViewModel(selection, Ui, _details, this);
            await _details.ShowAsync(draft, "Tạm ứng");
            return;
        }
        var list = new WorkAdvanceListViewModel(selection, Ui, _details, this);
        await _details.ShowAsync(list, $"Tạm ứng · {selection.Month}");
    }

    /// <summary>
    /// This follows ChangePunishmentAsync step for step, with the advance permissions, source
    /// interface and messages.
    /// </summary>
    internal async Task ChangeAdvanceAsync(PayrollSelection selection, long factoryId, DateOnly date, long price, string note, long id = 0)
    {
        var worker = selection.Workers.Single();
        // Example: a user holds DeleteWorkAdvance in factory 3 only and edits a worker who belongs
        // to factories 3 and 7. CanChangeAdvance passes because factory 3 matches, but a call with
        // factoryId 7 fails the second check and throws PermissionException.
        if(!CanChangeAdvance(worker, id == 0 ? ActionPermission.CreateWorkAdvance : ActionPermission.DeleteWorkAdvance)
            || !Access.CanPerform(Ui.Session.User, id == 0 ? ActionPermission.CreateWorkAdvance : ActionPermission.DeleteWorkAdvance, AppPlatform.Wpf, factoryId)
            || _snapshot?.BundleId != selection.BundleId || selection.DatabaseId != Ui.Session.DatabaseId)
            throw new PermissionException("Chưa thể thay đổi tạm ứng. Kiểm tra quyền, hoàn tất đợt in và tải lại tháng.");
        // The flag is raised before any await, so a second change started while this one runs
        // fails the CanChange check.
        _uniformUnverified = true;
        Changed(nameof(CanPrint));
        Changed(nameof(CanPrintRoster));
        try
        {
            // Both casts match interfaces that CanChangeAdvance has just confirmed on _source and
            // _files.
            await ((IWorkUniformMutationGuard)_files).ChangeUniformWhenIdleAsync(selection, () => Task.Run(() => ((IWorkAdvanceSource)_source).ChangeAdvanceAsync(
                selection, worker.Id, factoryId, date, price, note, id, CancellationToken.None)), CancellationToken.None);
            // The reload is awaited before the result is judged. A failed reload lands in the
            // catch with the generic error path.
            await LoadAsync();
            if(_snapshot is null || _uniformUnverified)
                throw new InvalidOperationException("Đã lưu thay đổi tạm ứng. Chưa tải được bộ lương mới; đóng cửa sổ và bấm Tải lại tháng.");
            Success = id == 0 ? "Đã thêm tạm ứng và cập nhật tiền lương." : "Đã xóa khoản tạm ứng và cập nhật tiền lương.";
        }
        catch(Exception ex){ Error = ex.Message; ApplyFilters(); throw; }
    }

    /// <summary>
    /// Tax changes require snapshot format version 6 or later. Example: a version 5 snapshot passes
    /// CanChangeAdvance but not this check, so taxes cannot be changed until the month is loaded in
    /// a newer format.
    /// </summary>
    internal bool CanChangeTax(ReportWorker worker, ActionPermission permission) => !IsBusy && !IsLoading && !_uniformUnverified
        && _source is IWorkTaxSource && _files is IWorkUniformMutationGuard && !_cacheConsumed && _pausedBatch is null
        && _snapshot?.FormatVersion >= 6 && _snapshot.Workers.Any(w => w.Id == worker.Id)
        && Ui.Session.User?.Id == _ownerId && !Ui.Session.AccountBlocked && !Ui.Session.AccountUnverified
        && worker.FactoryIds.Any(f => Access.CanPerform(Ui.Session.User, permission, AppPlatform.Wpf, f));

    /// <summary>
    /// List entry point for taxes. It needs a selection of exactly one worker, as Single enforces.
    /// </summary>
    internal Task ShowTaxesAsync(PayrollSelection selection)
        => ShowTaxDialogAsync(selection.Workers.Single().Id, false, selection);

    /// <summary>
    /// Failures go to Error and to diagnostics under the WPF.Tax.Open tag instead of reaching the
    /// caller.
    /// </summary>
    private async Task RunTaxDialogAsync(long workerId, bool create)
    {
        try { await ShowTaxDialogAsync(workerId, create); }
        catch(Exception ex){ Error = ex.Message; await ReportDiagnostics.WriteAsync(Ui, ex, "WPF.Tax.Open", false); }
    }

    private async Task ShowTaxDialogAsync(long workerId, bool create, PayrollSelection? opened = null)
    {
        var selection = AdjustmentWorkerSelection(workerId, opened);
        if(selection is null) return;
        if(create)
        {
            var draft = new WorkTaxEditorViewModel(selection, Ui, _details, this);
            await _details.ShowAsync(draft, "Thuế TNCN");
            return;
        }
        var list = new WorkTaxListViewModel(selection, Ui, _details, this);
        await _details.ShowAsync(list, $"Thuế TNCN · {selection.Month}");
    }

    /// <summary>
    /// This takes the same path as the other Change methods, using the tax permissions and
    /// IWorkTaxSource.
    /// </summary>
    internal async Task ChangeTaxAsync(PayrollSelection selection, long factoryId, DateOnly date, long price, string note, long id = 0)
    {
        var worker = selection.Workers.Single();
        // If the bundle ids differ because _snapshot was replaced or cleared since the dialog
        // opened, the null-conditional comparison is true and the change is refused.
        if(!CanChangeTax(worker, id == 0 ? ActionPermission.CreateWorkTax : ActionPermission.DeleteWorkTax)
            || !Access.CanPerform(Ui.Session.User, id == 0 ? ActionPermission.CreateWorkTax : ActionPermission.DeleteWorkTax, AppPlatform.Wpf, factoryId)
            || _snapshot?.BundleId != selection.BundleId || selection.DatabaseId != Ui.Session.DatabaseId)
            throw new PermissionException("Chưa thể thay đổi thuế TNCN. Kiểm tra quyền, hoàn tất đợt in và tải lại tháng.");
        _uniformUnverified = true;
        Changed(nameof(CanPrint));
        Changed(nameof(CanPrintRoster));
        try
        {
            // The source call receives the whole selection as well as the worker id, date, price,
            // note and id.
            await ((IWorkUniformMutationGuard)_files).ChangeUniformWhenIdleAsync(selection, () => Task.Run(() => ((IWorkTaxSource)_source).ChangeTaxAsync(
                selection, worker.Id, factoryId, date, price, note, id, CancellationToken.None)), CancellationToken.None);
            await LoadAsync();
            if(_snapshot is null || _uniformUnverified)
                throw new InvalidOperationException("Đã lưu thay đổi thuế TNCN. Chưa tải được bộ lương mới; đóng cửa sổ và bấm Tải lại tháng.");
            Success = id == 0 ? "Đã thêm thuế TNCN và cập nhật tiền lương." : "Đã xóa khoản thuế TNCN và cập nhật tiền lương.";
        }
        catch(Exception ex){ Error = ex.Message; ApplyFilters(); throw; }
    }

    /// <summary>
    /// Supports require format version 7. Every other condition is the same as in the other
    /// predicates here.
    /// </summary>
    internal bool CanChangeSupport(ReportWorker worker, ActionPermission permission) => !IsBusy && !IsLoading && !_uniformUnverified
        && _source is IWorkSupportSource && _files is IWorkUniformMutationGuard && !_cacheConsumed && _pausedBatch is null
        && _snapshot?.FormatVersion >= 7 && _snapshot.Workers.Any(w => w.Id == worker.Id)
        && Ui.Session.User?.Id == _ownerId && !Ui.Session.AccountBlocked && !Ui.Session.AccountUnverified
        && worker.FactoryIds.Any(f => Access.CanPerform(Ui.Session.User, permission, AppPlatform.Wpf, f));

    /// <summary>
    /// Opens the support list for the selection's single worker.
    /// </summary>
    internal Task ShowSupportsAsync(PayrollSelection selection)
        => ShowSupportDialogAsync(selection.Workers.Single().Id, false, selection);

    /// <summary>
    /// Dialog failures go to Error and to diagnostics under the WPF.Support.Open tag.
    /// </summary>
    private async Task RunSupportDialogAsync(long workerId, bool create)
    {
        try { await ShowSupportDialogAsync(workerId, create); }
        catch(Exception ex){ Error = ex.Message; await ReportDiagnostics.WriteAsync(Ui, ex, "WPF.Support.Open", false); }
    }

    private async Task ShowSupportDialogAsync(long workerId, bool create, PayrollSelection? opened = null)
    {
        var selection = AdjustmentWorkerSelection(workerId, opened);
        if(selection is null) return;
        if(create)
        {
            var draft = new WorkSupportEditorViewModel(selection, Ui, _details, this);
            await _details.ShowAsync(draft, "Tiền hỗ trợ");
            return;
        }
        var list = new WorkSupportListViewModel(selection, Ui, _details, this);
        await _details.ShowAsync(list, $"Tiền hỗ trợ · {selection.Month}");
    }

    /// <summary>
    /// This is the support counterpart of the other Change methods, with the same check, flag,
    /// guarded write and reload steps.
    /// </summary>
    internal async Task ChangeSupportAsync(PayrollSelection selection, long factoryId, DateOnly date, long price, string note, long id = 0)
    {
        var worker = selection.Workers.Single();
        // Both permission checks use CreateWorkSupport when id is zero and DeleteWorkSupport
        // otherwise.
        if(!CanChangeSupport(worker, id == 0 ? ActionPermission.CreateWorkSupport : ActionPermission.DeleteWorkSupport)
            || !Access.CanPerform(Ui.Session.User, id == 0 ? ActionPermission.CreateWorkSupport : ActionPermission.DeleteWorkSupport, AppPlatform.Wpf, factoryId)
            || _snapshot?.BundleId != selection.BundleId || selection.DatabaseId != Ui.Session.DatabaseId)
            throw new PermissionException("Chưa thể thay đổi tiền hỗ trợ. Kiểm tra quyền, hoàn tất đợt in và tải lại tháng.");
        _uniformUnverified = true;
        Changed(nameof(CanPrint));
        Changed(nameof(CanPrintRoster));
        try
        {
            await ((IWorkUniformMutationGuard)_files).ChangeUniformWhenIdleAsync(selection, () => Task.Run(() => ((IWorkSupportSource)_source).ChangeSupportAsync(
                selection, worker.Id, factoryId, date, price, note, id, CancellationToken.None)), CancellationToken.None);
            await LoadAsync();
            // A support change that was saved but not confirmed leaves _uniformUnverified set, so
            // further changes of every kind stay disabled while it remains set.
            if(_snapshot is null || _uniformUnverified)
                throw new InvalidOperationException("Đã lưu thay đổi tiền hỗ trợ. Chưa tải được bộ lương mới; đóng cửa sổ và bấm Tải lại tháng.");
            Success = id == 0 ? "Đã thêm tiền hỗ trợ và cập nhật tiền lương." : "Đã xóa khoản tiền hỗ trợ và cập nhật tiền lương.";
        }
        catch(Exception ex){ Error = ex.Message; ApplyFilters(); throw; }
    }

    /// <summary>
    /// Bonuses require format version 8. Example: a version 8 snapshot passes the version test of
    /// every predicate here except CanChangeReward.
    /// </summary>
    internal bool CanChangeBonus(ReportWorker worker, ActionPermission permission) => !IsBusy && !IsLoading && !_uniformUnverified
        && _source is IWorkBonusSource && _files is IWorkUniformMutationGuard && !_cacheConsumed && _pausedBatch is null
        && _snapshot?.FormatVersion >= 8 && _snapshot.Workers.Any(w => w.Id == worker.Id)
        && Ui.Session.User?.Id == _ownerId && !Ui.Session.AccountBlocked && !Ui.Session.AccountUnverified
        && worker.FactoryIds.Any(f => Access.CanPerform(Ui.Session.User, permission, AppPlatform.Wpf, f));

    /// <summary>
    /// Opens the bonus list for the selection's only worker.
    /// </summary>
    internal Task ShowBonusesAsync(PayrollSelection selection)
        => ShowBonusDialogAsync(selection.Workers.Single().Id, false, selection);

    /// <summary>
    /// Dialog failures go to Error and to diagnostics under the WPF.Bonus.Open tag.
    /// </summary>
    private async Task RunBonusDialogAsync(long workerId, bool create)
    {
        try { await ShowBonusDialogAsync(workerId, create); }
        catch(Exception ex){ Error = ex.Message; await ReportDiagnostics.WriteAsync(Ui, ex, "WPF.Bonus.Open", false); }
    }

    private async Task ShowBonusDialogAsync(long workerId, bool create, PayrollSelection? opened = null)
    {
        var selection = AdjustmentWorkerSelection(workerId, opened);
        if(selection is null) return;
        if(create)
        {
            var draft = new WorkBonusEditorViewModel(selection, Ui, _details, this);
            await _details.ShowAsync(draft, "Tiền Bonus");
            return;
        }
        var list = new WorkBonusListViewModel(selection, Ui, _details, this);
        await _details.ShowAsync(list, $"Tiền Bonus · {selection.Month}");
    }

    /// <summary>
    /// This is the bonus counterpart of the other Change methods, using the bonus permissions and
    /// IWorkBonusSource.
    /// </summary>
    internal async Task ChangeBonusAsync(PayrollSelection selection, long factoryId, DateOnly date, long price, string note, long id = 0)
    {
        var worker = selection.Workers.Single();
        if(!CanChangeBonus(worker, id == 0 ? ActionPermission.CreateWorkBonus : ActionPermission.DeleteWorkBonus)
            || !Access.CanPerform(Ui.Session.User, id == 0 ? ActionPermission.CreateWorkBonus : ActionPermission.DeleteWorkBonus, AppPlatform.Wpf, factoryId)
            || _snapshot?.BundleId != selection.BundleId || selection.DatabaseId != Ui.Session.DatabaseId)
            throw new PermissionException("Chưa thể thay đổi tiền bonus. Kiểm tra quyền, hoàn tất đợt in và tải lại tháng.");
        _uniformUnverified = true;
        Changed(nameof(CanPrint));
        Changed(nameof(CanPrintRoster));
        try
        {
            // Everything inside the guard runs with CancellationToken.None, so closing the dialog
            // does not stop a write that has started.
            await ((IWorkUniformMutationGuard)_files).ChangeUniformWhenIdleAsync(selection, () => Task.Run(() => ((IWorkBonusSource)_source).ChangeBonusAsync(
                selection, worker.Id, factoryId, date, price, note, id, CancellationToken.None)), CancellationToken.None);
            await LoadAsync();
            if(_snapshot is null || _uniformUnverified)
                throw new InvalidOperationException("Đã lưu thay đổi tiền bonus. Chưa tải được bộ lương mới; đóng cửa sổ và bấm Tải lại tháng.");
            Success = id == 0 ? "Đã thêm tiền bonus và cập nhật tiền lương." : "Đã xóa khoản tiền bonus và cập nhật tiền lương.";
        }
        catch(Exception ex){ Error = ex.Message; ApplyFilters(); throw; }
    }

    /// <summary>
    /// Version 9 is the highest threshold in this class, so a snapshot that passes it also passes
    /// the version test of every other predicate here.
    /// </summary>
    internal bool CanChangeReward(ReportWorker worker, ActionPermission permission) => !IsBusy && !IsLoading && !_uniformUnverified
        && _source is IWorkRewardSource && _files is IWorkUniformMutationGuard && !_cacheConsumed && _pausedBatch is null
        && _snapshot?.FormatVersion >= 9 && _snapshot.Workers.Any(w => w.Id == worker.Id)
        && Ui.Session.User?.Id == _ownerId && !Ui.Session.AccountBlocked && !Ui.Session.AccountUnverified
        && worker.FactoryIds.Any(f => Access.CanPerform(Ui.Session.User, permission, AppPlatform.Wpf, f));

    /// <summary>
    /// Opens the reward list for the selection's only worker.
    /// </summary>
    internal Task ShowRewardsAsync(PayrollSelection selection)
        => ShowRewardDialogAsync(selection.Workers.Single().Id, false, selection);

    /// <summary>
    /// Dialog failures go to Error and to diagnostics under the WPF.Reward.Open tag.
    /// </summary>
    private async Task RunRewardDialogAsync(long workerId, bool create)
    {
        try { await ShowRewardDialogAsync(workerId, create); }
        catch(Exception ex){ Error = ex.Message; await ReportDiagnostics.WriteAsync(Ui, ex, "WPF.Reward.Open", false); }
    }

    private async Task ShowRewardDialogAsync(long workerId, bool create, PayrollSelection? opened = null)
    {
        var selection = AdjustmentWorkerSelection(workerId, opened);
        if(selection is null) return;
        if(create)
        {
            var draft = new WorkRewardEditorViewModel(selection, Ui, _details, this);
            await _details.ShowAsync(draft, "Tiền thưởng");
            return;
        }
        var list = new WorkRewardListViewModel(selection, Ui, _details, this);
        await _details.ShowAsync(list, $"Tiền thưởng · {selection.Month}");
    }

    /// <summary>
    /// This is the reward counterpart of the other Change methods, with the same order: check, flag
    /// and notify, guarded write, reload, confirm.
    /// </summary>
    internal async Task ChangeRewardAsync(PayrollSelection selection, long factoryId, DateOnly date, long price, string note, long id = 0)
    {
        var worker = selection.Workers.Single();
        if(!CanChangeReward(worker, id == 0 ? ActionPermission.CreateWorkReward : ActionPermission.DeleteWorkReward)
            || !Access.CanPerform(Ui.Session.User, id == 0 ? ActionPermission.CreateWorkReward : ActionPermission.DeleteWorkReward, AppPlatform.Wpf, factoryId)
            || _snapshot?.BundleId != selection.BundleId || selection.DatabaseId != Ui.Session.DatabaseId)
            throw new PermissionException("Chưa thể thay đổi tiền thưởng. Kiểm tra quyền, hoàn tất đợt in và tải lại tháng.");
        _uniformUnverified = true;
        Changed(nameof(CanPrint));
        Changed(nameof(CanPrintRoster));
        try
        {
            await ((IWorkUniformMutationGuard)_files).ChangeUniformWhenIdleAsync(selection, () => Task.Run(() => ((IWorkRewardSource)_source).ChangeRewardAsync(
                selection, worker.Id, factoryId, date, price, note, id, CancellationToken.None)), CancellationToken.None);
            await LoadAsync();
            if(_snapshot is null || _uniformUnverified)
                throw new InvalidOperationException("Đã lưu thay đổi tiền thưởng. Chưa tải được bộ lương mới; đóng cửa sổ và bấm Tải lại tháng.");
            // The success text differs only between add and delete. It is never set when the
            // guard, the write or the reload fails.
            Success = id == 0 ? "Đã thêm tiền thưởng và cập nhật tiền lương." : "Đã xóa khoản tiền thưởng và cập nhật tiền lương.";
        }
        catch(Exception ex){ Error = ex.Message; ApplyFilters(); throw; }
    }

}
