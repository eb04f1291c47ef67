namespace CymeLio.Core.Models;

/// <summary>
/// Self-reported context supplied by the Android/iOS client with each timing sample.
/// </summary>
public sealed record DeviceContext(
    string Version,
    string DeviceName,
    string DeviceId,
    string Platform)
{
    /// <summary>
    /// MAUI device model.
    /// </summary>
    public string Model { get; init; } = string.Empty;

    /// <summary>
    /// MAUI operating-system version string, for example an Android build string.
    /// </summary>
    public string OperatingSystem { get; init; } = string.Empty;
}
