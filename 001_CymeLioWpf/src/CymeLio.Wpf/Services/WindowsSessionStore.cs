/*
 * Reads and writes one remembered session as JSON in remembered-session.json under the given
 * directory. A missing file reads as null.
 */
using System.IO;
using System.Text.Json;
using CymeLio.Application;
using CymeLio.Infrastructure.Storage;

namespace CymeLio.Wpf.Services;

/// <summary>Giữ phiên đã kích hoạt của một máy chủ trong thư mục phiên của máy chủ đó.</summary>
public sealed class WindowsSessionStore(string directory) : IRememberedSessionStore
{
    private readonly string _path = Path.Combine(directory, "remembered-session.json");

    public async Task<RememberedSession?> ReadAsync()
    {
        if (!File.Exists(_path)) return null;
        await using var stream = File.OpenRead(_path);
        return await JsonSerializer.DeserializeAsync(stream, AppJsonContext.Default.RememberedSession);
    }

    public async Task SaveAsync(RememberedSession session)
    {
        // The data goes to a .tmp file that is then moved over the target, so a failed write
        // leaves the old file in place rather than a partial one.
        var temporary = _path + ".tmp";
        await using (var stream = File.Create(temporary))
            await JsonSerializer.SerializeAsync(stream, session, AppJsonContext.Default.RememberedSession);
        File.Move(temporary, _path, true);
    }
}
