/*
 * Periodically pushes pending report changes to the server. A timer fires at once and then every
 * 30 seconds, and account access changes also trigger a sync. Only one sync runs at a time:
 * success calls the update callback, and failures go to the optional error reporter. Disposing
 * removes both triggers and cancels the running sync.
 */
using CymeLio.Application;

namespace CymeLio.Wpf.Reports;

public sealed class PayrollSyncPump(
    ServerReportSource source,
    CurrentSession session,
    Action updated,
    Func<Exception, Task>? reportError = null) : IDisposable
{
    readonly ServerReportSource _source = source;
    readonly CurrentSession _session = session;
    readonly Action _updated = updated;
    readonly Func<Exception, Task>? _reportError = reportError;
    readonly CancellationTokenSource _stop = new();
    Timer? _timer;
    Task _running = Task.CompletedTask;
    /// <summary>
    /// 0 when idle and 1 while a sync runs; it is set with CompareExchange, so overlapping triggers
    /// are dropped rather than queued.
    /// </summary>
    int _busy;
    bool _disposed;

    public void Start()
    {
        _session.AccountAccessChanged += Changed;
        _timer = new(_ => Changed(), null, TimeSpan.Zero, TimeSpan.FromSeconds(30));
    }

    void Changed()
    {
        if (_disposed || _session.AccountBlocked || _session.User is null ||
            Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
            return;

        _running = Task.Run(async () =>
        {
            try
            {
                await _source.SyncPendingAsync(_stop.Token);
                if (!_stop.IsCancellationRequested)
                    _updated();
            }
            catch (Exception error) when (!_stop.IsCancellationRequested)
            {
                if (_reportError is not null)
                    await _reportError(error).ConfigureAwait(false);
            }
            finally
            {
                Interlocked.Exchange(ref _busy, 0);
            }
        });
    }

    public async Task StopAsync()
    {
        // Disposing first stops new runs from starting, so the awaited task is the last one that
        // can run.
        Dispose();
        await _running;
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _timer?.Dispose();
        _session.AccountAccessChanged -= Changed;
        _stop.Cancel();
    }
}
