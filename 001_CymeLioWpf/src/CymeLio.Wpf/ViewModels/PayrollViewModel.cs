using System.Security;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Xps.Packaging;
using Velopack;
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;
using CymeLio.Presentation;
using CymeLio.Wpf.Reports;
using CymeLio.Wpf.Services;

namespace CymeLio.Wpf.ViewModels;

public sealed partial class PayrollViewModel : ViewModelBase, IPreparedReportAccess
{
    /// <summary>
    /// Rebuilds the grid from the current snapshot. Old row objects are reused where nothing shown
    /// has changed, so the reconciler can keep them in place.
    /// </summary>
    private void ApplyFilters()
    {
        // A part id of zero or below, or no selected part, is passed as null, which selects every
        // part.
        _selection = _snapshot?.Select(Search, SelectedPart?.Id is > 0 ? SelectedPart.Id : null);
        // Marks which snapshot _workerSelections was built from. CurrentWorkerSelection and
        // AdjustmentWorkerSelection only trust those entries while this still matches _snapshot by
        // reference.
        _projectedSnapshot = _snapshot;
        _workerSelections.Clear();
        var rows = new List<PayrollWorkerRow>();
        if (_selection is not null) foreach (var detailSelection in _selection.SplitByWorker())
        {
            // Each split selection must hold exactly one worker; Single throws otherwise. A worker
            // id repeated across splits makes Add throw.
            var worker = detailSelection.Workers.Single();
            _workerSelections.Add(worker.Id, detailSelection);
            var receipts = detailSelection.Receipts;
            var depts = string.Join(", ", receipts.Select(r => r.Department).Distinct());
            // A worker with no receipts still shows a department: the names of the snapshot parts
            // listed in worker.PartIds.
            if (receipts.Length == 0) depts = string.Join(", ", _snapshot!.Parts.Where(p => worker.PartIds.Contains(p.Id)).Select(p => p.Name));
            // Factory codes from an adjustment kind count only when the selection applies that
            // kind. Contributions count only when no part filter is set. An empty result is shown
            // as "—".
            var factories = receipts.Select(r => r.FactoryCode)
                .Concat(_selection.DeductUniforms ? detailSelection.WorkUniforms.Select(u => u.FactoryCode) : [])
                .Concat(_selection.DeductUniforms ? detailSelection.WorkPunishments.Select(u => u.FactoryCode) : [])
                .Concat(_selection.DeductAdvances ? detailSelection.WorkAdvances.Select(u => u.FactoryCode) : [])
                .Concat(_selection.DeductTaxes ? detailSelection.WorkTaxes.Select(u => u.FactoryCode) : [])
                .Concat(_selection.ApplySupports ? detailSelection.WorkSupports.Select(u => u.FactoryCode) : [])
                .Concat(_selection.ApplyBonuses ? detailSelection.WorkBonuses.Select(u => u.FactoryCode) : [])
                .Concat(_selection.ApplyRewards ? detailSelection.WorkRewards.Select(u => u.FactoryCode) : [])
                .Concat(_selection.PartId is null ? detailSelection.WorkContributions.Select(u => u.FactoryCode) : [])
                .Distinct().Order().ToArray();
            // Index is 1-based. Total is the sum of receipt Payable. The detail command resolves
            // the worker's selection when clicked, and the captured detailSelection is only the
            // fallback.
            rows.Add(new PayrollWorkerRow(rows.Count + 1, worker, depts, receipts.Sum(r => r.Payable),
                new AsyncCommand(() => ShowDetailAsync(CurrentWorkerSelection(worker.Id, detailSelection)))) { FactoryId = FactoryId,
                FactoryName = factories.Length == 0 ? "—" : string.Join(", ", factories),
                UniformPrice = detailSelection.WorkUniforms.Sum(u => (decimal)u.Price),
                PunishmentPrice = detailSelection.WorkPunishments.Sum(u => (decimal)u.Price),
                AdvancePrice = detailSelection.WorkAdvances.Sum(u => (decimal)u.Price), TaxPrice = detailSelection.WorkTaxes.Sum(u => (decimal)u.Price),
                SupportPrice = detailSelection.WorkSupports.Sum(u => (decimal)u.Price), BonusPrice = detailSelection.WorkBonuses.Sum(u => (decimal)u.Price),
                RewardPrice = detailSelection.WorkRewards.Sum(u => (decimal)u.Price), SocialInsurancePrice = detailSelection.SocialInsuranceTotal,
                TradeUnionPrice = detailSelection.TradeUnionTotal, DeductUniforms = _selection.DeductUniforms,
                CanBuyUniform = CanChangeUniform(worker, ActionPermission.CreateWorkUniform),
                BuyUniformCommand = new AsyncCommand(() => RunUniformDialogAsync(worker.Id, true)),
                UniformsCommand = new AsyncCommand(() => RunUniformDialogAsync(worker.Id, false)),
                CanBuyPunishment = CanChangePunishment(worker, ActionPermission.CreateWorkPunishment),
                BuyPunishmentCommand = new AsyncCommand(() => RunPunishmentDialogAsync(worker.Id, true)),
                PunishmentsCommand = new AsyncCommand(() => RunPunishmentDialogAsync(worker.Id, false)),
                CanBuyAdvance = CanChangeAdvance(worker, ActionPermission.CreateWorkAdvance),
                BuyAdvanceCommand = new AsyncCommand(() => RunAdvanceDialogAsync(worker.Id, true)),
                AdvancesCommand = new AsyncCommand(() => RunAdvanceDialogAsync(worker.Id, false)),
                CanBuyTax = CanChangeTax(worker, ActionPermission.CreateWorkTax),
                BuyTaxCommand = new AsyncCommand(() => RunTaxDialogAsync(worker.Id, true)),
                TaxesCommand = new AsyncCommand(() => RunTaxDialogAsync(worker.Id, false)),
                CanBuySupport = CanChangeSupport(worker, ActionPermission.CreateWorkSupport),
                BuySupportCommand = new AsyncCommand(() => RunSupportDialogAsync(worker.Id, true)),
                SupportsCommand = new AsyncCommand(() => RunSupportDialogAsync(worker.Id, false)),
                CanBuyBonus = CanChangeBonus(worker, ActionPermission.CreateWorkBonus),
                BuyBonusCommand = new AsyncCommand(() => RunBonusDialogAsync(worker.Id, true)),
                BonusesCommand = new AsyncCommand(() => RunBonusDialogAsync(worker.Id, false)),
                CanBuyReward = CanChangeReward(worker, ActionPermission.CreateWorkReward),
                BuyRewardCommand = new AsyncCommand(() => RunRewardDialogAsync(worker.Id, true)),
                RewardsCommand = new AsyncCommand(() => RunRewardDialogAsync(worker.Id, false))
            });
        }
        // ToDictionary throws if two existing rows share a worker id. A reused old row keeps its
        // original commands and FactoryId.
        var oldRows = Rows.ToDictionary(r => r.Worker.Id);
        for (var i = 0; i < rows.Count; i++)
            if (oldRows.TryGetValue(rows[i].Worker.Id, out var old) && old.Index == rows[i].Index && old.Code == rows[i].Code && old.Name == rows[i].Name && old.Department == rows[i].Department
                && old.Total == rows[i].Total && old.FactoryName == rows[i].FactoryName && old.UniformPrice == rows[i].UniformPrice && old.PunishmentPrice == rows[i].PunishmentPrice
                && old.AdvancePrice == rows[i].AdvancePrice && old.TaxPrice == rows[i].TaxPrice && old.SupportPrice == rows[i].SupportPrice && old.BonusPrice == rows[i].BonusPrice
                && old.RewardPrice == rows[i].RewardPrice && old.SocialInsurancePrice == rows[i].SocialInsurancePrice
                && old.TradeUnionPrice == rows[i].TradeUnionPrice && old.CanBuyReward == rows[i].CanBuyReward && old.CanBuyBonus == rows[i].CanBuyBonus && old.CanBuySupport == rows[i].CanBuySupport
                && old.CanBuyTax == rows[i].CanBuyTax && old.CanBuyAdvance == rows[i].CanBuyAdvance && old.CanBuyPunishment == rows[i].CanBuyPunishment
                && old.DeductUniforms == rows[i].DeductUniforms && old.CanBuyUniform == rows[i].CanBuyUniform && old.Worker.FactoryIds.SequenceEqual(rows[i].Worker.FactoryIds)) rows[i] = old;
        // Summary and print properties depend on Rows and _selection, so they are raised only
        // after the reconcile.
        CollectionReconciler.Apply(Rows, rows); Changed(nameof(SelectedRow)); Changed(nameof(CountText)); Changed(nameof(TotalText));
        Changed(nameof(UniformSummary)); Changed(nameof(CanPrint)); Changed(nameof(CanPrintRoster)); Changed(nameof(EmptyText));
    }
    internal bool UniformNeedsReload => _uniformUnverified || _snapshot is null;
    /// <summary>
    /// Returns the fallback unchanged when the snapshot is gone or from another scope, month or
    /// session. Otherwise it reselects without the search text. A worker missing from that result
    /// gets the fallback with every item list emptied.
    /// </summary>
    internal PayrollSelection CurrentWorkerSelection(long workerId, PayrollSelection fallback)
    {
        var snapshot = _snapshot;
        if (snapshot is null || !MatchesPayrollScope(fallback, snapshot)) return fallback;
        // Reuse the cached projection only if it came from this snapshot and the same part filter.
        // Clearing Search lets the detail view show everything for the worker.
        if (ReferenceEquals(_projectedSnapshot, snapshot) && _selection?.PartId == fallback.PartId && _workerSelections.TryGetValue(workerId, out var projected)) return projected with { Search = "" };
        var unfiltered = snapshot.Select("", fallback.PartId);
        return unfiltered.Workers.Any(w => w.Id == workerId)
            ? unfiltered.ForWorker(workerId)
            : fallback with { Receipts = [], WorkUniforms = [], WorkPunishments = [], WorkAdvances = [], WorkTaxes = [],
                WorkSupports = [], WorkBonuses = [], WorkRewards = [], WorkContributions = [] };
    }
    private static bool MatchesPayrollScope(PayrollSelection selection, PayrollSnapshot snapshot) =>
        selection.Scope == snapshot.Scope && selection.Month == snapshot.Month && selection.SessionId == snapshot.SessionId;
    /// <summary>
    /// Throws when the snapshot is missing, unreadable, or from another scope than the opened
    /// selection. Returns null when the worker is not in the current _selection, which keeps the
    /// search filter.
    /// </summary>
    private PayrollSelection? AdjustmentWorkerSelection(long workerId, PayrollSelection? opened)
    {
        var snapshot = _snapshot;
        if (snapshot is null || !CanReadSnapshot(snapshot) || opened is not null && !MatchesPayrollScope(opened, snapshot))
            throw new PermissionException("Phiên, quyền hoặc kỳ lương đã thay đổi. Đóng chi tiết và tải lại lương.");
        if (ReferenceEquals(_projectedSnapshot, snapshot) && _workerSelections.TryGetValue(workerId, out var projected)) return projected;
        var unfiltered = _selection;
        return unfiltered is not null && unfiltered.Workers.Any(w => w.Id == workerId) ? unfiltered.ForWorker(workerId) : null;
    }
    internal bool CanChangeUniform(ReportWorker worker, ActionPermission permission)
    {
        // Any pending reload, consumed cache, paused batch or missing uniform source/guard
        // disables uniform changes.
        if (IsBusy || IsLoading || _uniformUnverified || _cacheConsumed || _pausedBatch is not null || _source is not IWorkUniformSource || _files is not IWorkUniformMutationGuard) return false;
        // Uniform rows need snapshot format 3 or later. The signed-in user must still be the owner
        // and be neither blocked nor unverified.
        if (!(_snapshot?.FormatVersion >= 3) || _snapshot.Workers.All(w => w.Id != worker.Id)
            || Ui.Session.User?.Id != _ownerId || Ui.Session.AccountBlocked || Ui.Session.AccountUnverified) return false;
        // Permission on any one of the worker's factories is enough here. ChangeUniformAsync also
        // checks the chosen factory.
        return worker.FactoryIds.Any(f => Access.CanPerform(Ui.Session.User, permission, AppPlatform.Wpf, f));
    }
    internal Task ShowUniformsAsync(PayrollSelection selection) => ShowUniformDialogAsync(selection.Workers.Single().Id, false, selection);
    /// <summary>
    /// Runs from a row command, so errors are shown and logged, not rethrown.
    /// </summary>
    private async Task RunUniformDialogAsync(long workerId, bool create)
    {
        try { await ShowUniformDialogAsync(workerId, create); }
        catch (Exception exception) { Error = exception.Message; await ReportDiagnostics.WriteAsync(Ui, exception, "WPF.Uniform.Open", false); }
    }
    private async Task ShowUniformDialogAsync(long workerId, bool create, PayrollSelection? opened = null)
    {
        var selection = AdjustmentWorkerSelection(workerId, opened);
        // A worker no longer in the selection just opens nothing.
        if (selection is null) return;
        if (create) await _details.ShowAsync(new WorkUniformEditorViewModel(selection, Ui, _details, this), "Mua đồng phục");
        else await _details.ShowAsync(new WorkUniformListViewModel(selection, Ui, _details, this), "Đồng phục · " + selection.Month);
    }
    /// <summary>
    /// id 0 creates a purchase; any other id deletes that entry.
    /// </summary>
    internal async Task ChangeUniformAsync(PayrollSelection selection, long factoryId, DateOnly date, long price, string note, long id = 0)
    {
        var worker = selection.Workers.Single();
        if (!CanChangeUniform(worker, id == 0 ? ActionPermission.CreateWorkUniform : ActionPermission.DeleteWorkUniform)
            || !Access.CanPerform(Ui.Session.User, id == 0 ? ActionPermission.CreateWorkUniform : ActionPermission.DeleteWorkUniform, AppPlatform.Wpf, factoryId)
            || _snapshot?.BundleId != selection.BundleId || selection.DatabaseId != Ui.Session.DatabaseId)
            throw new PermissionException("Chưa thể thay đổi đồng phục. Kiểm tra quyền, hoàn tất đợt in và tải lại tháng.");
        // Set before saving so every CanChange* check and the print flags report false until a
        // reload succeeds.
        _uniformUnverified = true; Changed(nameof(CanPrint)); Changed(nameof(CanPrintRoster));
        try
        {
            // The save runs on the thread pool through the mutation guard and cannot be cancelled
            // once started.
            await ((IWorkUniformMutationGuard)_files).ChangeUniformWhenIdleAsync(selection, () => Task.Run(() =>
                ((IWorkUniformSource)_source).ChangeUniformAsync(selection, worker.Id, factoryId, date, price, note, id, CancellationToken.None)), CancellationToken.None);
            await LoadAsync();
            // Reaching here means the save went through. Only the reload failed, so the message
            // tells the user to reload rather than retry.
            if (_snapshot is null || _uniformUnverified) throw new InvalidOperationException("Đã lưu thay đổi đồng phục. Chưa tải được bộ lương mới; đóng cửa sổ và bấm Tải lại tháng.");
            Success = id == 0 ? "Đã thêm mua đồng phục và cập nhật tiền lương." : "Đã xóa khoản mua đồng phục và cập nhật tiền lương.";
        }
        catch (Exception exception) { Error = exception.Message; ApplyFilters(); throw; }
    }
    internal bool CanChangePunishment(ReportWorker worker, ActionPermission permission)
    {
        if (IsBusy || IsLoading || _uniformUnverified || _cacheConsumed || _pausedBatch is not null || _source is not IWorkPunishmentSource || _files is not IWorkUniformMutationGuard) return false;
        // Punishments need snapshot format 4 or later. They share the uniform mutation guard and
        // the _uniformUnverified lock.
        if (!(_snapshot?.FormatVersion >= 4) || _snapshot.Workers.All(w => w.Id != worker.Id)
            || Ui.Session.User?.Id != _ownerId || Ui.Session.AccountBlocked || Ui.Session.AccountUnverified) return false;
        return worker.FactoryIds.Any(f => Access.CanPerform(Ui.Session.User, permission, AppPlatform.Wpf, f));
    }
    internal Task ShowPunishmentsAsync(PayrollSelection selection) => ShowPunishmentDialogAsync(selection.Workers.Single().Id, false, selection);
    private async Task RunPunishmentDialogAsync(long workerId, bool create)
    {
        try { await ShowPunishmentDialogAsync(workerId, create); }
        catch (Exception exception) { Error = exception.Message; await ReportDiagnostics.WriteAsync(Ui, exception, "WPF.Punishment.Open", false); }
    }
}
