/*
 * Renders payroll receipts one worker at a time into page files kept in a folder for each scope
 * and month. Each finished worker is recorded in a DPAPI-protected checkpoint, so a later RunAsync
 * resumes where the last one stopped. Every entry point except RequestPause waits on one
 * semaphore, so runs, pending lookups and deduction changes never interleave. A run checks the
 * checkpoint against the freshly read prepared selection and renders the remaining workers. It
 * then reloads every page file by hash, renumbers all pages into one document and hands it to the
 * journal, after which the cache and the batch files are removed.
 */
using System.IO;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CymeLio.Wpf.Reports;

/// <summary>Runs journal-backed, checkpointed payroll PDF batches one worker at a time. Reopening resumes after the last checkpointed worker before assembling a readable, recoverable, fingerprint-checked document.</summary>
public sealed class PayrollBatchRunner(IPreparedPayrollCache cache, PayrollJournal journal, string directory, Func<PayrollSelection, A5ReportDocument>? render = null)
{
    /// <summary>
    /// Every checkpoint and page file is written and read with these same options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Hash is the SHA-256 hex of the page file's bytes as stored on disk, which are encrypted, and
    /// ReadPages compares it before any page is reused.
    /// </summary>
    private sealed record Rendered(long WorkerId, string Hash);
    /// <summary>
    /// Workers must be a prefix of Batch.WorkerIds in the same order, as Validate enforces; Phase
    /// holds "Rendering", "Finalizing" or "Paused".
    /// </summary>
    private sealed record Checkpoint(PayrollBatchInfo Batch, Rendered[] Workers, string Phase);
    /// <summary>
    /// Fills may deserialize as null, which assembly treats as empty through p.Fills ?? [].
    /// </summary>
    private sealed record PageData(ReportTextRun[] Text, ReportRule[] Rules, ReportFill[] Fills = null!);
    private sealed record WorkerPages(PayrollBatchRunner.PageData[] Pages);
    /// <summary>
    /// Single-slot gate, so only one operation touches the checkpoint folders at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Nonzero means a pause was requested; each run resets it on start, so a request made before a
    /// run begins is dropped.
    /// </summary>
    private int _pause;
    /// <summary>
    /// Cleared at the start of every run and set only after the journal job has been created.
    /// </summary>
    public A5ReportDocument? LastDocument { get; private set; }

    /// <summary>
    /// Honoured before the next worker or hand-off step, so the worker currently rendering still
    /// finishes and is checkpointed.
    /// </summary>
    public void RequestPause() => Interlocked.Exchange(ref _pause, 1);

