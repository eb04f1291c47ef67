/*
 * Listens for access changes on the current session. When the session carries a lock message, it
 * closes every window except the main one and shows the message as an error alert. The lock flag
 * is static, so IsLocked gives the same answer for any window passed in.
 */
using System.Linq;
using System.Windows;
using CymeLio.Application;
using CymeLio.Wpf.Views;

namespace CymeLio.Wpf.Services;

/// <summary>Khi tài khoản bị khóa: đóng các hộp thoại (không hỏi lưu thay đổi) và báo lý do.</summary>
public sealed class DesktopAccountGate : IDisposable
{
    private static bool _locked;
    private readonly CurrentSession _session;

    public DesktopAccountGate(CurrentSession session)
    {
        _session = session;
        session.AccountAccessChanged += OnAccessChanged;
    }

    public static bool IsLocked(Window window) => _locked;

    /// <summary>
    /// The handler is marshalled to the UI thread and does nothing when there is no current
    /// application.
    /// </summary>
    private void OnAccessChanged() => System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
    {
        _locked = _session.AccountLockMessage is not null;
        if (!_locked) return;
        var main = System.Windows.Application.Current.MainWindow;
        foreach (var window in System.Windows.Application.Current.Windows.OfType<Window>().Where(w => w != main).ToArray())
            window.Close();
        DesktopMessages.Alert("Tài khoản đã bị khóa", _session.AccountLockMessage!, DialogTone.Error);
    });

    public void Dispose() => _session.AccountAccessChanged -= OnAccessChanged;
}
