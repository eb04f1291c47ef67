/*
 * Nested private records give RemoteAppStore typed shapes for work-import JSON: an envelope with
 * operation, request id, target, outcome and a result or error, plus warehouse results with their
 * lines and rows.
 */
using CymeLio.Application;
using CymeLio.Application.Reporting;

namespace CymeLio.Infrastructure.Transport;

public sealed partial class RemoteAppStore : IRemoteAppStore, IAppStore, IDailyProductionStore, IAttendanceReadStore, IAttendanceDateStore, IAttendanceDeleteStore,
    IDeviceAccessStore, IWorkerTransferStore, IDisposable, IProductLotStore, IWorkImportCreation, IWorkImportOperations
{
    /// <summary>
    /// JsonRequired makes System.Text.Json deserialization fail when TargetId is absent instead of
    /// leaving it zero; Result and Error are nullable, so either may be missing.
    /// </summary>
    private sealed record ImportEnvelope<T>(string Operation, Guid RequestId, [property: System.Text.Json.Serialization.JsonRequired] long TargetId, string Outcome, T? Result, ImportError? Error);
    private sealed record ImportError(string Code, string Message);
    private sealed record ImportRowWire(long Id, string Code, string Name, string Number1, string Number2, string Result);
    /// <summary>
    /// Nullable Status, IsDeleted and approval fields stay null when absent rather than defaulting
    /// to zero.
    /// </summary>
    private sealed record WarehouseResultWire(long Id, long FactoryId, DateOnly BusinessDate, long CreatedByUserId, long? ApprovedByUserId, long? DeletedByUserId,
        string CreatedByName, string ApprovedByName, DateTimeOffset CreatedDateTime, DateTimeOffset? ApprovedDateTime, int? Status, int? IsDeleted,
        string Code, WarehouseLineWire[] Lines, ImportRowWire[] Result);
    private sealed partial record WarehouseLineWire(long WorkId, string Code, string Name, string Number);
}
