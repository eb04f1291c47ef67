namespace CymeLio.Tracking.Contracts;

/// <summary>
///     Cung cấp TrackingLoginResponse cho CymeLio.Tracking.Contracts.
/// </summary>
public sealed record TrackingLoginResponse(
    string TokenType,
    string AccessToken,
    long ExpiresIn,
    string RefreshToken);
