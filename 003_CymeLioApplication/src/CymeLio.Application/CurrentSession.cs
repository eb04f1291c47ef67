/*
 * Holds per-user session state, with factory, operation-session and action context stored in
 * AsyncLocal slots. Each async flow therefore sees its own values, and the disposable scopes put
 * back whatever the flow had before. Account-access changes are made under a lock and announced
 * through AccountAccessChanged. Correlation ids come from BeginAction, with the newest context
 * from any flow kept as a fallback.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;

namespace CymeLio.Application;

public sealed class CurrentSession
{
    private readonly AsyncLocal<long?> _factory = new();
    private readonly ConcurrentQueue<string> _recent = new();
    private readonly AsyncLocal<ActionContext?> _action = new();
    /// <summary>
    /// Shared across flows, so CorrelationId still resolves in a flow that never called
    /// BeginAction.
    /// </summary>
    private ActionContext? _latest;
    private readonly AsyncLocal<OperationSession?> _operationSession = new();
    private readonly object _accountAccessLock = new();
    private volatile AccountAccess _accountAccess;

    public long FactoryId { get; init; }
    public long ActiveFactoryId => _factory.Value ?? FactoryId;

    public Guid DatabaseId { get; set; }

    public IDisposable UseFactory(long factoryId)
    {
        // Only 0, 1 and 5 are accepted; any other value throws before state changes.
        if (factoryId is not (0 or 1 or 5))
            throw new ArgumentOutOfRangeException(nameof(factoryId));

        var previous = _factory.Value;
        _factory.Value = factoryId;
        // Disposing the scope restores the previous value, or null, in which case ActiveFactoryId
        // falls back to FactoryId.
        return new SessionScope(() => _factory.Value = previous);
    }
    public string AppSessionId { get; init; } = Guid.NewGuid().ToString("N");
    public Guid ServerSessionId { get; set; }
    public event Action? AccountAccessChanged;

    public void SetAccountAccess(string? message, bool unverified = false)
    {
        lock (_accountAccessLock)
        {
            // Once a lock message is set, later calls keep it until ResetAccountAccess clears it.
            if (_accountAccess.Message is not null)
                return;

            // An identical state is skipped so that subscribers are not notified without a change.
            if (_accountAccess.Message == message && _accountAccess.Unverified == unverified)
                return;

            _accountAccess = new AccountAccess(message, unverified);
        }

        // The event is raised outside the lock, so handlers may read the properties without
        // contending for it.
        AccountAccessChanged?.Invoke();
    }

    public void ResetAccountAccess()
    {
        lock (_accountAccessLock)
            _accountAccess = new AccountAccess(null, false);

        AccountAccessChanged?.Invoke();
    }

    public string? AccountLockMessage => _accountAccess.Message;
    public bool AccountUnverified => _accountAccess.Unverified;
    public bool AccountBlocked => _accountAccess is { Message: not null } or { Unverified: true };
    public string CommandRequestId { get; init; } = Guid.NewGuid().ToString("N");
    public string? RequiredUpdateUrl { get; set; }
    public AttendanceWorkflow? ActiveAttendance { get; internal set; }

    /// <summary>
    /// The operation session id takes precedence, then the active attendance id, then the app-wide
    /// id.
    /// </summary>
    public string SessionId =>
        _operationSession.Value?.Id
        ?? ActiveAttendance?.Id
        ?? AppSessionId;

    public DateTime? OperationStartedAt => _operationSession.Value?.StartedAt;

    /// <summary>
    /// Elapsed time comes from the Stopwatch timestamp taken in UseSession, not from StartedAt; it
    /// is null when no start time was given.
    /// </summary>
    public double? OperationElapsedMs =>
        _operationSession.Value is { StartedAt: not null } session
            ? Stopwatch.GetElapsedTime(session.Timestamp).TotalMilliseconds
            : null;

    public IDisposable UseSession(string id, DateTime? startedAt = null)
    {
        var previous = _operationSession.Value;
        _operationSession.Value = new OperationSession(
            id,
            startedAt,
            Stopwatch.GetTimestamp());

        return new SessionScope(() => _operationSession.Value = previous);
    }

    private sealed class SessionScope(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }

    private sealed record OperationSession(
        string Id,
        DateTime? StartedAt,
        long Timestamp);

    private sealed record AccountAccess(
        string? Message,
        bool Unverified);

    public string Application => Platform == AppPlatform.Wpf ? "WPFApp" : "Mobile";

    /// <summary>
    /// This throws if BeginAction has never run, because both sources would then be null.
    /// </summary>
    public string CorrelationId => (_action.Value ?? _latest)!.CorrelationId;
    public string LastOperation => (_action.Value ?? _latest)!.Operation;
    public string[] RecentActions => _recent.ToArray();

    public string BeginAction(string operation, bool forceNew = false, string? correlationId = null)
    {
        var current = forceNew ? null : _action.Value;
        // An explicit id wins, then the id already in this flow unless forceNew is set, then a
        // fresh one. Nested actions therefore share one id.
        var id = correlationId ?? current?.CorrelationId ?? Guid.NewGuid().ToString("N");
        var context = new ActionContext(operation, id);
        _action.Value = context;
        _latest = context;
        _recent.Enqueue(operation);
        while (_recent.Count > 20) _recent.TryDequeue(out _);
        return context.CorrelationId;
    }

    private sealed record ActionContext(string Operation, string CorrelationId);

    public CurrentSession(AppPlatform platform) { Platform = platform; _accountAccess = new AccountAccess(null, false); }
    public AppPlatform Platform { get; }
    public AppUser? User { get; private set; }

    /// <summary>
    /// The stored copy has an empty Password.
    /// </summary>
    public void SignIn(AppUser user) => User = user with { Password = "" };
    public void SignOut()
    {
        // An open attendance is abandoned before the user is cleared.
        ActiveAttendance?.Abandon("Đăng xuất hoặc phiên đăng nhập hết hiệu lực");
        User = null;
    }
}
