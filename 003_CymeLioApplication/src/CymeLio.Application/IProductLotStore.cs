/*
 * Reads a ProductLotDirectory; for each factory, a pending RemoteCall is fetched and then
 * submitted for a Serial.
 */
using CymeLio.Core.Models;

namespace CymeLio.Application;

public interface IProductLotStore
{
    Task<ProductLotDirectory> ReadProductLotsAsync(CancellationToken cancellation = default);
    Task<RemoteCall> PendingProductLotAsync(long factory);
    Task<Serial> SubmitProductLotAsync(RemoteCall call);
}
