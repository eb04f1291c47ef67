/*
 * Validates work-import and warehouse requests, reads receipts and pending state from the server,
 * and checks each acknowledgement against the request that produced it. ReceiveImportAckAsync
 * checks the response headers and then the JSON envelope. MapWarehouseAction and
 * MapWarehouseReceipt then check the result body. Pending actions are read from a journal while
 * holding _workImportGate, with owner checks before and after the read. Mismatched responses raise
 * the IOException built by UnverifiedImport, malformed requests raise InvalidDataException, and a
 * changed session or changed rights raise PermissionException.
 */
using System;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using CymeLio.Application;

namespace CymeLio.Infrastructure.Transport;

public sealed partial class RemoteAppStore :
    IRemoteAppStore,
    IAppStore,
    CymeLio.Application.Reporting.IDailyProductionStore,
    IAttendanceReadStore,
    IAttendanceDateStore,
    IAttendanceDeleteStore,
    IDeviceAccessStore,
    IWorkerTransferStore,
    IDisposable,
    IProductLotStore,
    IWorkImportCreation,
    IWorkImportOperations
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching when reading.
    /// </summary>
    private static readonly JsonSerializerOptions DeviceJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Accepts exactly two results: a verified rejection, or a committed 200 OK. Every other
    /// response throws. requireOwner runs after each await, so a change of owner during the round
    /// trip stops the caller before the result is used.
    /// </summary>
    private async Task<ImportEnvelope<TResult>> ReceiveImportAckAsync<TResult>(
        RemoteCall call,
        Action requireOwner)
    {
        using var response = await SendCommandAsync(call).ConfigureAwait(false);
        bool matched;

        string? outcome;

        requireOwner();

        // Matches only when exactly one request-id header is present, it parses as a Guid, and it
        // equals call.RequestId.
        matched = Guid.TryParse(Header(response, "X-CymeLio-Request-Id"), out var requestId) &&
            requestId == call.RequestId;

        outcome = Header(response, "X-CymeLio-WorkImport-Outcome");

        // Example: status 409 with outcome "rejected" and a matching id skips EnsureAsync and
        // reads the body as a rejection envelope. The same 409 with a mismatched id goes through
        // EnsureAsync instead.
        var rejected = matched &&
            outcome == "rejected" &&
            response.StatusCode is
                System.Net.HttpStatusCode.BadRequest or
                System.Net.HttpStatusCode.Conflict;

        if (!rejected)
        {
            try
            {
                await EnsureAsync(response, false).ConfigureAwait(false);
            }
            catch
            {
                // If requireOwner throws here, its exception replaces the one caught from
                // EnsureAsync.
                requireOwner();
                throw;
            }

            // A success status alone is not enough. A 201, or a missing or repeated outcome
            // header, still throws.
            if (!matched ||
                outcome != "committed" ||
                response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                throw UnverifiedImport();
            }
        }

        var ack = await response.Content
            .ReadFromJsonAsync<ImportEnvelope<TResult>>()
            .ConfigureAwait(false);

        requireOwner();

        // The body must repeat the operation, request id and header outcome. A rejection must also
        // name call.Id as its target and carry a non-blank error code and message.
        if (ack is null ||
            ack.Operation != call.Operation ||
            ack.RequestId != call.RequestId ||
            ack.Outcome != outcome ||
            (rejected &&
             (ack.TargetId != call.Id ||
              string.IsNullOrWhiteSpace(ack.Error?.Code) ||
              string.IsNullOrWhiteSpace(ack.Error.Message))))
        {
            throw UnverifiedImport();
        }

        return ack;
    }

    /// <summary>
    /// Throws IOException when no journal is configured, so no caller proceeds without one.
    /// </summary>
    private IWorkerTransferJournal ImportJournal() =>
        WorkImportJournal ??
        throw new System.IO.IOException(
            "Chưa cấu hình nơi giữ yêu cầu nhập kho.");

    /// <summary>
    /// Accepts only create operations with Id 0, at least one line, a business date, a non-blank
    /// expected source version, and the current database and factory. On success it returns the
    /// payload itself.
    /// </summary>
    private WorkImportInput ValidateImportCall(RemoteCall call, long factoryId)
    {
        if (call.RequestId == Guid.Empty ||
            call.FactoryId != factoryId ||
            call.DatabaseId != _session.DatabaseId ||
            call.Id != 0 ||
            call.Operation is not
                ("workImport.create" or "workImport.createAll") ||
            call.WorkImport is not { Lines.Length: > 0 } ||
            call.WorkImport.BusinessDate == default ||
            string.IsNullOrWhiteSpace(call.WorkImport.ExpectedSourceVersion) ||
            !ValidImportLines(call.WorkImport.Lines))
        {
            throw new System.IO.InvalidDataException(
                "Yêu cầu nhập kho không khớp dữ liệu đã xác nhận.");
        }

        return call.WorkImport;
    }

    /// <summary>
    /// Each Number must survive Parse followed by Format unchanged, so only the canonical text form
    /// passes. WorkIds must be positive and distinct, so two lines with WorkId 7 fail.
    /// </summary>
    private static bool ValidImportLines(WorkImportLine[] lines) =>
        lines.All(l => l is not null && l.WorkId > 0 &&
            WorkImportNumbers.Format(WorkImportNumbers.Parse(l.Number)) == l.Number) &&
        lines.Select(l => l.WorkId).Distinct().Count() == lines.Length;

    /// <summary>
    /// Returns null when the header is absent or repeated, so callers never pick one of several
    /// values.
    /// </summary>
    private static string? Header(
        System.Net.Http.HttpResponseMessage response,
        string name) =>
        response.Headers.TryGetValues(name, out var values) &&
        values.ToArray() is [var value]
            ? value
            : null;

    /// <summary>
    /// "0.00" maps straight to zero. A leading '-' is stripped and the parsed rest negated, so
    /// "-3.50" becomes the negation of Parse("3.50").
    /// </summary>
    private static decimal ReadQuantity(string value) =>
        value == "0.00"
            ? decimal.Zero
            : value is ['-', ..]
                ? -WorkImportNumbers.Parse(value[1..])
                : WorkImportNumbers.Parse(value);

    private static System.IO.IOException UnverifiedImport() =>
        new(
            "Chưa xác minh được phản hồi CRM. " +
            "Yêu cầu nhập kho được giữ để thử lại.");

    /// <summary>
    /// The journal key is the import scope plus "/" and the numeric menu id, so each origin menu
    /// keeps its own pending action.
    /// </summary>
    private string WarehouseActionScope(
        long factory,
        CymeLio.Core.Navigation.MenuId origin) =>
        $"{ImportScope(factory)}/{(int)origin}";

    /// <summary>
    /// Create requests defer to RequireImportOwner. Other origins need a WPF session, an unblocked
    /// account, a session id equal to the one captured by the caller, a set database id, a matching
    /// scope, factory 1 or 5, one of three menus, and an Access.Can grant.
    /// </summary>
    private void RequireWarehouseOwner(
        long factory,
        string scope,
        Guid session,
        CymeLio.Core.Navigation.MenuId origin)
    {
        if (origin == CymeLio.Core.Navigation.MenuId.WorkImportCreate)
        {
            RequireImportOwner(factory, scope, session);

            return;
        }

        RequireAccount();

        if (_session.Platform !=
                CymeLio.Core.Navigation.AppPlatform.Wpf ||
            _session.AccountBlocked ||
            session == Guid.Empty ||
            session != _session.ServerSessionId ||
            _session.DatabaseId == Guid.Empty ||
            scope != ImportScope(factory) ||
            factory is not(1 or 5) ||
            origin is not(
                CymeLio.Core.Navigation.MenuId.WorkImportResults
                    or CymeLio.Core.Navigation.MenuId.WorkImportList
                    or CymeLio.Core.Navigation.MenuId.WorkImportChecking) ||
            !CymeLio.Application.Services.Access.Can(
                _session.User!,
                origin,
                CymeLio.Core.Navigation.AppPlatform.Wpf,
                factory))
        {
            throw new CymeLio.Core.Rules.PermissionException(
                "Phiên hoặc quyền nhập kho tại xưởng đã thay đổi.");
        }
    }

    public async Task<WorkImportReceiptDetails> ReadWorkImportReceiptAsync(
        long factoryId,
        long id,
        CymeLio.Core.Navigation.MenuId origin)
    {
        // Only the create and list menus may view receipts, and only for a positive id.
        if (origin is not(
                CymeLio.Core.Navigation.MenuId.WorkImportCreate
                    or CymeLio.Core.Navigation.MenuId.WorkImportList) ||
            id <= 0)
        {
            throw new System.IO.InvalidDataException(
                "Phạm vi xem phiếu không hợp lệ.");
        }

        // MapWarehouseReceipt rejects a reply whose id or factory differs from the one requested.
        return MapWarehouseReceipt(
            await ReadWarehouseAsync<WarehouseResultWire>(
                factoryId,
                $"receipts/{id}",
                origin).ConfigureAwait(false),
            factoryId,
            id);
    }

    public async Task<long?> ReadCurrentWorkImportIdAsync(long factoryId)
    {
        var row = await ReadWarehouseAsync<CurrentWarehouseReceipt>(
            factoryId,
            "pending",
            CymeLio.Core.Navigation.MenuId.WorkImportList)
            .ConfigureAwait(false);

        // HasPending must agree with a positive Id. Example: HasPending false with a null Id
        // returns null, HasPending true with a null Id throws, and Id 0 always throws.
        if (row.FactoryId != factoryId ||
            row.HasPending != (row.Id is > 0) ||
            row.Id is <= 0)
        {
            throw new System.IO.InvalidDataException(
                "Phản hồi phiếu đang chờ từ CRM không nhất quán.");
        }

        return row.Id;
    }

    public async Task<RemoteCall?> ReadPendingWorkImportActionAsync(
        long factoryId,
        CymeLio.Core.Navigation.MenuId origin)
    {
        // Scope and session are captured before waiting on the gate, so the owner checks compare
        // against the state at call time.
        var scope = ImportScope(factoryId);
        var session = _session.ServerSessionId;

        // ForceYielding makes the continuation run asynchronously even when the gate is free at
        // once.
        await _workImportGate.WaitAsync()
            .ConfigureAwait(ConfigureAwaitOptions.ForceYielding);

        try
        {
            RequireWarehouseOwner(factoryId, scope, session, origin);

            var call = await ImportJournal()
                .ReadAsync(WarehouseActionScope(factoryId, origin))
                .ConfigureAwait(false);

            // Checked again because the session can change while the journal read is awaited.
            RequireWarehouseOwner(factoryId, scope, session, origin);

            if (call is not null)
                ValidateWarehouseAction(call, factoryId, origin);

            return call;
        }
        finally
        {
            _workImportGate.Release();
        }
    }

    /// <summary>
    /// Each operation fixes which menu may send it and whether it targets an existing id and needs
    /// a reason. Only checking.create has Id 0, and it alone needs a non-blank source version. The
    /// others require an empty string. Confirm must carry valid lines, and the rest carry none.
    /// Returns the business date for checking the result.
    /// </summary>
    private DateOnly ValidateWarehouseAction(
        RemoteCall call,
        long factory,
        CymeLio.Core.Navigation.MenuId origin)
    {
        var valid = call.Operation switch
        {
            "workImport.confirm" => call.Id > 0 &&
                origin == CymeLio.Core.Navigation.MenuId.WorkImportList &&
                call.Reason is null,
            "workImport.delete" => call.Id > 0 &&
                origin is CymeLio.Core.Navigation.MenuId.WorkImportCreate or
                    CymeLio.Core.Navigation.MenuId.WorkImportList &&
                ValidReason(call.Reason),
            "workImportChecking.create" => call.Id == 0 &&
                origin == CymeLio.Core.Navigation.MenuId.WorkImportChecking &&
                call.Reason is null,
            "workImportChecking.delete" => call.Id > 0 &&
                origin == CymeLio.Core.Navigation.MenuId.WorkImportResults &&
                ValidReason(call.Reason),
            _ => false,
        };

        if (!valid ||
            call.RequestId == Guid.Empty ||
            call.DatabaseId != _session.DatabaseId ||
            call.FactoryId != factory ||
            call.Menu != origin ||
            call.WorkImport is not { Lines: { } lines } ||
            call.WorkImport.BusinessDate == default ||
            (call.Id == 0
                ? string.IsNullOrWhiteSpace(
                    call.WorkImport.ExpectedSourceVersion)
                : call.WorkImport.ExpectedSourceVersion != "") ||
            (call.Operation == "workImport.confirm"
                ? !ValidImportLines(lines)
                : lines.Length != 0))
        {
            throw new System.IO.InvalidDataException(
                "Yêu cầu kho không khớp thao tác đã xác nhận.");
        }

        return call.WorkImport!.BusinessDate;
    }

    /// <summary>
    /// A reason must be non-blank, at most 1000 characters, free of NUL, and have no leading or
    /// trailing whitespace, so " late" fails.
    /// </summary>
    private static bool ValidReason(string? reason) =>
        !string.IsNullOrWhiteSpace(reason) &&
        reason.Length <= 1000 &&
        !reason.Contains('\0') &&
        reason == reason.Trim();

    /// <summary>
    /// Checks the result row against the call, the validated business date, and the acting user.
    /// Depending on the operation, the actor must be the approver, creator or deleter.
    /// </summary>
    private static WorkImportActionResult MapWarehouseAction(
        RemoteCall call,
        ImportEnvelope<WarehouseResultWire> ack,
        DateOnly day,
        long? actor)
    {
        var row = ack.Result;

        // When call.Id is 0, as for checking.create, any positive returned id is accepted,
        // provided it equals the envelope target.
        if (row is null ||
            row.FactoryId != call.FactoryId ||
            row.BusinessDate != day ||
            row.Id <= 0 ||
            ack.TargetId != row.Id ||
            call.Id > 0 && row.Id != call.Id)
        {
            throw UnverifiedImport();
        }

        switch (call.Operation)
        {
            case "workImport.confirm":
            {
                var receipt = MapWarehouseReceipt(
                    row,
                    call.FactoryId,
                    call.Id);

                // A confirmation counts only if the receipt is approved, not deleted, and approved
                // by the actor. Its lines, reformatted to text, must match the intended lines.
                if (receipt.Status != 1 ||
                    receipt.Deleted ||
                    receipt.ApprovedByUserId != actor ||
                    call.WorkImport?.Lines is not { Length: > 0 } intent ||
                    !WorkImportInput.SameLines(
                        intent,
                        receipt.Lines.Select(line =>
                            new WorkImportLine(
                                line.WorkId,
                                WorkImportNumbers.Format(line.Number)))))
                {
                    throw UnverifiedImport();
                }

                return new(
                    row.Id,
                    receipt,
                    null);
            }
            case "workImportChecking.create":
            {
                // A new checking must be live, created by the actor, timestamped, and have a
                // non-blank code.
                if (row.IsDeleted != 0 ||
                    row.CreatedByUserId != actor ||
                    row.CreatedDateTime == default ||
                    string.IsNullOrWhiteSpace(row.Code))
                {
                    throw UnverifiedImport();
                }

                return new(
                    row.Id,
                    null,
                    new WorkImportReconciliationDetails(
                        row.Id,
                        row.FactoryId,
                        day,
                        row.Code,
                        row.CreatedByUserId,
                        row.CreatedByName ?? "",
                        row.CreatedDateTime,
                        MapImportRows(row.Result)));
            }
            // Covers both delete operations. The row must come back deleted, with the actor as the
            // deleter.
            default:
            {
                if (row.IsDeleted != 1 ||
                    row.DeletedByUserId != actor)
                {
                    throw UnverifiedImport();
                }

                return new(row.Id, null, null);
            }
        }
    }

    /// <summary>
    /// Status 0 must carry no approval fields. Status 1 must be undeleted and approved by a
    /// positive user other than the creator, with an approval time. Lines must be present, complete
    /// and unique by WorkId.
    /// </summary>
    private static WorkImportReceiptDetails MapWarehouseReceipt(
        WarehouseResultWire row,
        long factory,
        long id)
    {
        if (row.Id != id ||
            row.FactoryId != factory ||
            row.BusinessDate == default ||
            row.CreatedByUserId <= 0 ||
            row.CreatedDateTime == default ||
            row.Status is not(0 or 1) ||
            row.IsDeleted is not(0 or 1) ||
            row.Status == 0 &&
                (row.ApprovedByUserId is not null ||
                 row.ApprovedDateTime is not null) ||
            row.Status == 1 &&
                (row.IsDeleted != 0 ||
                 row.ApprovedByUserId is not > 0 ||
                 row.ApprovedByUserId == row.CreatedByUserId ||
                 row.ApprovedDateTime is null) ||
            row.Lines is not { Length: > 0 } lines ||
            lines.Any(l =>
                l is null ||
                l.WorkId <= 0 ||
                l.Code is null ||
                l.Name is null ||
                l.Number is null) ||
            lines.Select(l => l.WorkId).Distinct().Count() != lines.Length)
        {
            throw UnverifiedImport();
        }

        return new(
            row.Id,
            row.FactoryId,
            row.BusinessDate,
            row.CreatedByUserId,
            row.CreatedByName ?? "",
            row.CreatedDateTime,
            row.Status.Value,
            row.IsDeleted != 0,
            row.ApprovedByUserId,
            row.ApprovedByName,
            row.ApprovedDateTime,
            [.. lines.Select(l => new WorkImportReceiptLine(
                l.WorkId,
                l.Code,
                l.Name,
                WorkImportNumbers.Parse(l.Number)))]);
    }

    /// <summary>
    /// JsonRequired on Closed and HasPending makes deserialization fail when either is missing,
    /// instead of silently reading false.
    /// </summary>
    sealed record ImportAvailabilityWire(
        long FactoryId,
        DateOnly BusinessDate,
        string? SourceVersion,
        [property: JsonRequired] bool Closed,
        [property: JsonRequired] bool HasPending,
        long? PendingId,
        ImportRowWire[]? Rows);
}
