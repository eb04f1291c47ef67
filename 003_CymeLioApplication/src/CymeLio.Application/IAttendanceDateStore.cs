/*
 * Fetches a pending RemoteCall by id, optionally by group, then submits it for a result.
 */
using CymeLio.Application.Services;

namespace CymeLio.Application;

public interface IAttendanceDateStore
{
    Task<RemoteCall> PendingAttendanceDateAsync(long id, bool byGroup);
    Task<AttendanceDateResult> SubmitAttendanceDateAsync(RemoteCall call);
}
