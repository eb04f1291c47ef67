/*
 * Reads, writes and completes a pending RemoteCall kept under a string scope.
 */
using CymeLio.Core.Models;

namespace CymeLio.Application;

public interface IWorkerTransferJournal
{
    Task<RemoteCall?> ReadAsync(string scope);
    Task WriteAsync(string scope, RemoteCall call);
    Task CompleteAsync(string scope);
}
