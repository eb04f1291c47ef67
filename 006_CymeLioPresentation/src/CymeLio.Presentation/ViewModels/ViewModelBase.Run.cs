using System.Diagnostics;
using System.Runtime.CompilerServices;
using CymeLio.Application.Services;
using CymeLio.Core.Rules;

namespace CymeLio.Presentation;

public abstract partial class ViewModelBase
{
    /// <summary>Screen title; pages that have one declare their own.</summary>
    public virtual string Title => "";

    /// <summary>
    /// Runs one screen action: busy state, error/success messages, the tracking hooks and the
    /// action's log entry. <paramref name="stateKey"/> names the command when given, else the caller.
    /// </summary>
    protected async Task RunAsync(Func<Task> action, string? stateKey = null, [CallerMemberName] string name = "",
        bool deferReadObservations = false, bool blocking = true)
    {
        string command = stateKey ?? name;
        bool wasBusy = IsBusy, wasLoading = IsLoadingData;
        if (blocking) { IsBusy = true; Success = ""; } else { IsLoadingData = true; }
        Error = "";
        InvalidField = "";
        Ui.Session.BeginAction("ui." + command, !wasBusy && !wasLoading); // a nested run joins the outer action
        var source = new ClientDiagnosticContext(Ui.Session, Ui.Device, FactoryId);
        long started = Stopwatch.GetTimestamp();
        string outcome = "Success";
        try
        {
            using (BeginTrackingScope(command))
            {
                await BeforeActionAsync(command);
                await action();
            }
        }
        catch (OperationCanceledException) { outcome = "Cancelled"; }
        catch (Exception exception)
        {
            outcome = exception.Message;
            Error = exception.Message;
            if (exception is ValidationException validation) { InvalidField = validation.Field ?? ""; }
            else if (exception is not PermissionException)
            {
                await ObserveAsync(() => Ui.Issues.WriteAsync(ClientIssues.Create(exception, command, source, Ui.Clock)));
            }
        }
        finally
        {
            IsBusy = wasBusy;
            IsLoadingData = wasLoading;
        }
        await ObserveAsync(() => AfterActionAsync(command, outcome));
        await TrackCommandAsync(command, outcome == "Success" ? "Thành công" : outcome, outcome == "Success",
            (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds, source, deferReadObservations ? ReadObservations : null);
    }
}
