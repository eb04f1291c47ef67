/*
 * Async contracts for attendance entry: a store of default product ids that can be read, replaced
 * or trimmed by one id, and a session that checks access, loads catalog state, restores and
 * checkpoints drafts, and sends remote calls under a workflow id.
 */
using System;
using System.Threading.Tasks;
using CymeLio.Application;
using CymeLio.Core;
using CymeLio.Core.Models;
using CymeLio.Wpf.ViewModels;

namespace CymeLio.Wpf.Services;

public interface IAttendanceProductDefaults
{
    Task<long[]> ReadAsync();
    Task SaveAsync(long[] productIds);
    Task RemoveAsync(long productId);
}

public interface IAttendanceEntrySession
{
    IAttendanceProductDefaults ProductDefaults { get; }
    void CheckAccess();
    Task<AppState> CatalogAsync();
    Task<AttendanceEntryDraft?> RestoreAsync();
    Task CheckpointAsync(AttendanceEntryDraft draft);
    Task<AttendanceResult> SendAsync(RemoteCall call, Guid workflow);
    Task SetMemberWorkingAsync(RemoteCall call, Guid workflow);
    Task CompleteAsync();
}
