using Velopack;

namespace CymeLio.Wpf.Services;

/// <summary>Cập nhật qua Velopack: áp dụng bản đã tải khi mở, tải bản mới ở nền (nguồn: CYMELIO_UPDATE_URL, hoặc đường dẫn máy chủ gửi khi bắt buộc cập nhật).</summary>
public sealed class DesktopUpdater(UpdateManager manager)
{
    public static DesktopUpdater? FromInstalledApp(string? source = null)
    {
        source ??= Environment.GetEnvironmentVariable("CYMELIO_UPDATE_URL");
        if (string.IsNullOrWhiteSpace(source)) return null;
        var manager = new UpdateManager(source);
        return manager.IsInstalled ? new DesktopUpdater(manager) : null;
    }

    /// <summary>Bản đã tải được áp dụng dù nguồn nào tải nó; UpdatePendingRestart chỉ xem thư mục gói của bản cài, không dùng nguồn.</summary>
    public static bool TryApplyOnStartup(string[] args)
    {
        var manager = new UpdateManager(new UpdateOptions());
        if (!manager.IsInstalled || manager.UpdatePendingRestart is not { } pending) return false;
        manager.ApplyUpdatesAndRestart(pending, args);
        return true;
    }

    public async Task DownloadAsync(CancellationToken cancellationToken)
    {
        var update = await manager.CheckForUpdatesAsync();
        if (update is not null) await manager.DownloadUpdatesAsync(update, null, cancellationToken);
    }
}
