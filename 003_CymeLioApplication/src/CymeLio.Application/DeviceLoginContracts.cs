/*
 * Immutable request and response shapes for device login and the activation challenge; trailing
 * login fields are optional, defaulting to null or empty strings.
 */
namespace CymeLio.Application;

public sealed record DeviceLoginRequest(
    string Code,
    string Key,
    string DeviceUuid,
    string Scope,
    string Channel,
    string AppVersion,
    string AppBuild,
    long? ActivationVersion = null,
    Guid? PreviousSessionId = null,
    string DeviceName = "",
    string OsVersion = "");

public sealed record DeviceChallengeRequest(string Code);

public sealed record DeviceChallenge(long ActivationVersion);

public sealed record DeviceCredentials(string Code, string Key);
