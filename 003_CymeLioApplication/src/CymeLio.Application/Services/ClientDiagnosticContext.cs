/*
 * Captures the signed-in user, database, session identifiers, recent actions and device metadata
 * once, so that an error report can be built later from that snapshot instead of from the live
 * session. ClientIssues turns an exception plus such a snapshot into an ErrorIssue. Tracking
 * values stored in the exception's Data win over the snapshot's values. MatchesOwner lets a caller
 * check whether a stored snapshot still belongs to the current user, database, server session and
 * device.
 */
using System.Diagnostics;
using CymeLio.Core.Models;
using CymeLio.Core.Rules;

namespace CymeLio.Application.Services;

public sealed class ClientDiagnosticContext(CurrentSession session, IDeviceContextProvider device, long factory)
{
    public long UserId { get; } = session.User?.Id ?? 0;
    public string UserName { get; } = session.User?.FullName ?? "";
    public string AccountName { get; } = session.User?.UserName ?? "";
    public string Application { get; } = session.Application;
    /// <summary>
    /// Factory ids that are not positive become null, so 0 gives null and 7 stays 7.
    /// </summary>
    public long? FactoryId { get; } = factory > 0 ? factory : null;
    /// <summary>
    /// An empty Guid is stored as null here and as an empty string in ServerSessionId; MatchesOwner
    /// maps both back the same way before comparing.
    /// </summary>
    public Guid? DatabaseId { get; } = session.DatabaseId == Guid.Empty ? null : session.DatabaseId;
    public string ServerSessionId { get; } = session.ServerSessionId == Guid.Empty ? "" : session.ServerSessionId.ToString("D");
    public string SessionId { get; } = session.SessionId;
    public string AppSessionId { get; } = session.AppSessionId;
    public string CorrelationId { get; } = session.CorrelationId;
    public string Operation { get; } = session.LastOperation;
    public string[] RecentActions { get; } = session.RecentActions;
    /// <summary>
    /// Going through DeviceMetadata means a failing provider yields a placeholder context instead
    /// of throwing from the constructor.
    /// </summary>
    public DeviceContext Device { get; } = DeviceMetadata.Read(device);

    /// <summary>
    /// Two contexts without a user both give id 0, so they still match on user. The installation's
    /// device id is read again on every call.
    /// </summary>
    public bool MatchesOwner(CurrentSession current, IDeviceContextProvider installation) =>
        UserId == (current.User?.Id ?? 0) && (DatabaseId ?? Guid.Empty) == current.DatabaseId && ServerSessionId ==
            (current.ServerSessionId == Guid.Empty ? "" : current.ServerSessionId.ToString("D")) &&
        Device.DeviceId == DeviceMetadata.Read(installation).DeviceId;
}

public static class ClientIssues
{
    /// <summary>
    /// This overload snapshots the session at the moment of the call and takes the factory from
    /// session.ActiveFactoryId.
    /// </summary>
    public static ErrorIssue Create(Exception exception, string operation, CurrentSession session, IVietnamClock clock,
        IDeviceContextProvider device) => Create(exception, operation,
        new ClientDiagnosticContext(session, device, session.ActiveFactoryId), clock);

    public static ErrorIssue Create(Exception exception, string operation, ClientDiagnosticContext source,
        IVietnamClock clock)
    {
        var frame = new StackTrace(exception, true).GetFrames().FirstOrDefault(static item => item.GetFileLineNumber() > 0);
        // Each call gets a new Guid and the clock's current time. RequestId comes only from the
        // exception's Data and is otherwise empty. Operation joins the tracked or snapshot
        // operation with the caller's operation.
        return new ErrorIssue(Guid.NewGuid(), clock.Now, source.UserId, operation, exception.Message, exception.GetType().FullName ?? "",
            exception.ToString(), frame?.GetFileName(), frame?.GetFileLineNumber() ?? 0, source.Device)
        {
            FactoryId = source.FactoryId,
            SourceDatabaseId = source.DatabaseId,
            Application = source.Application,
            UserName = source.UserName,
            AccountName = source.AccountName,
            ServerSessionId = source.ServerSessionId,
            SessionId = exception.Data["Tracking.SessionId"] as string ?? source.SessionId,
            AppSessionId = exception.Data["Tracking.AppSessionId"] as string ?? source.AppSessionId,
            RequestId = exception.Data["Tracking.RequestId"] as string ?? "",
            CorrelationId = exception.Data["Tracking.CorrelationId"] as string ?? source.CorrelationId,
            Operation = $"{(exception.Data["Tracking.Operation"] as string ?? source.Operation)} / {operation}",
            RecentActions = source.RecentActions
        };
    }
}
