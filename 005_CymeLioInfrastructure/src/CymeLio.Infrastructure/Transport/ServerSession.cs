namespace CymeLio.Infrastructure.Transport;

/// <summary>A signed-in session as <see cref="AppSessionStore"/> keeps it.</summary>
public sealed class ServerSession
{
    /// <summary>
    /// Only the session id and last-seen time are kept by this constructor.
    /// </summary>
    public ServerSession(string sessionId, int userId, int userTypeId, bool isRootAdmin, DateTime lastSeenUtc)
    {
        SessionId = sessionId;
        LastSeenUtc = lastSeenUtc;
    }

    public string SessionId { get; }
    public DateTime LastSeenUtc { get; set; }
}
