using Velopack;

namespace CymeLio.Wpf.Services;

/// <summary>Cập nhật qua Velopack: áp dụng bản đã tải khi mở, tải bản mới ở nền (nguồn: CYMELIO_UPDATE_URL).</summary>
public sealed class DesktopUpdater(UpdateManager manager)
{
    public static DesktopUpdater? FromInstalledApp()
    {
        var source = Environment.GetEnvironmentVariable("CYMELIO_UPDATE_URL");
        if (string.IsNullOrWhiteSpace(source)) return null;
        var manager = new UpdateManager(source);
        return manager.IsInstalled ? new DesktopUpdater(manager) : null;
    }

    public bool TryApplyOnStartup(string[] args)
    {
        if (manager.UpdatePendingRestart is not { } pending) return false;
        manager.ApplyUpdatesAndRestart(pending, args);
        return true;
    }

    public async Task DownloadAsync(CancellationToken cancellationToken)
    {
        var update = await manager.CheckForUpdatesAsync();
        if (update is not null) await manager.DownloadUpdatesAsync(update, null, cancellationToken);
    }
}
