/*
 * Stores the app state as one JSON file, loaded on first use and then cached. Loading applies
 * migrations, or creates default data when the file is absent. One semaphore serialises reads and
 * updates, and both work on copies, so callers never touch the cache. An update replaces the cache
 * only after the file move succeeds.
 */
using System.Text.Json;
using CymeLio.Application;
using CymeLio.Core.Models;
using CymeLio.Core.Rules;
using CymeLio.Core.Seed;

namespace CymeLio.Infrastructure.Storage;

/// <summary>An <see cref="IAppStore"/> kept in one JSON file. An update runs on a copy that is written (tmp file, then move) and kept only when the update succeeds.</summary>
public sealed class FileAppStore : IAppStore
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly string _path;
    private AppState? _state;

    public FileAppStore(string path, IVietnamClock clock) => _path = Path.GetFullPath(path);

    public async Task<AppState> ReadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try { return MemoryAppStore.Copy(await LoadAsync(cancellationToken)); }
        finally { _gate.Release(); }
    }

    public async Task<T> UpdateAsync<T>(Func<AppState, T> update, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var copy = MemoryAppStore.Copy(await LoadAsync(cancellationToken));
            var result = update(copy);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var temp = _path + ".tmp";
            // If update, the write or the move throws, the cache is left as it was, because copy
            // is dropped.
            await File.WriteAllBytesAsync(temp, JsonSerializer.SerializeToUtf8Bytes(copy, AppJsonContext.Readable.AppState), cancellationToken);
            File.Move(temp, _path, true);
            _state = copy;
            return result;
        }
        finally { _gate.Release(); }
    }

    private async Task<AppState> LoadAsync(CancellationToken cancellationToken)
    {
        if (_state is not null) return _state;
        // Default data is cached but not written to disk until the first update.
        if (!File.Exists(_path)) return _state = DefaultData.Create();
        await using var stream = File.OpenRead(_path);
        var state = await JsonSerializer.DeserializeAsync(stream, AppJsonContext.Default.AppState, cancellationToken)
            ?? throw new InvalidDataException("Tệp dữ liệu trống.");
        StateMigrations.Upgrade(state);
        return _state = state;
    }
}
