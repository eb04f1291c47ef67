namespace CymeLio.Tracking.Contracts;

/// <summary>
///     Cung cấp TrackingLoginRequest cho CymeLio.Tracking.Contracts.
/// </summary>
public sealed record TrackingLoginRequest(string UserName, string Password);
