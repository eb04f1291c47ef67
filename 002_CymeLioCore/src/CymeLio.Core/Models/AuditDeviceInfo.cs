/*
 * Builds a bounded login-history snapshot from a DeviceContext: each text field loses control
 * characters, is capped and trimmed, the OS string drops a leading platform prefix, and the
 * platform becomes a fixed family name.
 */
using System;
using System.Linq;

namespace CymeLio.Core.Models;

/// <summary>
/// Immutable, bounded device identity suitable for login history snapshots.
/// </summary>
public sealed record AuditDeviceInfo(
    string DeviceName,
    string OperatingSystem,
    string OsVersion,
    string AppVersion)
{
    public static AuditDeviceInfo FromDevice(DeviceContext device)
    {
        string platform = Clean(device.Platform, 64);
        string os = Clean(device.OperatingSystem, 256);
        // The first matching prefix wins, so "Microsoft Windows NT 10.0" becomes "10.0" rather
        // than "NT 10.0".
        foreach (string prefix in new[] { "Microsoft Windows NT", "Windows", "Android", "iOS" })
        {
            if (os.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) { os = os[prefix.Length..].TrimStart(' ', '-', '/', ':'); break; }
        }
        // Only Windows matches by prefix; anything else unmatched becomes "Unknown".
        string family = platform.StartsWith("Windows", StringComparison.OrdinalIgnoreCase) ? "Windows"
            : platform.Equals("iOS", StringComparison.OrdinalIgnoreCase) ? "iOS"
            : platform.Equals("Android", StringComparison.OrdinalIgnoreCase) ? "Android"
            : "Unknown";
        return new AuditDeviceInfo(
            Clean(device.DeviceName, 256),
            family,
            os,
            Clean(device.Version, 128));
    }

    /// <summary>
    /// Null becomes empty; trimming runs after truncation.
    /// </summary>
    private static string Clean(string value, int max)
        => new string((value ?? "").Where(c => !char.IsControl(c)).Take(max).ToArray()).Trim();
}
