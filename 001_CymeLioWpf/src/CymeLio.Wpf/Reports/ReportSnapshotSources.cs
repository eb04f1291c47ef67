/*
 * Declares the contracts the WPF report layer calls through: a route-based transport, a report
 * source for payroll snapshots, import and reconciliation reports and payroll calculations,
 * pausable batch payroll processing, a prepared-data flag and cache, and change sources for seven
 * kinds of worker entries. The seven change sources share one parameter shape, and uniform changes
 * can also be routed through a guard that receives the change as a delegate.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CymeLio.Core;
using CymeLio.Core.Models;

namespace CymeLio.Wpf.Reports;

public interface IWpfReportTransport
{
    /// <summary>
    /// The caller picks the result type T while the body is untyped, so matching the route's
    /// expected shape rests on caller and implementation.
    /// </summary>
    Task<T> SendAsync<T>(string route, object body, CancellationToken cancellationToken);
}

public interface IReportSource
{
    Task<PayrollSnapshot> LoadPayrollAsync(PayrollMonth month, CancellationToken cancellationToken);
    /// <summary>
    /// Same load as the two-argument overload plus a progress sink of received and total counts;
    /// the sink may be null.
    /// </summary>
    Task<PayrollSnapshot> LoadPayrollAsync(PayrollMonth month, CancellationToken cancellationToken,
        IProgress<(int Received, int Total)>? progress);
    Task<ImportReport[]> LoadImportsAsync(DateOnly from, DateOnly to, CancellationToken cancellationToken);
    Task<ReconciliationReport[]> LoadReconciliationsAsync(DateOnly from, DateOnly to, CancellationToken cancellationToken);
    Task<PayrollAcknowledgement> CalculateAsync(PayrollCalculation request, CancellationToken cancellationToken);
}

public interface IPausablePayrollFiles
{
    /// <summary>
    /// The result may be null, so callers must handle that before resuming a batch.
    /// </summary>
    Task<PayrollBatchInfo?> FindPendingAsync(string scope, PayrollMonth month, CancellationToken cancellationToken);
    Task<PayrollBatchOutcome> StartOrResumeAsync(PayrollSelection selection, IProgress<PayrollBatchProgress> progress, CancellationToken cancellationToken);
    /// <summary>
    /// Synchronous and returns nothing, unlike the other two members of this interface, so callers
    /// cannot await the batch actually stopping.
    /// </summary>
    void RequestPause();
}

public interface IPreparedReportAccess { bool CanUsePreparedData { get; } }

/// <summary>
/// All seven change sources take this list: selection, worker, factory, date, price as a long, note
/// and id.
/// </summary>
public interface IWorkUniformSource
{ Task ChangeUniformAsync(PayrollSelection selection, long workerId, long factoryId, DateOnly date, long price, string note, long id, CancellationToken cancellationToken); }
/// <summary>
/// Takes the change itself as a delegate rather than its arguments, leaving when it runs to the
/// guard.
/// </summary>
public interface IWorkUniformMutationGuard
{ Task ChangeUniformWhenIdleAsync(PayrollSelection selection, Func<Task> change, CancellationToken cancellationToken); }
public interface IWorkRewardSource
{ Task ChangeRewardAsync(PayrollSelection selection, long workerId, long factoryId, DateOnly date, long price, string note, long id, CancellationToken cancellationToken); }
public interface IWorkPunishmentSource
{ Task ChangePunishmentAsync(PayrollSelection selection, long workerId, long factoryId, DateOnly date, long price, string note, long id, CancellationToken cancellationToken); }
public interface IWorkSupportSource
{ Task ChangeSupportAsync(PayrollSelection selection, long workerId, long factoryId, DateOnly date, long price, string note, long id, CancellationToken cancellationToken); }
public interface IWorkTaxSource
{ Task ChangeTaxAsync(PayrollSelection selection, long workerId, long factoryId, DateOnly date, long price, string note, long id, CancellationToken cancellationToken); }
public interface IWorkBonusSource
{ Task ChangeBonusAsync(PayrollSelection selection, long workerId, long factoryId, DateOnly date, long price, string note, long id, CancellationToken cancellationToken); }
public interface IWorkAdvanceSource
{ Task ChangeAdvanceAsync(PayrollSelection selection, long workerId, long factoryId, DateOnly date, long price, string note, long id, CancellationToken cancellationToken); }

public interface IPreparedPayrollCache
{
    /// <summary>
    /// A null result is possible, so callers must check it before using a prepared selection.
    /// </summary>
    Task<PayrollSelection?> ReadPreparedAsync(PayrollSelection selected, CancellationToken cancellationToken);
    Task DeleteCompletedAsync(PayrollSelection selected, CancellationToken cancellationToken);
}
