/*
 * Stores audit events, error issues and load timings on the device and uploads them in batches to
 * a tracking server. When useSqlite is set, records go to a SQLite queue and a separate sender
 * uploads them. Otherwise each record is a JSON file in a pending folder and a per-day history
 * folder, and FlushAsync posts them and writes a delivery report. SaveAsync calls run one at a
 * time under _write, and FlushAsync calls under _flush. Start launches a pump that prunes and
 * flushes, then waits for a timer tick or RequestSync. Attendance traces are also kept as their
 * own files, with per-receipt marker folders that ReadReceiptTracesAsync uses to find them.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using CymeLio.Core.Models;
using CymeLio.Application;
using CymeLio.Tracking.Contracts;
using CymeLio.Infrastructure.Diagnostics;
using Microsoft.Data.Sqlite;

namespace CymeLio.Infrastructure.Tracking;

public sealed partial class TrackingClient : IAuditWriter, IIssueWriter, IPerformanceWriter, IAttendanceTraceArchive, IDisposable
{
    /// <summary>
    /// Period of the pump's timer; each tick calls RequestSync, so a flush runs at least this often
    /// while the pump is alive.
    /// </summary>
    public static readonly TimeSpan SyncInterval = TimeSpan.FromMinutes(1);
    private readonly string _directory;
    private readonly Func<Task<TrackingConnection>> _connection;
    private readonly HttpClient _http;
    private readonly TimeProvider _time;
    /// <summary>
    /// FlushAsync takes this with a zero timeout, so a flush that overlaps one already running
    /// returns at once instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim _flush = new(1, 1);
    /// <summary>
    /// Makes SaveAsync calls run one at a time, so the exists-then-write checks on the same files
    /// do not race each other.
    /// </summary>
    private readonly SemaphoreSlim _write = new(1, 1);
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Capacity one, so any number of RequestSync calls made during a flush collapse into a single
    /// pending wake-up for the pump.
    /// </summary>
    private readonly Channel<bool> _syncRequests = Channel.CreateBounded<bool>(1);
    private Task? _pump;
    /// <summary>
    /// Starts at DateTime.MinValue, so the first Prune call always runs the daily purge.
    /// </summary>
    private DateTime _lastDetailedPrune;
    private readonly SqliteAuditQueue? _sqlite;
    public SqliteAuditQueue? AuditDatabase => _sqlite;
    private readonly ClientAuditSender? _auditSender;
    private readonly object _auditHealthGate = new();
    /// <summary>
    /// Incremented under _auditHealthGate each time a record goes to the pending backup file
    /// because the SQLite append failed.
    /// </summary>
    private long _legacyRevision;
    private long _importedLegacyRevision = -1;
    /// <summary>
    /// Once set, SetStorageWarning ignores every later warning, so the unverified-persistence
    /// message stays in place.
    /// </summary>
    private bool _auditPersistenceUnverified;
    private string? _storageWarning;

    /// <summary>
    /// Overwritten by saves, flushes and the pump, so it only shows the outcome of the latest of
    /// those.
    /// </summary>
    public string Status { get; private set; } = "Chưa kết nối Tracking";
    public event Action<string?>? StorageHealthChanged;

    /// <summary>
    /// Raises StorageHealthChanged only when the warning text changes, and does nothing once
    /// persistence has been flagged as unverified.
    /// </summary>
    private void SetStorageWarning(string? warning, bool persistenceUnverified = false)
    {
        if (_auditPersistenceUnverified || _storageWarning == warning) return;
        _auditPersistenceUnverified = persistenceUnverified;
        _storageWarning = warning;
        StorageHealthChanged?.Invoke(warning);
    }

    public TrackingClient(string directory, Func<Task<TrackingConnection>> connection, HttpClient? http = null,
        bool useSqlite = false, TimeProvider? timeProvider = null)
    {
        _directory = directory; _connection = connection;
        _time = timeProvider ?? TimeProvider.System;
        // The default client does not follow redirects and times out after 15 seconds; Dispose
        // disposes _http whether it was passed in or created here.
        _http = http ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(15) };
        if (useSqlite)
        {
            // The SQLite sender shares _http, so its uploads use the same timeout and redirect
            // settings.
            _sqlite = new SqliteAuditQueue(Path.Combine(directory, "user-audit.sqlite3"), _time);
            _auditSender = new ClientAuditSender(_sqlite, _http);
        }
    }
    /// <summary>
    /// The ??= assignment means repeated Start calls reuse the first pump task instead of starting
    /// another loop.
    /// </summary>
    public void Start() => _pump ??= Task.Run(() => PumpAsync(_stop.Token));
    /// <summary>
    /// TryWrite returns false when a request is already buffered, and that extra request is
    /// dropped.
    /// </summary>
    public void RequestSync() => _syncRequests.Writer.TryWrite(true);
    /// <summary>
    /// Request and response are cut to 64000 and the description to 24000 by the redaction helpers
    /// before anything is stored; the envelope carries only the event.
    /// </summary>
    public Task WriteAsync(AuditEntry entry) => SaveAsync(entry.Id, entry.Time, new(
        entry with
        {
            Request = Redaction.Sanitize(entry.Request, 64000),
            Response = Redaction.Sanitize(entry.Response, 64000),
            Description = Redaction.Text(entry.Description, 24000)!,
            AttendanceTrace = entry.AttendanceTrace is null ? null : AttendanceTraceRedaction.Clean(entry.AttendanceTrace)
        },
        null, null));
    /// <summary>
    /// The message, stack trace and every recent action are redacted to at most 24000 each; the
    /// envelope carries only the error.
    /// </summary>
    public Task WriteAsync(ErrorIssue issue) => SaveAsync(issue.Id, issue.Time, new(null, issue with
    {
        Message = Redaction.Text(issue.Message, 24000)!,
        StackTrace = Redaction.Text(issue.StackTrace, 24000),
        RecentActions = issue.RecentActions.Select(a => Redaction.Text(a, 24000)!).ToArray()
    }, null));
    /// <summary>
    /// Timings are stored without redaction.
    /// </summary>
    public Task WriteAsync(DataLoadTiming timing) => SaveAsync(timing.Id, timing.Time, new(null, null, timing));
    private async Task SaveAsync(Guid id, DateTime time, TrackingEnvelope envelope)
    {
        await _write.WaitAsync();
        try
        {
            if (_sqlite is not null)
            {
                // If the SQLite append fails, the record is written to the pending folder as a
                // backup file.
                try { await _sqlite.AppendAsync(envelope, null).ConfigureAwait(false); }
                catch
                {
                    // Run on the thread pool because SaveAuditBackup does blocking file I/O and a
                    // disk flush.
                    try { await Task.Run(() => SaveAuditBackup(id, envelope)).ConfigureAwait(false); }
                    catch
                    {
                        lock (_auditHealthGate)
                        {
                            Status = "Chưa xác nhận đã lưu được một số nhật ký thao tác. Vui lòng liên hệ hỗ trợ.";
                            // If both SQLite and the backup file fail, the warning is flagged as
                            // unverified, which locks it in place.
                            SetStorageWarning(Status, persistenceUnverified: true);
                        }
                        throw;
                    }
                    lock (_auditHealthGate)
                    {
                        _legacyRevision++;
                        Status = "Không ghi được SQLite audit. Đã lưu tệp dự phòng để phục hồi.";
                        SetStorageWarning(Status);
                    }
                    // The append failure is rethrown even when the backup succeeded, so the caller
                    // sees the error and the trace indexing below is skipped for this record.
                    throw;
                }
            }
            else
            {
            // In file mode, each record is written to pending (the upload queue) and to history
            // under its own date (used by export and pruning).
            var serialized = JsonSerializer.Serialize(envelope, TrackingJson.Readable.TrackingEnvelope);
            var history = Path.Combine(_directory, "history", time.ToString("yyyy-MM-dd"));
            Directory.CreateDirectory(history);
            var monthly = Path.Combine(history, id.ToString("N") + ".json");
            var pending = Path.Combine(_directory, "pending"); Directory.CreateDirectory(pending);
            var file = Path.Combine(pending, id.ToString("N") + ".json");
            // An existing file for the same id is never replaced, so the first write of a given id
            // wins in both folders.
            if (!File.Exists(file)) await AtomicWriteAsync(file, serialized);
            if (!File.Exists(monthly)) await AtomicWriteAsync(monthly, serialized);
            }
            // Runs in both storage modes; traces are always kept as separate files next to the
            // queue.
            var trace = envelope.Event?.AttendanceTrace;
            if (trace is not null)
            {
                var detailedDir = Path.Combine(_directory, "attendance-traces");
                Directory.CreateDirectory(detailedDir);
                var path = Path.Combine(detailedDir, trace.Id.ToString("N") + ".json");
                var current = File.Exists(path) ? JsonSerializer.Deserialize(await File.ReadAllTextAsync(path), AttendanceTraceJson.Default.AttendanceTrace) : null;
                // Only a higher revision replaces the stored trace; for example, stored revision 3
                // with incoming 2 or 3 leaves the file as it is.
                if (current is null || current.Revision < trace.Revision)
                    await AtomicWriteAsync(path, JsonSerializer.Serialize(trace, AttendanceTraceJson.Default.AttendanceTrace));
                // Each receipt gets an empty marker file named after the trace id, so
                // ReadReceiptTracesAsync can go from a receipt id to its traces.
                foreach (var receipt in trace.Receipts)
                {
                    var index = Path.Combine(_directory, "trace-receipts", receipt.Id.ToString(CultureInfo.InvariantCulture));
                    Directory.CreateDirectory(index);
                    var reference = Path.Combine(index, trace.Id.ToString("N") + ".ref");
                    if (!File.Exists(reference)) await File.WriteAllTextAsync(reference, string.Empty);
                }
            }
        }
        finally { _write.Release(); }
    }
    /// <summary>
    /// Writes the backup at most once per id. A second write with identical bytes is a no-op, while
    /// different bytes throw InvalidDataException. The temp file is flushed to disk before it is
    /// renamed into place.
    /// </summary>
    private void SaveAuditBackup(Guid id, TrackingEnvelope envelope)
    {
        var directory = Path.Combine(_directory, "pending");
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, id.ToString("N") + ".json");
        var encoded = JsonSerializer.SerializeToUtf8Bytes(envelope, TrackingJson.Readable.TrackingEnvelope);
        if (File.Exists(path))
        {
            if (!encoded.AsSpan().SequenceEqual(File.ReadAllBytes(path)))
                throw new InvalidDataException("Audit backup identifier content conflict.");
            return;
        }
        using (var stream = new FileStream(path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(encoded);
            stream.Flush(true);
        }
        // Move without overwrite throws if the target appeared after the exists check.
        File.Move(path + ".tmp", path);
    }
    /// <summary>
    /// Writes a temp file, then moves it over the target with overwrite, so readers see either the
    /// old content or the whole new content.
    /// </summary>
    private static async Task AtomicWriteAsync(string path, string text) { var temp = path + ".tmp"; await File.WriteAllTextAsync(temp, text); File.Move(temp, path, true); }
    public async Task FlushAsync(CancellationToken cancellationToken = default)
    {
        if (!await _flush.WaitAsync(0, cancellationToken)) return;
        try
        {
            try
            {
            // SQLite mode: import backup files, prune, upload, prune again, then report the counts
            // in Status.
            if (_sqlite is not null)
            {
                await ImportLegacyAsync(cancellationToken).ConfigureAwait(false);
                await _sqlite.PruneAsync().ConfigureAwait(false);
                var connectionForSqlite = await _connection().ConfigureAwait(false);
                // Without a collector key or an allowed server URL, the records stay queued and no
                // network call is made.
                if (string.IsNullOrWhiteSpace(connectionForSqlite.CollectorKey) || !IsAllowedServer(connectionForSqlite.ServerUrl))
                {
                    Status = "Nhật ký đã lưu SQLite; chưa cấu hình Tracking.";
                    return;
                }
                var sent = await _auditSender!.SendAsync(connectionForSqlite, cancellationToken, false).ConfigureAwait(false);
                await _sqlite.PruneAsync().ConfigureAwait(false);
                var health = await _sqlite.StatusAsync().ConfigureAwait(false);
                Status = $"SQLite audit: đã gửi {sent}; chờ gửi {health.Pending}; cần rà soát {health.Quarantined}.";
                return;
            }
            var connection = await _connection();
            if (string.IsNullOrWhiteSpace(connection.CollectorKey) || !IsAllowedServer(connection.ServerUrl))
            {
                Status = "Chưa cấu hình máy chủ/khóa Tracking";
                return;
            }
            // Delivery reports left over from earlier flushes are sent before the new batch.
            await FlushDeliveryReportsAsync(connection, cancellationToken);
            var directory = Path.Combine(_directory, "pending");
            if (!Directory.Exists(directory)) return;
            // Takes the oldest 1000 files by creation time; the loop below stops at 100 envelopes
            // or 6 MB.
            var files = Directory.EnumerateFiles(directory, "*.json").OrderBy(File.GetCreationTimeUtc).Take(1000).ToArray();
            if (files.Length == 0) { Status = QueueStatus().PendingDeliveryReports > 0 ? "Audit đã gửi; còn chờ gửi xác nhận truyền log" : "Hàng đợi đã gửi hết"; return; }
            var source = new List<TrackingEnvelope>(); var paths = new List<string>();
            long total = 0;
            foreach (var file in files)
            {
                if (source.Count == 100) break;
                TrackingEnvelope? envelope;
                try { envelope = JsonSerializer.Deserialize(await File.ReadAllTextAsync(file, cancellationToken), TrackingJson.Default.TrackingEnvelope); }
                catch (JsonException)
                {
                    var quarantine = Path.Combine(_directory, "quarantine"); Directory.CreateDirectory(quarantine);
                    File.Move(file, Path.Combine(quarantine, Path.GetFileName(file)), true);
                    continue;
                }
                // Envelopes that are empty are skipped but stay in pending.
                if (envelope is null || (envelope.Event is null && envelope.Error is null && envelope.Timing is null)) continue;
                var eventTime = envelope.Event?.Time ?? envelope.Error?.Time ?? envelope.Timing!.Time;
                // Non-UTC times are treated as seven hours ahead of UTC; for example, 10:00
                // unspecified becomes 03:00 UTC.
                var recordedUtc = eventTime.Kind == DateTimeKind.Utc ? eventTime : DateTime.SpecifyKind(eventTime.AddHours(-7), DateTimeKind.Utc);
                // Audit/error rows have no clinical retention duty; old unsent rows are removed immediately
                // before they can consume the few active network calls.
                if (envelope.Event?.ProductAudit is null && envelope.Event?.WorkerAudit is null &&
                    recordedUtc < DateTime.UtcNow.AddMonths(-3))
                {
                    File.Delete(file); continue;
                }
                var length = new FileInfo(file).Length;
                // A single file over 6 MB is skipped on every pass, so it stays in pending and is
                // never sent from here.
                if (length > 6 * 1024 * 1024) continue;
                // Example: with 4 MB already taken, a 3 MB file would make 7 MB, so the batch
                // closes and that file waits for the next flush.
                if (total + length > 6 * 1024 * 1024) break;
                total += length; source.Add(envelope); paths.Add(file);
            }
            // Nothing was sendable, because every file was oversized, skipped or deleted; Status
            // tells these cases apart by the remaining pending count.
            if (source.Count == 0) { Status = QueueStatus().Pending > 0 ? "Chưa có batch gửi được; bản ghi giữ nguyên để xuất và rà soát giới hạn kích thước." : "Hàng đợi đã gửi hết"; return; }
            using var request = new HttpRequestMessage(HttpMethod.Post, connection.ServerUrl.TrimEnd('/') + "/api/v1/ingest");
            request.Headers.Add("X-Tracking-Key", connection.CollectorKey);
            // The queue snapshot is taken before sending, so the reported pending count still
            // includes this batch.
            var queue = QueueStatus();
            var first = source[0];
            var deliveryRequestId = Guid.NewGuid().ToString("N");
            // Application and device are taken from the first envelope only and describe the whole
            // batch.
            var delivery = new DeliveryContext(
                deliveryRequestId,
                DateTime.UtcNow,
                first.Event?.Application ?? first.Error?.Application ?? first.Timing!.Application,
                first.Event?.Device.DeviceId ?? first.Error?.Device.DeviceId ?? first.Timing!.Device.DeviceId,
                queue.Pending,
                queue.OldestPendingAt);
            request.Headers.Add("X-Load-Request-Id", delivery.RequestId);
            var events = source.Where(i => i.Event is not null).Select(i => i.Event!).ToArray();
            var errors = source.Where(i => i.Error is not null).Select(i => i.Error!).ToArray();
            var batch = new TrackingBatch(
                events,
                errors,
                source.Where(i => i.Timing is not null).Select(i => i.Timing!).ToArray(),
                delivery);
            var batchJson = JsonSerializer.Serialize(batch, TrackingJson.Default.TrackingBatch);
            request.Content = new StringContent(batchJson, Encoding.UTF8, "application/json");
            int? reportedStatus = null;
            var responseExcerpt = string.Empty;
            var acknowledged = false;
            try
            {
                using HttpResponseMessage response = await _http.SendAsync(request, cancellationToken);
                reportedStatus = (int)response.StatusCode;
                var responseText = await response.Content.ReadAsStringAsync(cancellationToken);
                responseExcerpt = responseText;
                response.EnsureSuccessStatusCode();
                var receipt = JsonSerializer.Deserialize(responseText, TrackingJson.Default.TrackingReceipt);
                // The accepted count must be between 0 and the batch size. When any event carries
                // a trace, the server must also answer with protocol 2 or higher and echo this
                // request id.
                if (receipt is null || receipt.Accepted < 0 || receipt.Accepted > source.Count
                    || (source.Any(item => item.Event?.AttendanceTrace is not null) && (receipt.ProtocolVersion < 2 || receipt.RequestId != delivery.RequestId)))
                    throw new JsonException("Tracking response did not acknowledge the detailed trace protocol.");
                // Every worker-audit event id in the batch must come back as exactly the same set,
                // with nothing missing and nothing extra.
                var expectedAudits = batch.Events.Where(e => e.WorkerAudit is not null).Select(e => e.Id).ToHashSet();
                if (expectedAudits.Count > 0 && (receipt.ProtocolVersion < 2 || receipt.RequestId != delivery.RequestId
                    || receipt.WorkerAuditEventIds is null || !expectedAudits.SetEquals(receipt.WorkerAuditEventIds)))
                    throw new JsonException("Tracking response did not acknowledge the committed worker audit snapshots.");
                // Pending files are deleted only after all checks pass; any exception leaves them
                // in place for the next flush, while their history copies stay either way.
                foreach (var path in paths) File.Delete(path);
                acknowledged = true;
            }
            finally
            {
                // Runs whether or not the send succeeded, saving the full batch and the redacted
                // response to the dated delivery folder and to delivery-pending. Errors here are
                // swallowed so they cannot hide the send outcome.
                try
                {
                    var deliveryDate = Path.Combine(_directory, "delivery", DateTime.UtcNow.ToString("yyyy-MM-dd"));
                    Directory.CreateDirectory(deliveryDate);
                    var report = new ClientDeliveryRecord(
                        delivery,
                        DateTime.UtcNow,
                        reportedStatus,
                        acknowledged ? "Acknowledged" : "PendingRetry",
                        QueueStatus().Pending,
                        batchJson,
                        Redaction.Text(responseExcerpt, int.MaxValue)!,
                        events.Select(e => e.SessionId)
                            .Concat(errors.Select(e => e.SessionId))
                            .Concat((batch.Timings ?? []).Select(t => t.SessionId))
                            .Distinct().ToArray());
                    var reportJson = JsonSerializer.Serialize(report, TrackingJson.Readable.ClientDeliveryRecord);
                    await AtomicWriteAsync(Path.Combine(deliveryDate, deliveryRequestId + ".json"), reportJson);
                    var pendingReports = Path.Combine(_directory, "delivery-pending");
                    Directory.CreateDirectory(pendingReports);
                    await AtomicWriteAsync(Path.Combine(pendingReports, deliveryRequestId + ".json"), reportJson);
                }
                catch (Exception) { }
            }
            // Sends the report just written, along with any older ones still pending.
            await FlushDeliveryReportsAsync(connection, cancellationToken);
            // The time shown is UTC shifted forward by seven hours.
            Status = "Đã gửi " + source.Count + " bản ghi lúc " + DateTime.UtcNow.AddHours(7).ToString("HH:mm:ss");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or UnauthorizedAccessException or OperationCanceledException or JsonException or SqliteException)
        {
            Status = "Chưa gửi được; dữ liệu vẫn nằm trong hàng đợi (" + ex.GetType().Name + ")";
        }
        }
        finally { _flush.Release(); }
    }
    public static bool IsAllowedServer(string? url) => Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
        string.IsNullOrEmpty(uri.UserInfo) && (uri.Scheme == "https" || uri.Scheme == "http" && (uri.IsLoopback || uri.Host == "10.0.2.2"));
    /// <summary>
    /// Sends up to 10 stored reports in enumeration order. A report is deleted only when the server
    /// echoes its request id with protocol 2 or higher. Reports over 6 MB or older than three
    /// months are skipped or deleted. A failed or mismatched response ends the whole pass.
    /// </summary>
    private async Task FlushDeliveryReportsAsync(TrackingConnection connection, CancellationToken ct)
    {
        var directory = Path.Combine(_directory, "delivery-pending");
        if (!Directory.Exists(directory)) return;
        foreach (var path in Directory.EnumerateFiles(directory, "*.json").Take(10))
        {
            try
            {
                if (new FileInfo(path).Length > 6 * 1024 * 1024) continue;
                var report = JsonSerializer.Deserialize(await File.ReadAllTextAsync(path, ct), TrackingJson.Default.ClientDeliveryRecord);
                if (report is null) continue;
                if (report.FinishedAt < DateTime.UtcNow.AddMonths(-3)) { File.Delete(path); continue; }
                using var request = new HttpRequestMessage(HttpMethod.Post, connection.ServerUrl.TrimEnd('/') + "/api/v1/ingest-receipts");
                request.Headers.Add("X-Tracking-Key", connection.CollectorKey);
                request.Content = JsonContent.Create(report, TrackingJson.Default.ClientDeliveryRecord);
                using var response = await _http.SendAsync(request, ct);
                if (!response.IsSuccessStatusCode) return;
                var receipt = await response.Content.ReadFromJsonAsync(TrackingJson.Default.TrackingReceipt, ct);
                if (receipt?.ProtocolVersion >= 2 && receipt.RequestId == report.Context.RequestId) { File.Delete(path); continue; }
                return;
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException or JsonException) { return; }
        }
    }
    /// <summary>
    /// Blocks on the SQLite status in SQLite mode. In file mode it counts pending JSON files, all
    /// quarantine files and pending reports, and finds the oldest pending creation time, which is
    /// null when the queue is empty.
    /// </summary>
    public TrackingQueueStatus QueueStatus()
    {
        if (_sqlite is not null) return _sqlite.StatusAsync().GetAwaiter().GetResult();
        var directory = Path.Combine(_directory, "pending");
        var files = Directory.Exists(directory) ? Directory.EnumerateFiles(directory, "*.json").Select(p => new FileInfo(p)).ToArray() : [];
        var quarantine = Path.Combine(_directory, "quarantine");
        var reportQueue = Path.Combine(_directory, "delivery-pending");
        return new TrackingQueueStatus(files.Length,
            Directory.Exists(quarantine) ? Directory.EnumerateFiles(quarantine).LongCount() : 0,
            files.Length == 0 ? null : files.Min(f => f.CreationTimeUtc),
            Directory.Exists(reportQueue) ? Directory.EnumerateFiles(reportQueue, "*.json").LongCount() : 0);
    }
    public Task<AttendanceTrace[]> ReadReceiptTracesAsync(long receiptId)
        => ReadReceiptTracesAsync(_directory, receiptId);

    /// <summary>
    /// Static so the trace folder can be read without a client. Receipt ids of zero or less return
    /// empty. Markers whose name is not a 32-digit GUID are skipped, as are traces older than three
    /// months, and the result is sorted newest first.
    /// </summary>
    public static async Task<AttendanceTrace[]> ReadReceiptTracesAsync(string directory, long receiptId)
    {
        if (receiptId <= 0) return [];
        var indexDirectory = Path.Combine(directory, "trace-receipts", receiptId.ToString(CultureInfo.InvariantCulture));
        if (!Directory.Exists(indexDirectory)) return [];
        var traces = new List<AttendanceTrace>();
        foreach (var reference in Directory.EnumerateFiles(indexDirectory, "*.ref"))
        {
            var traceId = Path.GetFileNameWithoutExtension(reference);
            if (!Guid.TryParseExact(traceId, "N", out _)) continue;
            var path = Path.Combine(directory, "attendance-traces", traceId + ".json");
            if (!File.Exists(path)) continue;
            var trace = JsonSerializer.Deserialize(await File.ReadAllTextAsync(path),
                AttendanceTraceJson.Default.AttendanceTrace);
            // A trace that parses to null gets DateTime.MinValue, so the age check below drops it.
            var recordedUtc = trace?.RecordedAt.Kind == DateTimeKind.Utc ? trace.RecordedAt : trace is null ? DateTime.MinValue
                : DateTime.SpecifyKind(trace.RecordedAt.AddHours(-7), DateTimeKind.Utc);
            if (trace is not null && recordedUtc >= DateTime.UtcNow.AddMonths(-3)) traces.Add(trace);
        }
        return traces.OrderByDescending(t => t.RecordedAt).ToArray();
    }
    /// <summary>
    /// Recreates tracking-export.jsonl each time; every record or file is written with
    /// WriteLineAsync.
    /// </summary>
    public async Task<string> ExportAsync()
    {
        var export = Path.Combine(_directory, "tracking-export.jsonl");
        Directory.CreateDirectory(_directory);
        await using var writer = File.CreateText(export);
        if (_sqlite is not null)
        {
            await ImportLegacyAsync(CancellationToken.None).ConfigureAwait(false);
            AuditCursor? after = null;
            while (true)
            {
                // Pages through SQLite by cursor until a page comes back empty, continuing after
                // the last row of each page.
                var rows = await _sqlite.ExportPageAsync(after).ConfigureAwait(false);
                if (rows.Length == 0) break;
                foreach (var row in rows) await writer.WriteLineAsync(row.Payload).ConfigureAwait(false);
                after = rows[^1].Cursor;
            }
            return export;
        }
        var directory = Path.Combine(_directory, "history");
        // In file mode, history and then delivery reports are written in path order, which sorts
        // them by date folder first.
        if (Directory.Exists(directory)) foreach (var file in Directory.EnumerateFiles(directory, "*.json", SearchOption.AllDirectories).Order()) await writer.WriteLineAsync(await File.ReadAllTextAsync(file));
        var deliveryDirectory = Path.Combine(_directory, "delivery");
        if (Directory.Exists(deliveryDirectory))
            foreach (var file in Directory.EnumerateFiles(deliveryDirectory, "*.json", SearchOption.AllDirectories).Order())
                await writer.WriteLineAsync(await File.ReadAllTextAsync(file));
        return export;
    }
    /// <summary>
    /// The first prune and flush run at once; after that the loop waits for a timer tick or a
    /// RequestSync call. Cancellation of _stop ends the loop, and the timer is disposed on exit.
    /// </summary>
    private async Task PumpAsync(CancellationToken token)
    {
        using var timer = _time.CreateTimer(static state => ((TrackingClient)state!).RequestSync(), this, SyncInterval, SyncInterval);
        while (!token.IsCancellationRequested)
        {
            try { Prune(); await FlushAsync(token); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (Exception) { Status = "Nhật ký vẫn được giữ để thử lại ở lượt kiểm tra kế tiếp."; }
            try { await _syncRequests.Reader.ReadAsync(token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
        }
    }
    /// <summary>
    /// Only file mode keeps local retention. Traces and delivery folders are purged at most once
    /// per UTC day, while history is checked on every call.
    /// </summary>
    private void Prune()
    {
        if (_sqlite is not null) return;
        if (_lastDetailedPrune.Date != DateTime.UtcNow.Date)
        {
            // Purge expired detailed traces once per day.
            _lastDetailedPrune = DateTime.UtcNow;
            var detailedDir = Path.Combine(_directory, "attendance-traces");
            if (Directory.Exists(detailedDir))
                foreach (var file in Directory.EnumerateFiles(detailedDir, "*.json"))
                {
                    AttendanceTrace? trace;
                    try { trace = JsonSerializer.Deserialize(File.ReadAllText(file), AttendanceTraceJson.Default.AttendanceTrace); }
                    catch (JsonException) { File.Move(file, file + ".bad", true); continue; }
                    if (trace is null) continue;
                    var recordedUtc = trace.RecordedAt.Kind == DateTimeKind.Utc ? trace.RecordedAt
                        : DateTime.SpecifyKind(trace.RecordedAt.AddHours(-7), DateTimeKind.Utc);
                    // Traces younger than three months, using the same seven-hour shift for
                    // non-UTC times, are kept along with their receipt markers.
                    if (recordedUtc >= DateTime.UtcNow.AddMonths(-3)) continue;
                    File.Delete(file);
                    foreach (var receipt in trace.Receipts)
                    {
                        var reference = Path.Combine(_directory, "trace-receipts", receipt.Id.ToString(CultureInfo.InvariantCulture), trace.Id.ToString("N") + ".ref");
                        if (File.Exists(reference)) File.Delete(reference);
                    }
                }
            var delivery = Path.Combine(_directory, "delivery");
            if (Directory.Exists(delivery))
                foreach (var deliveryDirectory in Directory.EnumerateDirectories(delivery))
                    if (DateTime.TryParseExact(Path.GetFileName(deliveryDirectory), "yyyy-MM-dd",
                            null, DateTimeStyles.None, out var deliveryDay) && deliveryDay < DateTime.UtcNow.Date.AddMonths(-3))
                        foreach (var file in Directory.EnumerateFiles(deliveryDirectory, "*.json")) File.Delete(file);
        }
        var directory = Path.Combine(_directory, "history");
        if (!Directory.Exists(directory)) return;
        foreach (var day in Directory.EnumerateDirectories(directory))
            if (DateTime.TryParseExact(Path.GetFileName(day), "yyyy-MM-dd", null, DateTimeStyles.None, out var parsed) && parsed < DateTime.UtcNow.AddHours(7).Date.AddMonths(-3))
                foreach (var file in Directory.EnumerateFiles(day, "*.json")) File.Delete(file);
    }

    public void Dispose()
    {
        _stop.Cancel(); _http.Dispose();
        // SQLite is disposed at once only when no pump is running; otherwise it is disposed after
        // the cancelled pump finishes, so a flush in progress does not lose its database.
        if (_pump is null || _pump.IsCompleted) { _sqlite?.Dispose(); return; }
        _ = _pump.ContinueWith(_ => _sqlite?.Dispose(), TaskScheduler.Default);
    }
}
