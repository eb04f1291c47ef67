/*
 * Holds a remembered sign-in: user, authentication stamp and expiry, plus an optional server
 * session id, device id, code, key and scope.
 */
namespace CymeLio.Application;

public sealed record RememberedSession(
    long UserId,
    string AuthenticationStamp,
    DateTime ExpiresAt,
    Guid ServerSessionId = default,
    string? DeviceId = null,
    string? Code = null,
    string? Key = null,
    string? ServerScope = null)
{
    public bool RequiresActivationCode { get; init; }
}
