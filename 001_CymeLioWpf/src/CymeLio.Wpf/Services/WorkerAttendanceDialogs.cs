/*
 * Opens the modal attendance-history window for one worker, but only after checking that the
 * session may view history at the chosen factory.
 */
using System.Windows;
using CymeLio.Application.Services;
using CymeLio.Core.Rules;
using CymeLio.Presentation;
using CymeLio.Presentation.Modules;
using CymeLio.Wpf.Views;

namespace CymeLio.Wpf.Services;

public sealed class WorkerAttendanceDialogs(
    WorkerAttendanceService service,
    Func<PresentationContext> context) : IWorkerAttendanceDialogs
{
    public WorkerAttendanceHistoryViewModel? Current { get; private set; }

    public Task ShowAsync(long workerId)
    {
        var current = context();
        var session = current.Session;
        // When the session has a database id or the user has factory grants, the active factory is
        // checked; a null user also takes this branch. Otherwise factory 0 is checked.
        var factoryId = session.DatabaseId != Guid.Empty || session.User?.FactoryGrants.Length != 0
            ? session.ActiveFactoryId
            : 0L;
        if (session.AccountBlocked || !WorkerAttendanceService.CanViewHistory(
            session.User, session.Platform, factoryId))
        {
            throw new PermissionException("Bạn không có quyền xem lịch sử chấm công tại xưởng này.");
        }

        using var lifetime = new CancellationTokenSource();
        var window = new WorkerAttendanceWindow
        {
            Owner = DesktopDialogLayout.ActiveWindow,
            DataContext = Current = new WorkerAttendanceHistoryViewModel(
                workerId, service, current, lifetime.Token)
        };
        // ShowDialog blocks until the window closes, so this handler cancels the view model's work
        // and clears Current before the using statement disposes the token source.
        window.Closed += (_, _) => { lifetime.Cancel(); Current = null; };
        DesktopDialogLayout.Prepare(window, 1160, 700);
        window.ShowDialog();
        return Task.CompletedTask;
    }
}
