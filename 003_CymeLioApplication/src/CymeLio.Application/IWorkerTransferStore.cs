/*
 * Previews a worker for a target factory; the worker's pending RemoteCall, possibly null, is then
 * submitted.
 */
using CymeLio.Application.Services;
using CymeLio.Core.Models;

namespace CymeLio.Application;

public interface IWorkerTransferStore
{
    Task<WorkerTransferPreview> PreviewWorkerTransferAsync(long workerId, long targetFactoryId);
    Task<RemoteCall?> PendingWorkerTransferAsync(long workerId);
    Task<WorkerSaveResult> TransferWorkerAsync(RemoteCall call);
}
