/*
 * Checks availability per factory and day; a pending RemoteCall, possibly null, is submitted for
 * an optional WorkImportCreated.
 */
using CymeLio.Core.Models;
using CymeLio.Application.Services;

namespace CymeLio.Application;

public interface IWorkImportCreation
{
    Task<WorkImportAvailability> ReadWorkImportAvailabilityAsync(long factoryId, DateOnly day);
    Task<RemoteCall?> ReadPendingWorkImportAsync(long factoryId);
    Task<WorkImportCreated?> SubmitWorkImportAsync(RemoteCall call);
}
