using System;
using System.Threading;
using System.Threading.Tasks;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;

namespace CymeLio.Application;

/// <summary>
/// Remote application store used by browser clients.
/// </summary>
public interface IRemoteAppStore : IAppStore
{
  Task<RemoteReply> InvokeAsync(RemoteCall call);
  //Validates credentials and signs the user in.
  Task<AppUser?> LoginAsync(string userName, string password, bool remember);
  //Returns the authenticated user, or null when the session is missing.
  Task<AppUser?> RestoreAsync();
  //Ends the current session.
  Task LogoutAsync();
  Task<AppState> ReadSessionAsync() => ReadAsync();
}

/// <summary>Optional attendance and receipt queries.</summary>
public interface IAttendanceReadStore
{
  //Reads attendance for the given date range.
  Task<AppState> ReadAttendanceAsync(MenuId menu, DateOnly from, DateOnly to);
  //Reads one receipt document and its lines.
  Task<AppState> ReadReceiptAsync(MenuId menu, long id);
  //Defaults to the plain date-range query.
  Task<AppState> ReadAttendanceWithDetailsAsync(MenuId menu, DateOnly from, DateOnly to)
    => ReadAttendanceAsync(menu, from, to);
  public bool CanUseAttendanceHistory(AppUser actor) => true;
  //Defaults to waiting on the plain receipt query with the caller's token.
  Task<AppState> ReadReceiptAsync(MenuId menu, long id, CancellationToken cancellation)
    => ReadReceiptAsync(menu, id).WaitAsync(cancellation);
}

public sealed record WorkerTransferPreview(long WorkerId, long FromFactoryId, long ToFactoryId, string ExpectedVersion, Part[] Departments);
