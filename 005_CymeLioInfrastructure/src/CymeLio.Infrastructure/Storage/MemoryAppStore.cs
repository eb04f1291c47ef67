/*
 * Keeps the app state in memory behind one semaphore. Reads return a copy. Updates work on a copy,
 * which replaces the state only when update returns without throwing.
 */
using System.Text.Json;
using CymeLio.Application;
using CymeLio.Core.Models;
using CymeLio.Core.Rules;

namespace CymeLio.Infrastructure.Storage;

/// <summary>An <see cref="IAppStore"/> kept in memory. An update runs on a copy that is kept only when the update succeeds.</summary>
public sealed class MemoryAppStore : IAppStore
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private AppState _state;

    public MemoryAppStore(AppState state, IVietnamClock clock) => _state = state;

    public async Task<AppState> ReadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try { return Copy(_state); }
        finally { _gate.Release(); }
    }

    public async Task<T> UpdateAsync<T>(Func<AppState, T> update, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var copy = Copy(_state);
            var result = update(copy);
            _state = copy;
            return result;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// FileAppStore also uses this copy.
    /// </summary>
    internal static AppState Copy(AppState state)
    {
        // A JSON round trip gives the copy. IdGenerator is then assigned from the source, so the
        // copy carries the source's IdGenerator rather than a serialised one.
        var copy = JsonSerializer.Deserialize(JsonSerializer.SerializeToUtf8Bytes(state, AppJsonContext.Default.AppState), AppJsonContext.Default.AppState)!;
        copy.IdGenerator = state.IdGenerator;
        return copy;
    }
}
