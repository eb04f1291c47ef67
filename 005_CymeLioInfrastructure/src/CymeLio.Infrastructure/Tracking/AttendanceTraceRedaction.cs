/*
 * Builds a redacted copy of an attendance trace by running its text members, and those of nested
 * receipts, receipt lines and steps, through the Redaction helpers.
 */
using CymeLio.Core.Models;
using CymeLio.Infrastructure.Diagnostics;

namespace CymeLio.Infrastructure.Tracking;

public static class AttendanceTraceRedaction
{
    /// <summary>
    /// With-expressions leave the input untouched and rebuild receipts, lines and steps as new
    /// arrays; names and step details pass 24000, the rest int.MaxValue.
    /// </summary>
    public static AttendanceTrace Clean(AttendanceTrace t) => t with
    {
        ActorName = Redaction.Text(t.ActorName, 24000),
        RequestBody = Redaction.Sanitize(t.RequestBody, int.MaxValue),
        ResponseBody = Redaction.Sanitize(t.ResponseBody, int.MaxValue),
        Receipts = t.Receipts.Select(r => r with
        {
            WorkerName = Redaction.Text(r.WorkerName, 24000),
            Note = Redaction.Text(r.Note, int.MaxValue),
            // Free text, so it is redacted in full, never dropped.
            Description = Redaction.Text(r.Description, int.MaxValue),
            Lines = r.Lines.Select(l => l with { ProductName = Redaction.Text(l.ProductName, 24000) }).ToArray()
        }).ToArray(),
        Steps = t.Steps.Select(s => s with { Detail = Redaction.Text(s.Detail, 24000) }).ToArray()
    };
}
