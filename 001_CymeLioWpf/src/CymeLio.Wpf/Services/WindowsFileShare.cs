using System.Diagnostics;
using CymeLio.Presentation;

namespace CymeLio.Wpf.Services;

/// <summary>Mở File Explorer tại tệp vừa xuất để người dùng gửi đi.</summary>
public sealed class WindowsFileShare : IFileShare
{
    public Task ShareAsync(string path, string title)
    {
        Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
        return Task.CompletedTask;
    }
}
