using CymeLio.Core.Models;
using CymeLio.Core.Rules;
using CymeLio.Presentation;
using static CymeLio.Application.Services.ClientIssues;

namespace CymeLio.Wpf.Reports;

/// <summary>Records client-side failures of background data observation without leaking report details.</summary>
internal static class ReportDiagnostics
{
    /// <summary>Builds the issue synchronously. When deferral is requested and the host offers a read-observation
    /// queue, the write is handed to that queue instead of being awaited here.</summary>
    internal static Task WriteAsync( PresentationContext ui, Exception error, string operation, bool defer = false )
    {
        // Authorization, expected semantic rejections, and cancellation are normal terminal control flow, not
        // malfunctions.
        if ( error is PermissionException or ValidationException or OperationCanceledException )
            return Task.CompletedTask;
        // Built before any deferral so it records the session and clock at the moment of failure.
        var issue = Create( error, operation, ui.Session, ui.Clock, ui.Device );
        if ( defer && ui.QueueReadObservation is { } queue )
        {
            // Failures of the queued write are left to the queue, not caught here.
            queue( ( ) => ui.Issues.WriteAsync( issue ) );
            return Task.CompletedTask;
        }
        return WriteAsync( ui, issue );
    }
    private static async Task WriteAsync( PresentationContext ui, ErrorIssue issue )
    {
        // Write failures are swallowed so reporting a failure never raises another one.
        try { await ui.Issues.WriteAsync( issue ); }
        catch ( Exception ) { }
    }
}
