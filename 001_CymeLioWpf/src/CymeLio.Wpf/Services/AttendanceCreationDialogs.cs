/*
 * Opens the attendance entry window as a modal dialog for one menu and factory, with a new entry
 * session and view model built from the current presentation context each time, and returns the
 * view model's Saved value once the window closes.
 */
using CymeLio.Application;
using CymeLio.Core.Navigation;
using CymeLio.Infrastructure.Transport;
using CymeLio.Presentation;
using CymeLio.Wpf.ViewModels;
using CymeLio.Wpf.Views;

namespace CymeLio.Wpf.Services;

public sealed class AttendanceCreationDialogs(
    RemoteAppStore remote,
    Func<PresentationContext> context,
    string directory) : IAttendanceCreationDialogs
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task<AttendanceResult?> ShowAsync(MenuId menu, long factoryId)
    {
        // A zero timeout makes a request that arrives while a dialog is open return null at once
        // instead of queueing. The finally block frees the gate even when the access check or the
        // window throws.
        if (!await _gate.WaitAsync(0)) return null;
        try
        {
            PresentationContext ui = context();
            var session = new AttendanceEntrySession(remote, ui, menu, factoryId, directory);
            session.CheckAccess();
            var vm = new AttendanceEntryViewModel(
                menu,
                factoryId,
                ui,
                session);
            var dialog = new AttendanceEntryWindow(vm, DesktopDialogLayout.ActiveWindow);
            dialog.ShowDialog();
            return vm.Saved;
        }
        finally
        {
            _gate.Release();
        }
    }
}
