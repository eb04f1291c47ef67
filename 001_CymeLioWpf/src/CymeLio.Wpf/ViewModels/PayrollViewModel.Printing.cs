/*
 * Prints a payroll selection to PDF, either in one call through the file service or as a pausable
 * batch that can be stopped and resumed. PrintAsync checks state and access, asks for confirmation
 * unless a paused batch is being continued, and runs the generation. It then records the job,
 * refreshes journal state, syncs and opens the PDF. While a batch runs, _printRun, _generating,
 * _generatingSelection and _progressText hold the progress shown through NotifyBatch.
 */
using CymeLio.Core.Rules;
using CymeLio.Presentation;
using CymeLio.Wpf.Reports;

namespace CymeLio.Wpf.ViewModels;

public sealed partial class PayrollViewModel : ViewModelBase, IPreparedReportAccess
{
    public async Task PrintAsync(
        PayrollSelection? workerSelection,
        PayrollPrintLayout layout)
    {
        // Nothing is printed while loading, after a job has consumed the cache, or while the
        // uniform check is unverified.
        if (IsLoading || _cacheConsumed || _uniformUnverified) return;

        var selected = workerSelection ?? _selection;
        if (selected is null || selected.PrintedWorkerCount <= 0) return;
        // An explicit selection must match the paused batch's worker and layout; without one, the
        // fallback is narrowed to the paused worker and layout so the same batch continues.
        if (_pausedBatch is { } paused)
        {
            if (workerSelection is not null
                && (paused.WorkerId != selected.WorkerId || paused.PrintLayout != layout))
                throw new ValidationException(
                    "Hãy in tiếp đúng công nhân và mẫu của đợt đang tạm dừng.");
            if (workerSelection is null)
            {
                selected = selected.ForWorker(paused.WorkerId);
                layout = paused.PrintLayout;
            }
        }
        selected = selected with { PrintLayout = layout };
        RequirePrintAccess(selected);
        var pending = selected.Receipts.Count(r => r.Status == PayrollReceiptStatus.Draft
            && !r.PendingCalculation);
        var waitingServer = selected.Receipts.Count(r => r.PendingCalculation);
        var search = string.IsNullOrWhiteSpace(selected.Search)
            ? "" : $"\nTìm kiếm: {selected.Search}";
        var mode = layout == PayrollPrintLayout.DailySummary
            ? "tổng hợp theo ngày" : "chi tiết";
        // Resuming skips the dialog; declining it ends the call.
        if (_pausedBatch is null && !await Ui.Dialogs.ConfirmAsync("In lương " + mode,
            selected.Month + "\n" + selected.FactoryName + "\n" + selected.Department + search
            + (selected.WorkerId is null ? ""
                : "\n" + selected.Workers.Single().Code + " · "
                    + selected.Workers.Single().Name)
            + $"\n{selected.PrintedWorkerCount}/{selected.WorkerCount} công nhân có phiếu · {pending} phiếu mới · "
            + selected.Receipts.Count(r => r.Status == PayrollReceiptStatus.Calculated)
            + " đã tính" + (waitingServer == 0 ? "" : $" · {waitingServer} chờ đồng bộ")
            + "\n" + PayrollAmounts.Summary(selected, "\n") + "\nTiền lương: "
            + Display.Money(selected.NetTotal),
            "Tạo PDF và in")) return;
        // Access is checked again because it could change while the dialog was open.
        RequirePrintAccess(selected);
        PayrollPrintJob? job;
        if (_files is IPausablePayrollFiles pausable)
        {
            // Progress reports carrying an older run number are dropped, and the increment in
            // finally also silences reports arriving after this run ends.
            var run = ++_printRun;
            _generatingSelection = selected;
            _generating = true;
            _pauseRequested = false;
            _progressText = "Đang mở dữ liệu đã chuẩn bị…";
            NotifyBatch();
            try
            {
                var progress = new Progress<PayrollBatchProgress>(p =>
                {
                    if (run != _printRun) return;
                    _progressText =
                        $"Đã tạo {p.CompletedWorkers}/{p.TotalWorkers} công nhân";
                    NotifyBatch();
                });
                var outcome = await pausable.StartOrResumeAsync(selected,
                    progress, CancellationToken.None);
                // A null outcome records no job; finally still clears the generating state.
                if (outcome is null) return;
                _pausedBatch = outcome.Paused ? outcome.Batch : null;
                if (outcome.Paused)
                {
                    _progressText = $"Đã tạm dừng · {outcome.Batch.CompletedWorkers}/"
                        + $"{outcome.Batch.WorkerIds.Length} công nhân";
                    Success = "Tiến độ đã được giữ. Bấm In tiếp để tiếp tục.";
                    return;
                }
                job = outcome.Job;
            }
            catch (Exception)
            {
                // On failure, a cache-consuming journal job matching this month, worker, layout
                // and trimmed search becomes the last PDF; otherwise the month's pending paused
                // batch is reloaded for resuming. The exception is rethrown either way.
                var recovered = (await _journal.RecoverAsync(
                    selected.Scope)).LastOrDefault(j => j.ConsumesCache
                    && j.Summary.Month == selected.Month
                    && j.WorkerId == selected.WorkerId
                    && j.PrintLayout == selected.PrintLayout
                    && j.Summary.Search.Trim() == selected.Search.Trim());
                if (recovered is not null)
                {
                    _cacheConsumed = true;
                    _pausedBatch = null;
                    Set(ref _lastPdf, recovered, nameof(HasPdf));
                    await RefreshJournalStateAsync();
                }
                else
                    _pausedBatch = await pausable.FindPendingAsync(selected.Scope,
                        selected.Month, CancellationToken.None);
                throw;
            }
            finally
            {
                _printRun++;
                _generating = false;
                _generatingSelection = null;
                NotifyBatch();
            }
        }
        else
        {
            job = await _files.SavePayrollAsync(selected, CancellationToken.None);
        }
        if (job is null) return;
        // Only a cache-consuming job trips the guard at the top and blocks further printing.
        _cacheConsumed = job.ConsumesCache;
        Set(ref _lastPdf, job, nameof(HasPdf));
        NotifyStages();
        await RefreshJournalStateAsync();
        Success = $"Đã tạo PDF · {selected.PrintedWorkerCount} công nhân · "
            + Display.Money(selected.NetTotal);
        // Sync runs while the PDF opens, and is awaited even if opening throws.
        var sync = SyncAsync();
        try { await OpenLastPdfAsync(); }
        finally { await sync; }
    }

