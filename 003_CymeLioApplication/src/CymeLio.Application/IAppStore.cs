/*
 * Reads the AppState, or passes it to a caller's function and returns that function's result.
 */
using CymeLio.Core.Models;

namespace CymeLio.Application;

public interface IAppStore
{
    Task<AppState> ReadAsync(CancellationToken cancellationToken = default);
    Task<T> UpdateAsync<T>(Func<AppState, T> update, CancellationToken cancellationToken = default);
}
