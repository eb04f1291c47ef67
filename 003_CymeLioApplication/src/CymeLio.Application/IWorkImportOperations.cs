/*
 * Previews a factory's day and reads its current id and receipt details for a menu origin. A
 * pending action call, read per factory and origin, is submitted for a WorkImportActionResult; the
 * id, receipt and pending call may be null.
 */
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Application.Services;

namespace CymeLio.Application;

public interface IWorkImportOperations
{
    Task<WorkImportAvailability> ReadWorkImportPreviewAsync(long factoryId, DateOnly day);
    Task<long?> ReadCurrentWorkImportIdAsync(long factoryId);
    Task<WorkImportReceiptDetails?> ReadWorkImportReceiptAsync(long factoryId, long id, MenuId origin);
    Task<RemoteCall?> ReadPendingWorkImportActionAsync(long factoryId, MenuId origin);
    Task<WorkImportActionResult> SubmitWorkImportActionAsync(RemoteCall call);
}
