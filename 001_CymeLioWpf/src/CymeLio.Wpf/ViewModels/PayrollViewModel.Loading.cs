/*
 * Loads one month of payroll data into the view model and reconciles it with the print journal,
 * any paused print batch and the latest archived PDF. LoadAsync cancels the previous load and
 * clears dependent state. It reads the snapshot on a background thread with throttled progress,
 * then recovers journal jobs, the pending batch and the archive. It publishes these only while
 * IsCurrent still holds. On connection-type failures it falls back to the local journal for the
 * verified scope. ShowDetailAsync opens the monthly attendance view and forwards journal snapshots
 * to it while it is open.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core;
using CymeLio.Core.Navigation;
using CymeLio.Core.Models;
using CymeLio.Presentation;
using CymeLio.Wpf.Reports;
using CymeLio.Wpf.Views;

namespace CymeLio.Wpf.ViewModels;

public sealed partial class PayrollViewModel : ViewModelBase, IPreparedReportAccess
{
    public override async Task LoadAsync()
    {
        // A paused batch blocks reloading, because the load below would replace _pausedBatch and
        // the search text.
        if (IsBusy || _pausedBatch is not null) { return; }
        ConfigureFactories(null, MenuId.Reports,
            PayrollAccess.CanView(Ui.Session.User, 0), null,
            allLabel: "X1 + X5 · Lương tổng hợp");
        // The factory scope is disposed when the method returns, so it covers every await below.
        using var _ = Ui.Session.UseFactory(PermissionFactoryId.GetValueOrDefault());
        // Each load takes a new generation number. If a second load starts, _generation becomes 2
        // while the first still holds 1, so IsCurrent rejects the first load's results.
        var request = ++_generation;
        _loading?.Cancel(); _loading?.Dispose();
        _loading = new CancellationTokenSource();
        var token = _loading.Token;
        var month = PayrollMonth.From(Month);
        var user = Ui.Session.User?.Id;
        var database = Ui.Session.DatabaseId;
        var session = Ui.Session.ServerSessionId;
        _downloadText = "";
        IsLoading = true; Error = "";
        Set(ref _lastPdf, null, nameof(HasPdf));
        Set(ref _hasPending, false, nameof(HasPending));
        // Rows are kept only when the month, factory and database match the old snapshot. A null
        // _snapshot makes the comparison true, so the rows are cleared.
        if (_snapshot?.Month != month || _snapshot.FactoryId != FactoryId
            || _snapshot.DatabaseId != database) { Rows.Clear(); }
        _snapshot = null; _selection = null; _projectedSnapshot = null;
        _workerSelections.Clear();
        Changed(nameof(CountText)); Changed(nameof(TotalText));
        Changed(nameof(UniformSummary)); Changed(nameof(CanPrint));
        Changed(nameof(CanPrintRoster));

        try
        {
            var progress = new Progress<(int Completed, int Total)>(value =>
            {
                ProgressTotal = value.Total;
                _progressText = $"Đang đọc dữ liệu · {value.Completed}/{value.Total} công nhân";
                // Throttles redraws to steps of Total/120 workers, at least 1, plus the final
                // update. With Total 600 the step is 5. If 0 was last shown, Completed 3 is
                // skipped and 5 is shown. ProgressTotal was just set, so _uniformTotal is 0 only
                // when Total is 0.
                if (_uniformTotal == 0 || value.Completed == value.Total
                    || Math.Abs(_uniformProgress - value.Completed) >=
                    Math.Max(1.0, value.Total / 120.0)) { SetUniformProgress(value.Completed); }
            });
            // Progress was created on the UI thread, so its callback is posted back there while
            // the load runs on the thread pool.
            var snapshot = await Task.Run(() => _source.LoadPayrollAsync(month, token, progress), token);
            // Month, database or generation may have changed during the await, so each await is
            // followed by this check.
            if (!IsCurrent(month, database, request, token)) { return; }
            IReadOnlyList<PayrollPrintJob> jobs = await _journal.RecoverAsync(
                snapshot.Scope, token);
            var files = _files as IPausablePayrollFiles;
            var saved = files is null ? null : await files.FindPendingAsync(
                snapshot.Scope, snapshot.Month, token);
            // The last cache-consuming job for this bundle marks the cache as consumed, even if
            // the snapshot says otherwise.
            var recovered = jobs.LastOrDefault(item => item.ConsumesCache && item.Calculation.BundleId == snapshot.BundleId);
            var lastPdf = await Task.Run(() => LatestArchive(jobs, snapshot.Scope, snapshot.Month), token);
            if (!IsCurrent(month, database, request, token)) { return; }
            _snapshot = snapshot; _uniformUnverified = false;
            _cacheConsumed = snapshot.CacheConsumed;
            _pausedBatch = saved;
            if (saved is not null)
            {
                // A paused batch resumes only against the bundle it was started on. The throw
                // reaches the general catch and becomes the visible error.
                if (saved.BundleId != snapshot.BundleId)
                {
                    throw new InvalidDataException(
                        "Cache không còn khớp đợt in đang dừng; cần phục hồi đúng cache trước khi in tiếp.");
                }
                _search = saved.Search; Changed(nameof(Search));
                _progressText = $"Đã tạm dừng · {saved.CompletedWorkers}/{saved.WorkerIds.Length} công nhân";
            }
            if (recovered is not null) { _cacheConsumed = true; }
            Set(ref _lastPdf, lastPdf, nameof(HasPdf));
            // The part selection is restored by id, falling back to the "all parts" entry with id
            // 0.
            var selected = _part?.Id ?? 0;
            Parts.Clear(); Parts.Add(new(0, "Tất cả bộ phận"));
            foreach (var part in snapshot.Parts) { Parts.Add(part); }
            _part = Parts.FirstOrDefault(item => item.Id == selected) ?? Parts[0];
            Changed(nameof(SelectedPart));
            NotifyBatch();
            ApplyJournalState(jobs);
            NotifyAccessChanged();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // A null message falls back to the raw exception text.
            var message = await ConnectionErrors.MessageAsync(
                exception, Ui.Internet, AppPlatform.Wpf);
            if (IsCurrent(month, database, request, token))
            {
                Error = message ?? exception.Message;
                Rows.Clear();
                // The journal fallback runs only if no snapshot was stored before the failure and
                // a verified scope exists.
                var scope = _snapshot is null ? VerifiedJournalScope : null;
                // Only connection-type failures qualify: timeouts, cancellations wrapping a
                // timeout, and HTTP errors with no status or a connection status.
                if (scope is not null && (exception is TimeoutException
                    || exception is OperationCanceledException { InnerException: TimeoutException }
                    || exception is HttpRequestException http && (http.StatusCode is null
                        || ConnectionErrors.IsConnectionStatus(http.StatusCode.Value))))
                {
                    try
                    {
                        var data = await Task.Run(() =>
                        {
                            var all = _journal.Read(scope);
                            var latest = LatestArchive(all, scope, month);
                            // Journal jobs are applied only if an archive for the month exists;
                            // otherwise an empty list clears the journal state.
                            var jobs = latest is null
                                ? (IReadOnlyList<PayrollPrintJob>)[]
                                : all;
                            return (jobs, latest);
                        }, token);
                        // The scope is compared again because VerifiedJournalScope may have
                        // changed during the background read.
                        if (IsCurrent(month, database, request, token) && scope == VerifiedJournalScope)
                        {
                            Set(ref _lastPdf, data.latest, nameof(HasPdf));
                            ApplyJournalState(data.jobs);
                        }
                    }
                    catch (Exception journal)
                    {
                        // A journal read failure is only logged, so the original load error stays
                        // on screen.
                        await ReportDiagnostics.WriteAsync(
                            Ui, journal, "WPF.Payroll.JournalRecovery");
                    }
                }
                await ReportDiagnostics.WriteAsync(Ui, exception, "WPF.Payroll.Load");
            }
        }
        finally
        {
            // Only the newest load ends the loading state; a superseded load leaves that to the
            // load that replaced it.
            if (request == _generation)
            {
                _isLoading = false;
                if (_snapshot is not null) { ApplyFilters(); }
                Changed(nameof(IsLoading)); Changed(nameof(CanPrint));
                Changed(nameof(CanPrintRoster));
                Changed(nameof(HasPdf));
                Changed(nameof(EmptyText)); NotifyStages();
            }
        }
    }

    private async Task ShowDetailAsync(PayrollSelection selection)
    {
        // X5 hiển thị đúng view chấm công tháng vốn đã có: không nhân đôi logic.
        var detail = new MonthlyAttendanceViewModel(selection, Ui, this)
        { FactoryId = selection.FactoryId }; string? error = null;
        var owner = new ClientDiagnosticContext(Ui.Session, Ui.Device, selection.FactoryId);

        // Handlers are removed in finally, so forwarding stops once ShowAsync completes, even if
        // it throws.
        PropertyChangedEventHandler watch = (_, e) =>
        { if (e.PropertyName is nameof(ViewModelBase.Error)) { error = detail.Error; } };
        void journal(PayrollSnapshot snapshot) => detail.ApplyPayrollJournalSnapshot(snapshot);
        PropertyChanged += watch; JournalSnapshotChanged += journal;
        try { await _details.ShowAsync(detail, detail.Title); }
        finally { JournalSnapshotChanged -= journal; PropertyChanged -= watch; }
    }

    int _uniformTotal;
    double _uniformProgress;

    /// <summary>Pages of the month's bundle, for the download progress bar.</summary>
    public int ProgressTotal { get => _uniformTotal; private set => Set(ref _uniformTotal, value); }
    public double ProgressValue => _uniformProgress;

    /// <summary>
    /// The download text is copied from the progress text only on throttled updates, so both bars
    /// show the same count.
    /// </summary>
    void SetUniformProgress(int completed)
    {
        _uniformProgress = completed;
        _downloadText = _progressText;
        Changed(nameof(ProgressValue));
        Changed(nameof(LoadStageText));
    }

    /// <summary>
    /// A load stays current only while it is uncancelled, still the newest, and the selected month
    /// and database are unchanged.
    /// </summary>
    bool IsCurrent(PayrollMonth month, Guid database, int request, CancellationToken token) =>
        !token.IsCancellationRequested && request == _generation
        && PayrollMonth.From(Month) == month && Ui.Session.DatabaseId == database;
}
