/*
 * Reads the device context and substitutes placeholder values when the provider throws any
 * exception.
 */
using CymeLio.Core.Models;

namespace CymeLio.Application.Services;

public static class DeviceMetadata
{
    public static DeviceContext Read(IDeviceContextProvider provider)
    {
        try { return provider.Get(); }
        catch (Exception) { return new("", "Không xác định", "unknown", ""); }
    }
}
