/*
 * Builds the device description once from the entry assembly version, machine name and OS. The
 * device id stays stable across runs because it is read from device.json in the data directory,
 * and the file is rewritten whenever the stored record differs.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using CymeLio.Application;
using CymeLio.Core.Models;

namespace CymeLio.Wpf.Services;

/// <summary>Thông tin máy (mã máy cố định, tên, hệ điều hành, phiên bản) giữ trong thư mục dữ liệu.</summary>
public sealed class WindowsDeviceContext : IDeviceContextProvider
{
    private readonly DeviceContext _device;

    public WindowsDeviceContext(string directory)
    {
        var path = Path.Combine(directory, "device.json");
        var saved = File.Exists(path) ? JsonSerializer.Deserialize<DeviceContext>(File.ReadAllText(path)) : null;
        _device = new DeviceContext(
            Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "",
            Environment.MachineName,
            saved?.DeviceId is { Length: > 0 } id ? id : Guid.NewGuid().ToString("D"),
            "Windows")
        { OperatingSystem = Environment.OSVersion.VersionString };
        // When no file exists, saved is null, so the file is always written and the new id is
        // stored.
        if (saved != _device) File.WriteAllText(path, JsonSerializer.Serialize(_device));
    }

    public DeviceContext Get() => _device;
}
