/*
 * Keeps a list of recently chosen product ids in a JSON file that counts only for the day it was
 * written, as read from the given clock. Each public operation goes through UseAsync. UseAsync
 * runs on the thread pool under a process-wide semaphore and calls the access check before and
 * after the work. On an instance's first use each day, it also deletes expired or unreadable
 * selection files in the same directory. Writes go to a .tmp file that PayrollFile.CommitAsync
 * then commits to the target path, and an empty list deletes the file instead.
 */
using System.IO;
using System.Text.Json;
using CymeLio.Core.Rules;
using CymeLio.Wpf.Reports;

namespace CymeLio.Wpf.Services;

/// <summary>
/// Restores recently used products only on the current business day.
/// </summary>
internal sealed class AttendanceProductDefaults(
    string path,
    IVietnamClock clock,
    Action checkAccess) : IAttendanceProductDefaults
{
    private sealed record Selection(DateOnly Day, long[] ProductIds);
    /// <summary>
    /// The semaphore is static, so all instances in the process share one lock even when their
    /// paths differ.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public async Task<long[]> ReadAsync()
    {
        Selection? selection = null;
        await UseAsync(_ =>
        {
            selection = Read(path);
            return Task.CompletedTask;
        });
        // A file from an earlier day, or no file at all, yields an empty array.
        return selection?.Day == Today ? selection.ProductIds : [];
    }

    public Task SaveAsync(long[] productIds) => UseAsync(today =>
        WriteAsync(new(today, productIds)));

    public Task RemoveAsync(long productId) => UseAsync(async today =>
    {
        Selection? selection = Read(path);
        // Nothing is written when the file is stale or missing, or when it does not hold the id.
        if (selection?.Day != today || !selection.ProductIds.Contains(productId)) return;
        await WriteAsync(selection with
        {
            ProductIds = selection.ProductIds.Where(id => id != productId).ToArray(),
        });
    });

    private DateOnly Today => DateOnly.FromDateTime(clock.Now);

    // Serializes the small read/modify/write cycle within this process.
    private Task UseAsync(Func<DateOnly, Task> action) => Task.Run(async () =>
    {
        await Gate.WaitAsync();
        try
        {
            checkAccess();
            DateOnly today = Today;
            ClearExpired(today);
            await action(today);
            checkAccess();
        }
        finally { Gate.Release(); }
    });

    /// <summary>
    /// This field belongs to the instance, so each instance sweeps the directory once per day.
    /// </summary>
    private DateOnly? _cleanedDay;

    private void ClearExpired(DateOnly today)
    {
        if (_cleanedDay == today) return;
        string directory = Path.GetDirectoryName(path)!;
        if (Directory.Exists(directory))
            foreach (string file in Directory.EnumerateFiles(directory, "*.json*"))
            {
                string name = Path.GetFileName(file);
                // Only names with exactly 64 hex characters before the first dot and one of the
                // four listed suffixes are considered. All other files are left alone.
                if (name.IndexOf('.') != 64
                    || !name[..64].All(Uri.IsHexDigit)) continue;
                string suffix = name[64..];
                bool owned = suffix is ".attendance-products.json"
                    or ".attendance-products.json.tmp"
                    or ".sorting-products.json"
                    or ".sorting-products.json.tmp";
                if (!owned) continue;
                // Files that are unreadable, malformed or from another day are deleted. This
                // includes other matching selection and sorting files in the directory, not only
                // this instance's path.
                if (Read(file) is not { } selection || selection.Day != today)
                {
                    checkAccess();
                    File.Delete(file);
                }
            }
        _cleanedDay = today;
    }

    private static Selection? Read(string file)
    {
        try
        {
            Selection? selection = JsonSerializer.Deserialize<Selection>(File.ReadAllBytes(file));
            // A file whose ProductIds is null counts as absent.
            return selection?.ProductIds is null ? null : selection;
        }
        catch (Exception exception) when (
            exception is FileNotFoundException or DirectoryNotFoundException or JsonException) { return null; }
    }

    private async Task WriteAsync(Selection selection)
    {
        checkAccess();
        // Removing the last id deletes the file rather than storing an empty list. A missing
        // directory is ignored.
        if (selection.ProductIds.Length == 0)
        {
            try { File.Delete(path); }
            catch (DirectoryNotFoundException) { }
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temporary = path + ".tmp";
        await File.WriteAllBytesAsync(temporary, JsonSerializer.SerializeToUtf8Bytes(selection));
        await PayrollFile.CommitAsync(temporary, path, CancellationToken.None, true, checkAccess);
    }
}
