/*
 * Records application activity as audit entries stamped with the current user, session ids, device
 * and clock time. A file at sessionPath holds the app session id from app.start until app.close.
 */
using System.IO;
using CymeLio.Application;
using CymeLio.Core.Models;
using CymeLio.Core.Rules;

namespace CymeLio.Wpf.Services;

/// <summary>Ghi mở/đóng/chuyển cửa sổ ứng dụng; tệp phiên giữ mã phiên ứng dụng đang mở.</summary>
public sealed class AppActivityTracker(
    IAuditWriter writer, CurrentSession session, IVietnamClock clock, IDeviceContextProvider device, string sessionPath)
{
    public async Task RecordAsync(string operation, string description)
    {
        // This runs before the audit entry is written, so the file holds the id even if the write
        // then throws.
        if (operation == "app.start") await File.WriteAllTextAsync(sessionPath, session.AppSessionId);
        var user = session.User;
        await writer.WriteAsync(new AuditEntry(Guid.NewGuid(), clock.Now, user?.Id ?? 0, operation, description,
            device.Get(), true, "{}", "{}", session.CorrelationId)
        {
            ServerSessionId = session.ServerSessionId == Guid.Empty ? "" : session.ServerSessionId.ToString("D"),
            Application = session.Application,
            UserName = user?.FullName ?? "",
            AccountName = user?.UserName ?? "",
            AppSessionId = session.AppSessionId
        });
        // The file is deleted only after the close entry is written, so a failing WriteAsync
        // leaves it in place.
        if (operation == "app.close") File.Delete(sessionPath);
    }
}
