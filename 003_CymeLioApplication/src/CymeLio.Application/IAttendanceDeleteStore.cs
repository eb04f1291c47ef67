/*
 * Exposes a flag and a pending RemoteCall per menu, which is submitted to return an array of ids.
 */
using CymeLio.Core.Navigation;

namespace CymeLio.Application;

public interface IAttendanceDeleteStore
{
    bool KeepsAttendanceDeleteRequests { get; }
    Task<RemoteCall> PendingAttendanceDeleteAsync(MenuId menu);
    Task<long[]> SubmitAttendanceDeleteAsync(RemoteCall call);
}
