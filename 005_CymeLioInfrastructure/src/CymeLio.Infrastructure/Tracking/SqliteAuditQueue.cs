/*
 * Stores tracking envelopes in one SQLite file per month, named from the configured path's stem
 * plus a "yyyy-MM" month in a fixed UTC+7 offset. Every instance built for the same full path
 * shares one SharedStore: the semaphore, the open-file cache, the set of imported sources and the
 * init flags. Each public call goes through Run, which serializes work, initializes lazily and
 * records the failing exception's type name in StorageError. The first initialization loads the
 * migration catalog and moves any legacy single-file database into monthly files. Batches are then
 * read, attempted, acknowledged, pruned and exported month by month, oldest first.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using CymeLio.Core.Models;
using CymeLio.Tracking.Contracts;

namespace CymeLio.Infrastructure.Tracking;

public sealed class SqliteAuditQueue : IDisposable
{
    /// <summary>
    /// Keyed by full legacy path, ignoring case, so two queues on the same path share state and
    /// lock.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SharedStore> Stores = new(StringComparer.OrdinalIgnoreCase);
    private readonly SharedStore _store; private readonly string _legacyPath; private readonly string _directory; private readonly string _stem; private readonly string _extension;
    private readonly string _catalogPath; private readonly Regex _pattern; private readonly TimeProvider _time; private bool _disposed;
    public string? StorageError { get; private set; }
    public string DatabasePath => MonthPath(Month(_time.GetUtcNow()));
    public SqliteAuditQueue(string path, TimeProvider? timeProvider = null)
    {
        _legacyPath = Path.GetFullPath(path);
        _directory = Path.GetDirectoryName(_legacyPath)!;
        _stem = Path.GetFileNameWithoutExtension(path);
        _extension = Path.GetExtension(path);
        _time = timeProvider ?? TimeProvider.System;
        _catalogPath = Path.Combine(_directory, _stem + "-migrations.json");
        // Matches stem, a hyphen, a four-digit year, a hyphen, month 01 to 12, then the extension;
        // group 1 captures the "yyyy-MM" part.
        _pattern = new($"^{Regex.Escape(_stem)}-(\\d{{4}}-(?:0[1-9]|1[0-2])){Regex.Escape(_extension)}$", RegexOptions.CultureInvariant);
        _store = Stores.GetOrAdd(_legacyPath, _ => new());
    }
    /// <summary>
    /// Shifts to UTC+7 before formatting, so an instant at 18:00 UTC on a month's last day lands in
    /// the next month's file.
    /// </summary>
    private static string Month(DateTimeOffset utc) => utc.ToOffset(TimeSpan.FromHours(7)).ToString("yyyy-MM", CultureInfo.InvariantCulture);
    private string MonthPath(string month) => Path.Combine(_directory, _stem + "-" + month + _extension);
    /// <summary>
    /// Rejects names that fail the monthly pattern or contain a directory part, so callers cannot
    /// reach files outside the audit directory.
    /// </summary>
    private string PathFor(string name) { if (!_pattern.IsMatch(name) || Path.GetFileName(name) != name) throw new InvalidDataException("Invalid monthly audit filename."); return Path.Combine(_directory, name); }
    private string[] Names()
    {
        // Ordinal sorting of "yyyy-MM" names puts months in chronological order, which batch
        // reading and export depend on.
        SortedSet<string> names = new(StringComparer.Ordinal);
        foreach (string supporting in Directory.EnumerateFileSystemEntries(_directory))
        {
            string name = Path.GetFileName(supporting);
            // Sidecar and backup entries are reduced to their main file name, so a stray sidecar
            // without its main file raises an error instead of being ignored.
            foreach (string suffix in new[] { "-wal", "-shm", ".bak" })
                if (name.EndsWith(suffix, StringComparison.Ordinal)) name = name[..^suffix.Length];
            if (!_pattern.IsMatch(name)) continue;
            if ((File.GetAttributes(supporting) & FileAttributes.ReparsePoint) != 0) throw new IOException("Audit links require review.");
            if (!File.Exists(PathFor(name))) throw new IOException("Monthly audit main file is missing; recovery files preserved.");
            names.Add(name);
        }
        return names.ToArray();
    }
    private AuditSqliteFile FileAt(string path)
    {
        // One AuditSqliteFile per path is cached in the shared store until CloseFile or Dispose
        // removes it.
        if (!_store.Files.TryGetValue(path, out var existing)) _store.Files.Add(path, existing = new(path, _time));
        return existing;
    }
    private AuditSqliteFile Existing(string name)
    {
        string path = PathFor(name);
        // Unlike FileAt, this never creates a file, so an acknowledgement for a deleted month
        // fails instead of starting an empty one.
        if (!File.Exists(path)) throw new IOException("Audit batch file is missing; never recreate it for an ACK.");
        return FileAt(path);
    }
    private Task<T> Run<T>(Func<Task<T>> work) => Task.Run(async () =>
    {
        await _store.Gate.WaitAsync().ConfigureAwait(false);
        // InitializeAsync runs on every call but returns at once after the first success; a
        // success clears StorageError.
        try { ObjectDisposedException.ThrowIf(_disposed, this); await InitializeAsync().ConfigureAwait(false); T result = await work().ConfigureAwait(false); StorageError = null; return result; }
        catch (Exception exception) { StorageError = exception.GetType().Name; throw; }
        finally { _store.Gate.Release(); }
    });
    private void SaveCatalog()
    {
        string temporary = _catalogPath + ".tmp";
        // Version 1 is the only version InitializeAsync accepts; sources are written in sorted
        // order.
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(new MigrationCatalog(1, _store.LegacyMigrated, _store.Sources.Order().ToArray()));
        // The temporary file is flushed to disk, the old catalog is copied to .bak, and only then
        // is the new file moved over it.
        using (FileStream stream = new(temporary, FileMode.Create, FileAccess.Write, FileShare.None)) { stream.Write(body); stream.Flush(true); }
        if (File.Exists(_catalogPath)) File.Copy(_catalogPath, _catalogPath + ".bak", true);
        File.Move(temporary, _catalogPath, true);
    }
    private async Task InitializeAsync()
    {
        if (_store.Ready) return;
        Directory.CreateDirectory(_directory);
        // Resets state in case an earlier attempt failed part way, then rebuilds it from disk.
        _store.Sources.Clear(); _store.LegacyMigrated = false;
        if (File.Exists(_catalogPath))
        {
            MigrationCatalog? catalog = JsonSerializer.Deserialize<MigrationCatalog>(await File.ReadAllTextAsync(_catalogPath).ConfigureAwait(false));
            // Rejects a null catalog, a version other than 1, a null Sources array or any null
            // entry.
            if (catalog is null || catalog.Version != 1 || catalog.Sources?.Any(static source => source is null) != false) throw new InvalidDataException("Invalid audit migration catalog; preserve files.");
            _store.Sources.UnionWith(catalog.Sources); _store.LegacyMigrated = catalog.LegacySqliteMigrated;
        }
        else if (File.Exists(_catalogPath + ".bak")) throw new IOException("Audit migration catalog requires recovery.");
        // Called only for its checks: links, or sidecars without a main file, abort
        // initialization.
        Names();
        if (File.Exists(_legacyPath))
        {
            AuditSqliteFile legacy = FileAt(_legacyPath);
            long after = 0L;
            while (true)
            {
                var page = await legacy.RawPageAsync(after).ConfigureAwait(false);
                if (page.Length == 0) break;
                // Each page is split by the month of OccurredAtUtc, given in Unix milliseconds,
                // and each group is copied into its month's file.
                foreach (IGrouping<string, Dictionary<string, object?>> group in page.GroupBy(static row => Month(DateTimeOffset.FromUnixTimeMilliseconds((long)row["OccurredAtUtc"]!))))
                    await FileAt(MonthPath(group.Key)).CopyAsync(group.ToArray()).ConfigureAwait(false);
                // The last row's Id becomes the cursor for the next page; an empty page ends the
                // loop.
                after = (long)page[^1]["Id"]!;
            }
            // Sources and the migrated flag reach the catalog before the legacy file is
            // checkpointed, closed and deleted.
            _store.Sources.UnionWith(await legacy.MigrationSourcesAsync().ConfigureAwait(false)); _store.LegacyMigrated = true; SaveCatalog(); await legacy.CheckpointAsync().ConfigureAwait(false);
            CloseFile(_legacyPath); DeleteDatabase(_legacyPath);
        }
        else if (!_store.LegacyMigrated && new[] { "-wal", "-shm", ".bak" }.Any(suffix => File.Exists(_legacyPath + suffix))) throw new IOException("Legacy audit database requires recovery.");
        _store.Ready = true;
    }
    private void CloseFile(string path) { if (_store.Files.Remove(path, out AuditSqliteFile? file)) file.Dispose(); }
    private void DeleteDatabase(string path)
    {
        if (Path.GetDirectoryName(Path.GetFullPath(path)) != _directory || (path != _legacyPath && !_pattern.IsMatch(Path.GetFileName(path)))) throw new IOException("Refusing audit deletion outside its directory.");
        // Sidecars are deleted before the main file.
        foreach (string suffix in new[] { "-wal", "-shm", "" }) File.Delete(path + suffix);
    }
    public Task AppendAsync(TrackingEnvelope envelope, string? migrationSource = null) => Run(async () =>
    {
        // A source already in the catalog is not appended again; the call still succeeds.
        if (migrationSource is not null && _store.Sources.Contains(migrationSource)) return true;
        DateTime raw = envelope.Event?.Time ?? envelope.Error?.Time ?? envelope.Timing?.Time ?? throw new InvalidDataException("Missing event.");
        // Unspecified times are read as UTC+7 wall-clock times, so 09:00 unspecified becomes 02:00
        // UTC.
        DateTime utc = raw.Kind == DateTimeKind.Utc ? raw : raw.Kind == DateTimeKind.Local ? raw.ToUniversalTime() : DateTime.SpecifyKind(raw.AddHours(-7), DateTimeKind.Utc);
        await FileAt(MonthPath(Month(new DateTimeOffset(utc)))).AppendAsync(envelope, migrationSource).ConfigureAwait(false);
        // If saving the catalog fails, the source is taken back out so memory matches the catalog
        // on disk.
        if (migrationSource is not null) { _store.Sources.Add(migrationSource); try { SaveCatalog(); } catch { _store.Sources.Remove(migrationSource); throw; } }
        return true;
    });
    public Task<bool> WasImportedAsync(string source) => Run(() => Task.FromResult(_store.Sources.Contains(source)));
    public Task<QueuedAudit[]> ReadBatchAsync(bool force = false) => Run(async () =>
    {
        // Returns the first non-empty batch from the oldest month and stamps each row with its
        // file name for later calls.
        foreach (string name in Names()) { QueuedAudit[] rows = await Existing(name).ReadBatchAsync(force).ConfigureAwait(false); if (rows.Length > 0) return rows.Select(row => row with { FileName = name }).ToArray(); }
        return Array.Empty<QueuedAudit>();
    });
    /// <summary>
    /// All rows in a batch must name the same monthly file, and that file must still exist.
    /// </summary>
    private AuditSqliteFile BatchFile(QueuedAudit[] rows) { string[] names = rows.Select(static row => row.FileName).Distinct().ToArray(); if (names.Length != 1) throw new InvalidDataException("A batch must belong to one monthly file."); return Existing(names[0]); }
    public Task BeginAttemptAsync(QueuedAudit[] rows, string request) => Run(async () => { await BatchFile(rows).BeginAttemptAsync(rows, request).ConfigureAwait(false); return true; });
    public Task AcknowledgeAsync(QueuedAudit[] rows, string request, ClientAuditReceipt receipt) => Run(async () => { await BatchFile(rows).AcknowledgeAsync(rows, request, receipt).ConfigureAwait(false); return true; });
    public Task FailedAsync(QueuedAudit[] rows, string request, string code, bool rejected = false, TimeSpan? retryAfter = null) => Run(async () => { await BatchFile(rows).FailedAsync(rows, request, code, rejected, retryAfter).ConfigureAwait(false); return true; });
    public Task<TrackingQueueStatus> StatusAsync() => Run(async () =>
    {
        long pending = 0, rejected = 0; DateTime? oldest = null;
        foreach (string name in Names()) { TrackingQueueStatus s = await Existing(name).StatusAsync().ConfigureAwait(false); pending += s.Pending; rejected += s.Quarantined; if (s.OldestPendingAt is { } value && (oldest is null || value < oldest)) oldest = s.OldestPendingAt; }
        // Quarantined counts are reported as rejected; the oldest pending time is the minimum
        // across files.
        return new TrackingQueueStatus(pending, rejected, oldest, 0);
    });
    public Task<int> PruneAsync() => Run(async () =>
    {
        string current = Month(_time.GetUtcNow()); int removed = 0;
        foreach (string name in Names())
        {
            string month = _pattern.Match(name).Groups[1].Value; string path = PathFor(name);
            // The current month, future months and files with a .bak backup are never pruned.
            if (string.CompareOrdinal(month, current) >= 0 || File.Exists(path + ".bak")) continue;
            AuditSqliteFile file = Existing(name);
            if (!await file.CanRetireAsync().ConfigureAwait(false)) continue;
            // Sources move into the catalog before deletion, so WasImportedAsync keeps answering
            // for pruned months.
            _store.Sources.UnionWith(await file.MigrationSourcesAsync().ConfigureAwait(false)); SaveCatalog(); await file.CheckpointAsync().ConfigureAwait(false); CloseFile(path); DeleteDatabase(path); removed++;
        }
        return removed;
    });
    public Task<int> RetryRejectedAsync() => Run(async () => { int changed = 0; foreach (string name in Names()) changed += await Existing(name).RetryRejectedAsync().ConfigureAwait(false); return changed; });
    public Task<AuditExportRow[]> ExportPageAsync(AuditCursor? after = null) => Run(async () =>
    {
        string[] names = Names();
        foreach (string name in names)
        {
            // Files ordered before the cursor's file are skipped; the cursor's file resumes after
            // its Sequence and later files start at 0.
            if (after is not null && string.CompareOrdinal(name, after.FileName) < 0) continue;
            var rows = await Existing(name).ExportPageAsync(after?.FileName == name ? after.Sequence : 0L).ConfigureAwait(false);
            if (rows.Length > 0) return rows.Select(row => new AuditExportRow(new(name, row.Id), row.Payload)).ToArray();
        }
        return Array.Empty<AuditExportRow>();
    });
    public void Dispose()
    {
        _store.Gate.Wait();
        try
        {
            _disposed = true;
            // Disposes files of the shared store and clears Ready, which affects every queue on
            // the same path; only this instance is marked disposed.
            foreach (AuditSqliteFile file in _store.Files.Values) file.Dispose();
            _store.Files.Clear();
            _store.Ready = false;
        }
        finally { _store.Gate.Release(); }
    }
    private sealed class SharedStore
    {
        public readonly SemaphoreSlim Gate = new(1, 1);
        public readonly Dictionary<string, AuditSqliteFile> Files = new(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> Sources = new(StringComparer.Ordinal);
        public bool Ready;
        public bool LegacyMigrated;
    }
    private sealed record MigrationCatalog(int Version, bool LegacySqliteMigrated, string[] Sources);
}
