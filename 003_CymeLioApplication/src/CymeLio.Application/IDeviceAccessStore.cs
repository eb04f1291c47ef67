/*
 * Sends a request to a path with an optional body and returns a typed result.
 */
namespace CymeLio.Application;

public interface IDeviceAccessStore
{
    Task<T> DeviceRequestAsync<T>(string path, object? body = null, CancellationToken ct = default);
}
