/*
 * Returns the AttendanceTrace array recorded for one receipt id.
 */
using CymeLio.Core.Models;

namespace CymeLio.Application;

public interface IAttendanceTraceArchive
{
    Task<AttendanceTrace[]> ReadReceiptTracesAsync(long receiptId);
}