    /// <summary>Applies a uniform-deduction change only while no matching print batch exists in any state.</summary>
    public async Task ChangeUniformWhenIdleAsync(PayrollSelection selection, Func<Task> change, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // Phase is not consulted, so a paused or finalizing checkpoint blocks the change just
            // as a running one does, and so does any recovered job with the same bundle.
            var active = Read<Checkpoint>(Path.Combine(Folder(selection.Scope, selection.Month), "progress.dat")) is not null
                || (await journal.RecoverAsync(selection.Scope, ct)).Any(j => j.Calculation.BundleId == selection.BundleId);
            if (active) throw new InvalidOperationException("Đợt in đang chạy, tạm dừng hoặc chờ xác nhận. Hoàn tất đợt và tải lại trước khi thay đổi khoản trừ lương.");
            // Runs while holding the gate, so no batch can start checkpointing between the check
            // and the change.
            await change();
        }
        finally { _gate.Release(); }
    }

    /// <summary>Reports the checkpointed batch for the scope and month unless its journal job is already ready, in which case its cache and checkpoint are removed.</summary>
    public Task<PayrollBatchInfo?> FindPendingAsync(string scope, PayrollMonth month, CancellationToken ct) =>
        Task.Run(() => FindPendingCoreAsync(scope, month, ct), ct);

    private async Task<PayrollBatchInfo?> FindPendingCoreAsync(string scope, PayrollMonth month, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var folder = Folder(scope, month);
            var state = Read<Checkpoint>(Path.Combine(folder, "progress.dat"));
            if (state is null) return null;
            Validate(state, scope, month);
            var jobs = await journal.RecoverAsync(scope, ct);
            // A missing or not-ready job means the batch is still pending; CompletedWorkers comes
            // from the checkpoint's list length, and SingleOrDefault throws if two ready jobs
            // share the id.
            if (jobs.SingleOrDefault(j => j.Id == state.Batch.Id && j.Ready) is null) return state.Batch with { CompletedWorkers = state.Workers.Length };
            // Identity rebuilds just enough of a selection from the stored batch for the cache to
            // locate its entries.
            await cache.DeleteCompletedAsync(Identity(state.Batch), ct);
            Cleanup(folder);
            return null;
        }
        finally { _gate.Release(); }
    }

    public Task<PayrollBatchOutcome> RunAsync(PayrollSelection selected, string? outputPath, IProgress<PayrollBatchProgress> progress, Func<bool> allowed, CancellationToken ct = default, CancellationToken pauseRequest = default) =>
        Task.Run(() => RunCoreAsync(selected, outputPath, progress, allowed, ct, pauseRequest), CancellationToken.None);

    private async Task<PayrollBatchOutcome> RunCoreAsync(PayrollSelection selected, string? outputPath, IProgress<PayrollBatchProgress> progress, Func<bool> allowed, CancellationToken ct, CancellationToken pauseRequest)
    {
        // Awaited before the try, so a cancelled wait never reaches the finally that releases the
        // gate.
        await _gate.WaitAsync(ct);
        Checkpoint? state = null;
        var folder = Folder(selected.Scope, selected.Month);
        try
        {
            Interlocked.Exchange(ref _pause, 0);
            LastDocument = null;
            // Permission is checked here and again before each worker, before assembly and before
            // the journal hand-off.
            if (!allowed()) throw new UnauthorizedAccessException("Quyền in đã thay đổi.");
            state = Read<Checkpoint>(Path.Combine(folder, "progress.dat"));
            if (state is not null) Validate(state, selected.Scope, selected.Month);
            var selection = await cache.ReadPreparedAsync(selected, ct);
            var selectedIds = selection.Receipts.ToLookup(r => r.WorkerId);
            var printed = selection.PrintedWorkerIds.ToHashSet();
            // Only workers listed as printed are rendered, in Workers order; that order becomes
            // WorkerIds and fixes the page file numbers.
            var workers = selection.Workers.Where(w => printed.Contains(w.Id)).ToArray();
            if (workers.Length == 0) throw new InvalidDataException("Không có phiếu để tạo PDF.");
            var ids = workers.Select(w => w.Id).ToArray();
            if (state is null)
            {
                var id = Guid.NewGuid();
                // A new batch gets a fresh id, and without an output path the journal's archive
                // path for that id is used; a given path is stored fully qualified, so a resumed
                // run writes to the same file.
                state = new(new PayrollBatchInfo(id, selection.Scope, selection.Month, selection.Search, selection.PartId, selection.BundleId, selection.Fingerprint, ids, outputPath is null ? journal.ArchivePath(selection.Scope, id) : Path.GetFullPath(outputPath), 0) { PrintLayout = selection.PrintLayout, WorkerId = selection.WorkerId }, [], "Rendering");
            }
            // Resuming requires an exact match with the stored batch, including the worker order;
            // for example, one worker added since the pause changes ids and throws.
            if (state.Batch.BundleId != selection.BundleId || state.Batch.Fingerprint != selection.Fingerprint || state.Batch.Search != selection.Search || state.Batch.PartId != selection.PartId || state.Batch.PrintLayout != selection.PrintLayout || state.Batch.WorkerId != selection.WorkerId || !state.Batch.WorkerIds.SequenceEqual(ids))
                throw new InvalidDataException("Đợt in đang dừng dùng bộ lọc khác. Tiếp tục đúng đợt đã lưu.");
            Directory.CreateDirectory(folder);
            // Saved before rendering, so a new batch's id persists and a crash after this point
            // resumes the same batch.
            await SaveStateAsync(folder, state);
            // Finished pages are rehashed first, so a changed or missing file fails before any new
            // rendering.
            for (var i = 0; i < state.Workers.Length; i++) ReadPages(folder, i, state.Workers[i]);
            progress.Report(new(state.Workers.Length, workers.Length, false, false));
            // Starts at the number of checkpointed workers; with 3 of 10 done, indices 3 to 9 are
            // rendered.
            for (var index = state.Workers.Length; index < workers.Length; index++)
            {
                if (Volatile.Read(ref _pause) != 0 || pauseRequest.IsCancellationRequested || ct.IsCancellationRequested || !allowed()) return await PauseAsync(folder!, state, progress);
                var worker = workers[index];
                var single = selection.ForWorker(worker.Id);
                var doc = render != null ? render(single) : selection.PrintLayout switch
                {
                    PayrollPrintLayout.Individual => A5Reports.Payroll(single),
                    PayrollPrintLayout.DailySummary => A5Reports.PayrollDailySummary(single),
                    _ => throw new InvalidDataException("Mẫu in lương không hợp lệ.")
                };
                // Pages are copied into plain arrays, so each file holds only text, rules and
                // fills.
                var pages = new WorkerPages([.. doc.Pages.Select(static p => new PageData([.. p.Text], [.. p.Rules], [.. p.Fills]))]);
                var path = PagePath(folder!, index);
                await WriteAsync(path, pages);
                // The hash is taken from the committed file, so it matches exactly the bytes
                // ReadPages will later read.
                var rendered = new Rendered(worker.Id, Hash(path));
                // The page file is committed before the checkpoint, so an interruption in between
                // only causes that index to be rendered again and its file overwritten.
                state = state with { Workers = [.. state.Workers, rendered], Batch = state.Batch with { CompletedWorkers = index + 1 }, Phase = "Rendering" };
                await SaveStateAsync(folder!, state);
                progress.Report(new(index + 1, workers.Length, false, false));
            }
            if (Volatile.Read(ref _pause) != 0 || pauseRequest.IsCancellationRequested || ct.IsCancellationRequested || !allowed()) return await PauseAsync(folder!, state, progress);
            state = state with { Phase = "Finalizing" }; await SaveStateAsync(folder!, state);
            var all = new A5ReportDocument("Bảng lương · " + selection.Month);
            for (var worker = 0; worker < state.Workers.Length; worker++) foreach (var p in ReadPages(folder!, worker, state.Workers[worker]).Pages)
            {
                // Existing footer lines with the page prefix are dropped so the combined document
                // can be renumbered.
                var page = new ReportPage(); page.Rules.AddRange(p.Rules); page.Fills.AddRange(p.Fills ?? []); page.Text.AddRange(p.Text.Where(t => !t.Text.StartsWith("Tân Nhiên · Trang ", StringComparison.Ordinal))); all.Pages.Add(page);
            }
            // Numbering spans all workers; two workers with 2 and 3 pages give footers 1/5 through
            // 5/5.
            for (var i = 0; i < all.Pages.Count; i++) all.Pages[i].Text.Add(new($"Tân Nhiên · Trang {i + 1}/{all.Pages.Count}", 25, 575.2755905511812, 8));
            // Last pause point; once the journal job is created the batch completes.
            if (Volatile.Read(ref _pause) != 0 || pauseRequest.IsCancellationRequested || ct.IsCancellationRequested || !allowed()) return await PauseAsync(folder!, state, progress);
            // Passes the batch id, which FindPendingCoreAsync later matches against recovered
            // journal jobs.
            var job = await journal.CreateAsync(selection, state.Batch.OutputPath, all.Save, ct, state.Batch.Id, true);
            LastDocument = all;
            // Not cancellable, so cleanup after a created job is not abandoned midway.
            await cache.DeleteCompletedAsync(selection, CancellationToken.None);
            // If this fails after the job exists, the checkpoint remains, and FindPendingCoreAsync
            // removes it once the job is ready.
            Cleanup(folder!);
            progress.Report(new(workers.Length, workers.Length, false, true));
            return new(job, state.Batch, false);
        }
        catch (Exception ex)
        {
            // A null state means the failure came before any checkpoint was loaded or created, so
            // there is nothing to mark.
            if (state is not null)
            {
                // IO and access errors while marking the batch paused are swallowed, so the
                // original exception is the one that surfaces.
                try { await SaveStateAsync(folder!, state with { Phase = "Paused" }); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                progress.Report(new(state.Workers.Length, state.Batch.WorkerIds.Length, true, false));
            }
            // Rethrows with the original stack trace preserved.
            ExceptionDispatchInfo.Capture(ex).Throw(); throw;
        }
        finally { _gate.Release(); }
    }

    private static async Task<PayrollBatchOutcome> PauseAsync(string folder, Checkpoint state, IProgress<PayrollBatchProgress> progress)
    {
        // Completed workers are kept as they are; only the phase changes.
        await SaveStateAsync(folder, state with { Phase = "Paused" });
        progress.Report(new(state.Workers.Length, state.Batch.WorkerIds.Length, true, false));
        return new(null, state.Batch with { CompletedWorkers = state.Workers.Length }, true);
    }

    /// <summary>
    /// Only the identifying fields carry data; the rest are empty or default.
    /// </summary>
    private static PayrollSelection Identity(PayrollBatchInfo info) => new(info.BundleId, info.Scope, info.Month, info.Fingerprint, info.Search, info.PartId, "", [], [], default, default) { FormatVersion = 2 };

    private static void Validate(Checkpoint state, string scope, PayrollMonth month)
    {
        // Also rejects duplicate worker ids, a single-worker batch whose list is not exactly that
        // worker, and a finished list that is not a prefix of WorkerIds.
        if (state.Batch.Scope != scope || state.Batch.Month != month || state.Batch.Id == Guid.Empty || !Enum.IsDefined(state.Batch.PrintLayout)
            || (state.Batch.WorkerId is { } selectedWorker && !state.Batch.WorkerIds.SequenceEqual([selectedWorker])) || state.Workers.Length > state.Batch.WorkerIds.Length
            || state.Batch.WorkerIds.Distinct().Count() != state.Batch.WorkerIds.Length || !state.Workers.Select(w => w.WorkerId).SequenceEqual(state.Batch.WorkerIds.Take(state.Workers.Length)))
            throw new InvalidDataException("Tiến độ in lương bị thiếu hoặc không đúng tài khoản.");
    }

    /// <summary>
    /// Hashing the scope turns any scope string into a fixed-length hex folder name, with month.Key
    /// as the subfolder.
    /// </summary>
    private string Folder(string scope, PayrollMonth month) => Path.Combine(Path.GetFullPath(directory), Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(scope))), month.Key);
    /// <summary>
    /// Zero-padded to six digits, so index 7 becomes 000007.pages and the names sort in render
    /// order.
    /// </summary>
    private static string PagePath(string folder, int index) => Path.Combine(folder, index.ToString("D6") + ".pages");
    private static string Hash(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
    /// <summary>Verifies a checkpointed PDF page against its saved hash before assembly or recovery. The hash prevents a modified on-disk file from being trusted without rerendering the worker.</summary>
    private static WorkerPages ReadPages(string folder, int index, Rendered worker) { var path = PagePath(folder, index); if (!File.Exists(path) || Hash(path) != worker.Hash) throw new InvalidDataException($"Phần PDF của công nhân #{worker.WorkerId} bị thiếu hoặc đã đổi. Cache được giữ để phục hồi."); return Read<WorkerPages>(path) ?? throw new InvalidDataException("Thiếu trang PDF đã xử lý."); }
    private static Task SaveStateAsync(string folder, Checkpoint state) => WriteAsync(Path.Combine(folder, "progress.dat"), state);
    private static async Task WriteAsync<T>(string path, T value)
    {
        // DPAPI CurrentUser scope, so only the same Windows user account can decrypt the files.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!); var data = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(value, Json), null, DataProtectionScope.CurrentUser);
        // Flush(true) forces the bytes to disk before the temporary file is committed over the
        // target.
        using (var stream = new FileStream(path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None)) { stream.Write(data); stream.Flush(true); }
        await PayrollFile.CommitAsync(path + ".tmp", path, CancellationToken.None, true, null);
    }
    /// <summary>
    /// A missing file yields null; bytes that cannot be decrypted or parsed throw.
    /// </summary>
    private static T? Read<T>(string path) => File.Exists(path) ? JsonSerializer.Deserialize<T>(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser), Json) : default;
    /// <summary>Removes only batch artifacts, refusing folders outside the runner's directory.</summary>
    private void Cleanup(string folder)
    {
        var root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!Path.GetFullPath(folder).StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Đường dẫn cache không hợp lệ.");
        if (!Directory.Exists(folder)) return;
        // Sorting on the bool puts progress files last, so pages go first; if deletion stops
        // partway, the checkpoint remains and ReadPages reports the missing pages.
        foreach (var path in Directory.EnumerateFiles(folder).OrderBy(p => Path.GetFileName(p).StartsWith("progress.", StringComparison.Ordinal)))
        {
            var name = Path.GetFileName(path);
            if (name is "progress.dat" or "progress.dat.tmp" || name.EndsWith(".pages", StringComparison.Ordinal) || name.EndsWith(".pages.tmp", StringComparison.Ordinal)) File.Delete(path);
        }
        // The folder is deleted only when nothing else remains in it.
        if (!Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder, false);
    }
}
