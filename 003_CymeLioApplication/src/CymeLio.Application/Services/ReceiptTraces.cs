using System.Text.Json;
using CymeLio.Core.Models;

namespace CymeLio.Application.Services;

/// <summary>
/// Reads the attendance traces of a receipt from the current state and the
/// archive, keeping the newest revision of each trace.
/// </summary>
internal static class ReceiptTraces
{
    public static async Task<AttendanceTrace[]> ReadAsync(
        AppState state, IAuditWriter audit, long receiptId)
    {
        AttendanceTrace[] archived = [];
        // The archive is only read when the audit writer also implements it.
        if (audit is IAttendanceTraceArchive archive)
        {
            // If the archive cannot be read or parsed, only current-state traces are returned.
            // Other errors still propagate.
            try { archived = await archive.ReadReceiptTracesAsync(receiptId); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or JsonException) { }
        }

        // Current traces come first, so on an equal revision MaxBy keeps the current copy over the
        // archived one.
        return state.AttendanceTraces
            .Where(trace => trace.Receipts.Any(receipt => receipt.Id == receiptId))
            .Concat(archived)
            .GroupBy(trace => trace.Id)
            .Select(group => group.MaxBy(trace => trace.Revision)!)
            .ToArray();
    }
}
