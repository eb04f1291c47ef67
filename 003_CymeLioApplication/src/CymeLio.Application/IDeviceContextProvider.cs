/*
 * Supplies a DeviceContext synchronously through a single Get call.
 */
using CymeLio.Core.Models;

namespace CymeLio.Application;

public interface IDeviceContextProvider
{
    DeviceContext Get();
}
