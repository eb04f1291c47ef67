using CymeLio.Core.Models;

namespace CymeLio.Application;

/// <summary>
/// Parameters for login. <see cref="PreviousSessionId"/> identifies the
/// session the client held before, if any.
/// </summary>
public sealed record RemoteLogin(string UserName, string Password,
    CymeLio.Core.Navigation.AppPlatform Platform, Guid? PreviousSessionId = null);

/// <summary>
/// Represents a response to a login request.
/// </summary>
public sealed record RemoteAccess(string Token, AppUser User,
    DateTime ExpiresAt, Guid SessionId = default,
    DateTimeOffset? ServerTime = null,
    string? Key = null,
    long? UserDeviceId = null)
{
    /// <summary>
    /// Database identity of this app's data space.
    /// <see cref="Guid.Empty"/> means no identity was supplied.
    /// </summary>
    public Guid DatabaseId { get; init; }

    /// <summary>
    /// Factories available to this session.
    /// </summary>
    public Factory[] Factories { get; init; } = [];
}
