/*
 * Keeps at most one pending remote call per scope on disk, encrypted with Windows DPAPI for the
 * current user. WriteAsync records a call and refuses while one exists, ReadAsync returns it or
 * null, and CompleteAsync deletes it, so the order is write, read, then complete.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CymeLio.Application;
using CymeLio.Infrastructure.Transport;

namespace CymeLio.Wpf.Services;

/// <summary>
/// DPAPI-protected (current user) request journal. Nothing is stored in
/// plain text.
/// </summary>
public sealed class WindowsWorkerTransferJournal(
    string directory, int? maximumBytes = 64 * 1024, string requestName = "chuyển xưởng")
    : IWorkerTransferJournal
{
    /// <summary>
    /// The scope is SHA-256 hashed and hex-encoded, so any scope string maps to a fixed
    /// 64-character name ending in .dat.
    /// </summary>
    private string FileName(string scope) => Path.Combine(
        directory,
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(scope))) + ".dat");

    public async Task<RemoteCall?> ReadAsync(string scope)
    {
        var file = FileName(scope);
        if (!File.Exists(file))
        {
            // A leftover temp file means a write stopped before its rename. The method throws here
            // instead of returning null as if nothing were pending.
            return Directory.Exists(directory) && Directory
                .EnumerateFiles(directory, Path.GetFileName(file) + ".*.tmp").Any()
                ? throw new IOException($"Còn tệp {requestName} cần phục hồi. Giữ nguyên tệp và liên hệ hỗ trợ.")
                : null;
        }
        // The default bound is 64 × 1024 = 65,536 bytes, and null disables the check. An oversized
        // file is left in place.
        if (maximumBytes is { } bound && new FileInfo(file).Length > bound)
        {
            throw new InvalidDataException($"Tệp yêu cầu {requestName} không hợp lệ. Đã giữ để đối chiếu.");
        }
        var protectedBytes = await File.ReadAllBytesAsync(file);
        // The scope doubles as DPAPI entropy, so the file decrypts only for the same user and
        // scope; otherwise Unprotect throws.
        var bytes = ProtectedData.Unprotect(
            protectedBytes, Encoding.UTF8.GetBytes(scope), DataProtectionScope.CurrentUser);
        return JsonSerializer.Deserialize(bytes, RemoteJson.Default.RemoteCall)
            ?? throw new InvalidDataException($"Không đọc được yêu cầu {requestName} đã giữ.");
    }

    public async Task WriteAsync(string scope, RemoteCall call)
    {
        Directory.CreateDirectory(directory);
        var path = FileName(scope);
        if (File.Exists(path))
        {
            throw new IOException($"Còn yêu cầu {requestName} chưa xác minh.");
        }
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var payload = JsonSerializer.SerializeToUtf8Bytes(call, RemoteJson.Default.RemoteCall);
        var protectedBytes = ProtectedData.Protect(
            payload, Encoding.UTF8.GetBytes(scope), DataProtectionScope.CurrentUser);
        var ownsTemp = false;
        try
        {
            // CreateNew, WriteThrough and the flush to disk make sure the temp file is complete
            // before the rename publishes it under the real name.
            await using (var stream = new FileStream(
                temp, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                bufferSize: 4096, FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                // This is set only once the stream has opened, so cleanup never deletes a temp
                // file that this call did not create.
                ownsTemp = true;
                await stream.WriteAsync(protectedBytes);
                await stream.FlushAsync();
                stream.Flush(flushToDisk: true);
            }
            File.Move(temp, path);
        }
        catch
        {
            if (ownsTemp)
            {
                try { File.Delete(temp); }
                catch (Exception cleanup) when (
                    cleanup is IOException or UnauthorizedAccessException)
                {
                    System.Diagnostics.Trace.WriteLine(
                        "Request journal cleanup: " + cleanup.GetType().Name);
                }
            }
            throw;
        }
    }

    public Task CompleteAsync(string scope)
    {
        File.Delete(FileName(scope));
        return Task.CompletedTask;
    }
}
