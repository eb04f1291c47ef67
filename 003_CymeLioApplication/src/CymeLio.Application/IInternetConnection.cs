/*
 * Answers asynchronously, with cancellation, whether a connection is available.
 */
namespace CymeLio.Application;

public interface IInternetConnection
{
    Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default);
}