    /// <summary>
    /// Returns false without applying anything when there is no scope, or when snapshot, user,
    /// database, server session, scope or month changed during the background read.
    /// </summary>
    private async Task<bool> RefreshJournalStateAsync()
    {
        var scope = JournalScope;
        if (scope is null) return false;
        var snapshot = _snapshot;
        var month = Month;
        var ownerId = Ui.Session.DatabaseId;
        var serverSessionId = Ui.Session.ServerSessionId;
        var last = _lastPdf;
        var (journal, valid) = await Task.Run(async () =>
        {
            var jobs = await _journal.RecoverAsync(scope);
            // The journal is valid only if every job's archive file exists; an empty journal
            // counts as valid.
            return (jobs, !jobs.Any(j => !File.Exists(j.ArchivePath)));
        });
        if (!ReferenceEquals(snapshot, _snapshot)
            || Ui.Session.User?.Id != _ownerId
            || Ui.Session.DatabaseId != ownerId
            || Ui.Session.ServerSessionId != serverSessionId
            || JournalScope != scope
            || Month != month) return false;
        // A missing archive clears the last PDF only if no newer PDF was set during the read.
        if (!valid && ReferenceEquals(last, _lastPdf))
            Set(ref _lastPdf, null, nameof(HasPdf));
        return ApplyJournalState(journal);
    }
}
