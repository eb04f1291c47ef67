/*
 * Wraps application-service state changes and reads in access checks, audit logging, performance
 * timing and attendance tracing. The constructor wraps the given store with `FactoryAppStore.Wrap`
 * and builds an audit dispatcher and a performance recorder that share the session, clock and
 * device. `ChangeAsync` runs a mutation inside `Store.UpdateAsync` and queues its audit entry in
 * that same update. On failure it tags the exception, stores a failure entry and rethrows. On
 * success it completes any attendance trace, either in a commit hook or in a second update.
 * `ReadAsync` and the view methods check access first and then write "module.read" or ".view"
 * entries.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;

namespace CymeLio.Application.Services;

public abstract class ServiceBase
{
    /// <summary>
    /// The dispatcher gets the store parameter as passed in, not the factory-wrapped `Store`
    /// property.
    /// </summary>
    private readonly AuditDispatcher _dispatcher;
    private readonly PerformanceRecorder _performance;
    protected ServiceBase(IAppStore store, CurrentSession session, IVietnamClock clock, IAuditWriter audit,
        IDeviceContextProvider device)
    {
        Store = FactoryAppStore.Wrap(store, session); Session = session; Clock = clock; Device = device; Audit = audit;
        _dispatcher = new AuditDispatcher(store, audit, session, clock, device);
        // If the audit writer does not implement `IPerformanceWriter`, the `as` cast gives the
        // recorder null.
        _performance = new PerformanceRecorder(audit as IPerformanceWriter, session, clock, device);
    }
    /// <summary>
    /// Both helpers invoke the remote call and keep one field of its result: `Id` here and `Count`
    /// on the next line.
    /// </summary>
    protected static async Task<long> RemoteIdAsync(IRemoteAppStore remote, RemoteCall call) => (await remote.InvokeAsync(call)).Id;
    protected static async Task<int> RemoteCountAsync(IRemoteAppStore remote, RemoteCall call) => (await remote.InvokeAsync(call)).Count;
    protected IAppStore Store { get; }
    protected CurrentSession Session { get; }
    protected IVietnamClock Clock { get; }
    protected IDeviceContextProvider Device { get; }
    protected IAuditWriter Audit { get; }

    /// <summary>
    /// `change` runs inside the store update with the mutable state and the authorized user.
    /// `entityType` and `entityId` are fallbacks for when the computed changes carry none.
    /// `request` is used only as the details of a failure entry. `snapshot` builds the trace that
    /// is saved alongside the change.
    /// </summary>
    protected async Task<T> ChangeAsync<T>(MenuId menu, string operation, string description, Func<AppState, AppUser, T> change, string request = "{}",
        string entityType = "", long entityId = 0, AttendanceTraceBuilder? trace = null, Func<AppState, AppUser, T, AttendanceTrace>? snapshot = null)
    {
        Session.BeginAction(operation);
        // The actor is captured outside the update, so a failure entry can still name the user
        // when `Access.Require` throws. A null actor becomes 0 and empty strings.
        var actor = Session.User;
        var started = Stopwatch.StartNew();
        AttendanceTrace? recorded = null;
        T result;
        try
        {
        result = await Store.UpdateAsync(state =>
        {
            // The access check runs on the same state the change will modify, and it returns the
            // acting user that the audit entry records.
            var acting = Access.Require(state, Session, menu);
            // Expired pauses are reset before the change for every menu except Users.
            if (menu != MenuId.Users) state.ResetExpiredPauses(Clock.Now);
            trace?.Step("authorization.checked", "Đã kiểm tra người thao tác và quyền bộ phận");
            var before = AuditChanges.Capture(state, operation);
            // These three attendance operations get a before-copy. `with { }` copies each record,
            // and `WorkerIds` is copied into a new list, so later edits to the group do not reach
            // the copy. `Workers`, `Parts` and `Works` are shared by reference.
            AppState? trackedBefore = operation is "attendance.create" or "attendance.delete" or "attendance.date.update"
                ? new AppState
                {
                    WorkData = state.WorkData.Select(r => r with { }).ToList(),
                    WorkDataDetails = state.WorkDataDetails.Select(r => r with { }).ToList(),
                    WorkGroupData = state.WorkGroupData.Select(r => r with { WorkerIds = [.. r.WorkerIds] }).ToList(),
                    Workers = state.Workers, Parts = state.Parts, Works = state.Works
                }
                : null;
            var value = change(state, acting);
            recorded = snapshot?.Invoke(state, acting, value);
            if (recorded is not null) state.AttendanceTraces.Add(recorded);
            // The change summary comes from comparing the pre-change capture with the mutated
            // state.
            var changes = AuditChanges.Describe(before, state, operation);
            // A ".save" operation drops that suffix and appends the computed action. For example,
            // "workers.save" with action "create" becomes "workers.create".
            var operationName = operation.EndsWith(".save", StringComparison.Ordinal)
                ? operation[..^5] + changes.Action : operation;
            // Password changes wrap the details as {"passwordChanged":true,"details":…}.
            var details = operation == "users.password.change"
                ? "{\"passwordChanged\":true,\"details\":" + changes.Details + "}" : changes.Details;
            // For date-only attendance updates, the caller's entity type and id always win over
            // the computed ones.
            var dateOnlyAttendance = operation == "attendance.date.update";
            // The entry is queued in the same update as the change, so it is stored with it.
            // `DurationMs` is measured up to this point. `RequestId` uses the trace's value first,
            // then the session's command id, then an empty string.
            state.PendingAudit.Add(_dispatcher.Create(
                operationName,
                description + changes.Description, true, "Đã lưu thành công", details) with
                {
                    UserId = acting.Id, UserName = acting.FullName, AccountName = acting.UserName,
                    EntityType = dateOnlyAttendance || changes.EntityType.Length == 0 ? entityType : changes.EntityType,
                    EntityId = dateOnlyAttendance || changes.EntityId == 0 ? entityId : changes.EntityId, DurationMs = started.ElapsedMilliseconds,
                    RequestId = recorded?.RequestId ?? Session.CommandRequestId ?? "", AttendanceTrace = recorded,
                    AttendanceAudit = trackedBefore is null ? null : AttendanceAuditCapture.Capture(trackedBefore, state, operation)
                });
            return value;
        }, default);
        }
        catch (Exception ex)
        {
            // Tracking data is attached to the exception so that handlers further up can correlate
            // the failure.
            ex.Data["Tracking.Operation"] = operation;
            ex.Data["Tracking.CorrelationId"] = Session.CorrelationId;
            ex.Data["Tracking.SessionId"] = Session.SessionId;
            ex.Data["Tracking.AppSessionId"] = Session.AppSessionId;
            if (trace is not null) ex.Data["Tracking.RequestId"] = trace.RequestId;
            // Failure recording is wrapped in a catch that swallows its own errors. The `throw`
            // below then always rethrows the original exception.
            try
            {
                var failure = _dispatcher.Create(operation, description, false, ex.Message, request) with
                {
                    UserId = actor?.Id ?? 0, UserName = actor?.FullName ?? "", AccountName = actor?.UserName ?? "",
                    EntityType = entityType, EntityId = entityId
                };
                var failed = trace?.Failed(ex);
                if (failed is not null) failure = failure with { AttendanceTrace = failed, RequestId = failed.RequestId };
                // The failure goes through a separate update, because the first one did not
                // complete.
                await Store.UpdateAsync(state => { state.PendingAudit.Add(failure); if (failed is not null) state.AttendanceTraces.Add(failed); return true; }, default);
                await _dispatcher.FlushAsync();
            }
            catch { }
            throw;
        }
        // Errors in the post-commit work are swallowed, so an already-saved result is still
        // returned.
        try
        {
            // Completion only happens when a snapshot produced a trace and a builder was given.
            if (recorded is not null && trace is not null)
            {
                // With a commit-aware store, the envelope is created now. The trace is completed
                // inside the `AfterCommit` callback, and the envelope is filled from the observed
                // trace.
                if (Store is ICommitTraceStore commitStore)
                {
                    var envelope = _dispatcher.Create("attendance.trace.completed", "Hồ sơ nghiệp vụ đã lưu", true, "Đã xác nhận commit", "{}");
                    commitStore.AfterCommit(() =>
                    {
                        var observed = trace.Complete(recorded, true);
                        return envelope with
                        {
                            Time = observed.RecordedAt,
                            AttendanceTrace = observed, RequestId = observed.RequestId,
                            CorrelationId = observed.CorrelationId, UserId = observed.ActorId, UserName = observed.ActorName,
                            AccountName = observed.ActorAccount, SessionId = observed.SessionId, AppSessionId = observed.AppSessionId,
                            Application = observed.Application, Device = observed.Device
                        };
                    });
                    // This returns early, so the flush below is skipped on this path.
                    await _dispatcher.FlushAsync();
                    return result;
                }
                // Otherwise, the trace is completed now with false. The stored copy with the same
                // `Id` is replaced, or the trace is appended if none is found.
                var completed = trace.Complete(recorded, false);
                await Store.UpdateAsync(state =>
                {
                    var index = state.AttendanceTraces.FindIndex(t => t.Id == completed.Id);
                    if (index >= 0) state.AttendanceTraces[index] = completed;
                    if (index < 0) state.AttendanceTraces.Add(completed);
                    state.PendingAudit.Add(_dispatcher.Create("attendance.trace.completed", "Hồ sơ nghiệp vụ đã lưu", true, "Đã lưu hồ sơ chi tiết", "{}") with
                    {
                        AttendanceTrace = completed, RequestId = completed.RequestId, UserId = completed.ActorId, UserName = completed.ActorName, AccountName = completed.ActorAccount,
                        SessionId = completed.SessionId, AppSessionId = completed.AppSessionId, Application = completed.Application, Device = completed.Device
                    });
                    return true;
                }, default);
            }
            // The flush also runs when there was no trace to complete.
            await _dispatcher.FlushAsync();
        }
        catch { }
        return result;
    }

    /// <summary>
    /// The operation name defaults to "data." plus the lowercased menu, so `MenuId.Workers` gives
    /// "data.workers". When `observations` is given, an owner context is captured before loading.
    /// </summary>
    protected async Task<AppState> ReadAsync(MenuId menu, string? operation = null, Action<Func<Task>>? observations = null, CancellationToken cancellation = default)
    {
        var owner = observations is null ? null : new ClientDiagnosticContext(Session, Device, Session.ActiveFactoryId);
        // The last lambda reports a row count per menu. Parts reports the `Works` count, and
        // unmatched menus report null.
        var state = await _performance.MeasureResultAsync(operation ?? "data." + menu.ToString().ToLowerInvariant(), "Client.Local",
            async () =>
            {
                var loaded = await Store.ReadAsync(cancellation);
                cancellation.ThrowIfCancellationRequested();
                // A changed session or device, or a blocked account, cancels the read.
                if (owner is not null && (!owner.MatchesOwner(Session, Device) || Session.AccountBlocked))
                    throw new OperationCanceledException("Phiên xem dữ liệu đã thay đổi.");
                Access.Require(loaded, Session, menu);
                // If the in-memory reset changed anything, it is persisted and the state is
                // re-read, so the returned state matches the store.
                if (menu != MenuId.Users && loaded.ResetExpiredPauses(Clock.Now))
                {
                    await Store.UpdateAsync(current => current.ResetExpiredPauses(Clock.Now), cancellation);
                    loaded = await Store.ReadAsync(cancellation);
                }
                return loaded;
            }, loaded => menu switch
            {
                MenuId.Workers => loaded.Workers.Count,
                MenuId.Users => loaded.Users.Count,
                MenuId.Parts => loaded.Works.Count,
                _ when MenuCatalog.IsAttendance(menu) || menu == MenuId.Reports => loaded.WorkData.Count,
                _ => null
            }, observations);
        // Cancellation and ownership are checked again after the measured load has finished.
        cancellation.ThrowIfCancellationRequested();
        if (owner is not null && (!owner.MatchesOwner(Session, Device) || Session.AccountBlocked))
            throw new OperationCanceledException("Phiên xem dữ liệu đã thay đổi.");
        var viewDescription = "Xem " + MenuCatalog.Get(menu).Title;
        // Without observations, the read is recorded through the dispatcher. With observations,
        // the entry is built now and its write is handed to the caller to run later.
        if (observations is null) await _dispatcher.RecordAsync("module.read", viewDescription, true, "Đã tải dữ liệu", "{}");
        else
        {
            var entry = _dispatcher.Create("module.read", viewDescription, true, "Đã tải dữ liệu", "{}");
            observations(() => Audit.WriteAsync(entry));
        }
        return state;
    }

    /// <summary>
    /// With observations, access is checked against the already-loaded state. Without them, the
    /// store is read again for the check.
    /// </summary>
    public Task RecordLoadedViewAsync(AppState state, MenuId menu, string entityType, long id, string description, Action<Func<Task>>? observations)
    {
        if (observations is null) return RecordViewAsync(menu, entityType, id, description);
        Access.Require(state, Session, menu);
        return RecordAuthorizedViewAsync(entityType, id, description, observations: observations);
    }

    public Task RecordViewAsync(MenuId menu, string entityType, long id, string description) => RecordViewCoreAsync(menu, entityType, id, description);

    private async Task RecordViewCoreAsync(MenuId menu, string entityType, long id, string description)
    {
        // A fresh read from the store backs the access check.
        Access.Require(await Store.ReadAsync(), Session, menu);
        await RecordAuthorizedViewAsync(entityType, id, description);
    }

    protected async Task RecordAuthorizedViewAsync(string entityType, long id, string description, bool useDirectAudit = false,
        Action<Func<Task>>? observations = null)
    {
        Session.BeginAction(entityType + ".view");
        // Direct or deferred writes bypass the dispatcher, and their errors are swallowed. The
        // default path records the entry with its entity through the dispatcher.
        if (useDirectAudit || observations is not null)
        {
            try
            {
                var entry = _dispatcher.Create(entityType + ".view", description, true, "Đã xem", "{}") with { EntityType = entityType, EntityId = id };
                if (observations is null) await Audit.WriteAsync(entry);
                else observations(() => Audit.WriteAsync(entry));
            }
            catch { }
            return;
        }
        await _dispatcher.RecordAsync(entityType + ".view", description, true, "Đã xem", "{}", entityType, id);
    }

    protected static void Require(bool condition, string message)
    {
        // A false condition throws a `ValidationException` carrying the given message.
        if (!condition) throw new ValidationException(message);
    }
}
