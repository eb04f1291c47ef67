/*
 * Times an async action, records how it ended, and leaves its result or exception unchanged.
 * Session and user values are copied before the action runs. The finally block then builds a
 * timing sample from those copies, the elapsed time and an optional row count. Without an
 * observations callback the sample is written and awaited at once; with one, the sample is built
 * immediately and the caller receives the write to run later. SafeWriteAsync discards telemetry
 * errors.
 */
using System.Diagnostics;
using CymeLio.Core.Models;
using CymeLio.Core.Rules;

namespace CymeLio.Application.Services;

/// <summary>
/// Measures local application and server request latency without changing the
/// caller feature's result, validation, permissions or business transaction.
/// </summary>
public sealed class PerformanceRecorder(IPerformanceWriter? writer, CurrentSession session, IVietnamClock clock, IDeviceContextProvider device)
{
    private readonly IPerformanceWriter? _writer = writer;
    private readonly CurrentSession _session = session;
    private readonly IVietnamClock _clock = clock;
    private readonly IDeviceContextProvider _device = device;

    public async Task<T> MeasureResultAsync<T>(
        string operation,
        string stage,
        Func<Task<T>> action,
        Func<T, int?>? count = null,
        Action<Func<Task>>? observations = null)
    {
        var watch = Stopwatch.StartNew();
        string outcome = "Success";
        int? rows = null;
        // The snapshot is taken before awaiting the action, so the sample describes the session
        // that started the operation even if the action signs in or refreshes.
        var user = _session.User;
        string correlation = _session.CorrelationId;
        long factory = _session.ActiveFactoryId;
        Guid database = _session.DatabaseId;
        string application = _session.Application;
        string operationSession = _session.SessionId;
        string appSession = _session.AppSessionId;
        Guid serverSession = _session.ServerSessionId;
        // With no signed-in user, the sample carries user id 0 and empty name fields.
        long userId = user?.Id ?? 0;
        string userName = user?.FullName ?? "";
        string accountName = user?.UserName ?? "";
        try
        {
            var result = await action();
            // A failing count delegate is ignored and rows stays null, so counting cannot turn a
            // successful result into an exception.
            try { rows = count?.Invoke(result); }
            catch (Exception) { }
            return result;
        }
        catch (Exception ex) when (ex is ValidationException or PermissionException)
        {
            outcome = "Rejected";
            throw;
        }
        catch (OperationCanceledException ex)
        {
            // A cancellation wrapping a TimeoutException counts as Timeout; any other cancellation
            // is Cancelled.
            outcome = ex.InnerException is TimeoutException ? "Timeout" : "Cancelled";
            throw;
        }
        catch (TimeoutException)
        {
            outcome = "Timeout";
            throw;
        }
        catch (Exception)
        {
            outcome = "Failure";
            throw;
        }
        finally
        {
            // Stopped before building the sample, so the duration excludes the telemetry write.
            watch.Stop();
            if (_writer is not null)
            {
                // Build reads the clock and device when invoked, and SafeWriteAsync invokes it
                // inside its try, so an error while building is also discarded.
                DataLoadTiming Build() => new(
                    Guid.NewGuid(), _clock.Now, operation, stage, watch.Elapsed.TotalMilliseconds, outcome, _device.Get())
                {
                    // Preserve every shipped correlation/session lineage. These
                    // are not cached because a sign-in or refresh can replace
                    // them while a local save is still finishing.
                    FactoryId = factory <= 0 ? null : factory,
                    SourceDatabaseId = database == Guid.Empty ? null : database,
                    ServerSessionId = serverSession == Guid.Empty ? "" : serverSession.ToString("N"),
                    Application = application,
                    OriginApplication = application,
                    UserId = userId,
                    UserName = userName,
                    AccountName = accountName,
                    SessionId = operationSession,
                    AppSessionId = appSession,
                    CorrelationId = correlation,
                    RequestId = Guid.NewGuid().ToString("N"),
                    RecordCount = rows,
                };
                // The write is awaited inside finally, so the caller's return or rethrow waits for
                // it.
                if (observations is null)
                    await SafeWriteAsync(_writer, Build);
                else
                {
                    // Built now rather than at write time, so the timestamp reflects when the
                    // action ended even if the callback runs the write much later.
                    var sample = Build();
                    observations(() => SafeWriteAsync(_writer, sample));
                }
            }
        }
    }

    /// <summary>Record telemetry without allowing its storage failure to turn a
    /// completed business or maintenance action into a reported failure.</summary>
    public static async Task SafeWriteAsync(IPerformanceWriter? writer, DataLoadTiming sample)
        => await SafeWriteAsync(writer, () => sample);

    /// <summary>
    /// A null writer makes this a no-op; any exception from building or writing the sample is
    /// discarded.
    /// </summary>
    public static async Task SafeWriteAsync(IPerformanceWriter? writer, Func<DataLoadTiming> sample)
    {
        if (writer is null) return;
        try { await writer.WriteAsync(sample()); }
        catch (Exception) { }
    }
}
