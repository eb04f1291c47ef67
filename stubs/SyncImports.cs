// Stands in for the company's sync server (not part of the program): warehouse import (work-import) reads and commands, by WorkImportService.
using System.Text.Json;
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;

namespace CymeLio.Stubs;

public sealed record ImportRow(long Id, string Code, string Name, string Number1, string Number2, string Result);
public sealed record ImportLine(long WorkId, string Code, string Name, string Number);
public sealed record ImportResult(long Id, long FactoryId, DateOnly BusinessDate, long CreatedByUserId, long? ApprovedByUserId, long? DeletedByUserId,
    string CreatedByName, string ApprovedByName, DateTimeOffset CreatedDateTime, DateTimeOffset? ApprovedDateTime, int Status, int IsDeleted,
    string Code, ImportLine[] Lines, ImportRow[] Result);
public sealed record ImportError(string Code, string Message);
public sealed record ImportEnvelope(string Operation, Guid RequestId, long TargetId, string Outcome, ImportResult? Result, ImportError? Error);

public sealed partial class SyncState
{
    /// <summary>The factory's receipts, lines and reconciliations (same objects as kept), over the state seen from that factory.</summary>
    private (WorkImportService Service, WorkImportState State) ImportsAt(AppState state, CurrentSession session)
    {
        var factory = session.ActiveFactoryId;
        if (factory is not (1 or 5)) throw new ValidationException("Chọn Xưởng 1 hoặc Xưởng 5.");
        var next = new Dictionary<string, long>
        {
            [nameof(WorkImport)] = AppState.NextId(Imports.Receipts),
            [nameof(WorkImportDetail)] = AppState.NextId(Imports.Details),
            [nameof(WorkImportChecking)] = AppState.NextId(Imports.Checkings)
        };
        var imports = new WorkImportState
        {
            Source = FactoryAppStore.Project(state, factory),
            Receipts = [.. Imports.Receipts.Where(r => r.FactoryId == factory)],
            Details = [.. Imports.Details.Where(d => d.FactoryId == factory)],
            Checkings = [.. Imports.Checkings.Where(c => c.FactoryId == factory)],
            Allocate = table => next[table]++
        };
        return (new WorkImportService(imports, session, Clock.Now), imports);
    }

    private static ImportRow Row(WorkImportDifference row) => new(row.Id, row.Code ?? "", row.Name ?? "",
        WorkImportNumbers.Format(row.Number1), WorkImportNumbers.Format(row.Number2), WorkImportNumbers.Format(row.Result));

    private static DateTimeOffset Vietnam(DateTime time) => new(DateTime.SpecifyKind(time, DateTimeKind.Unspecified), TimeSpan.FromHours(7));

    private static string NameOf(AppState state, long? id) => state.Users.FirstOrDefault(u => u.Id == id)?.FullName ?? "";

    private static ImportResult Wire(WorkImport receipt, WorkImportState imports) => new(receipt.Id, receipt.FactoryId, receipt.BusinessDate,
        receipt.CreatedByUserId, receipt.ApprovedByUserId, receipt.DeletedByUserId, NameOf(imports.Source, receipt.CreatedByUserId),
        NameOf(imports.Source, receipt.ApprovedByUserId), Vietnam(receipt.CreatedDateTime), receipt.ApprovedDateTime is { } approved ? Vietnam(approved) : null,
        receipt.Status, receipt.IsDeleted, $"NK-{receipt.BusinessDate:yyyyMMdd}-{receipt.Id}",
        [.. imports.Details.Where(d => d.WorkImportId == receipt.Id).OrderBy(d => d.WorkId)
            .Select(d => new ImportLine(d.WorkId, d.WorkCodeSnapshot ?? "", d.WorkNameSnapshot ?? "", WorkImportNumbers.Format(d.Number)))], []);

    private static ImportResult Wire(WorkImportChecking check, WorkImportState imports) => new(check.Id, check.FactoryId, check.BusinessDate,
        check.CreatedByUserId, null, check.DeletedByUserId, NameOf(imports.Source, check.CreatedByUserId), "", Vietnam(check.CreatedDateTime), null,
        0, check.IsDeleted, check.Code ?? "", [], [.. (check.Result ?? []).Select(Row)]);

    /// <summary>A work-import read: the caller signed in at the X-Factory-Id factory, and its imports over the state read for it, under the Gate.</summary>
    private Task<IResult> ImportReadAsync(HttpContext context, Func<CurrentSession, WorkImportService, WorkImportState, IResult> read)
    {
        var (caller, session) = SignedIn(context);
        return GatedAsync(() =>
        {
            var (service, imports) = ImportsAt(caller.State, session);
            return Task.FromResult(read(session, service, imports));
        });
    }

    /// <summary>availability (menu WorkImport) and preview (menu WorkImportChecking): rows, version and state of the day.</summary>
    public Task<IResult> ImportSnapshotAsync(HttpContext context, DateOnly date, MenuId menu) => ImportReadAsync(context, (session, service, imports) =>
    {
        service.Require(menu);
        var pending = imports.Receipts.FirstOrDefault(r => r.IsActive && r.Status == 0);
        return Results.Json(new
        {
            factoryId = session.ActiveFactoryId, businessDate = date, sourceVersion = service.Version(date),
            closed = imports.Checkings.Any(c => c.IsActive && c.BusinessDate == date), hasPending = pending is not null,
            pendingId = pending?.Id, rows = service.Compare(date).Select(Row)
        });
    });

    public Task<IResult> ImportPendingAsync(HttpContext context) => ImportReadAsync(context, (session, service, imports) =>
    {
        service.Require(MenuId.WorkImportList);
        var pending = imports.Receipts.FirstOrDefault(r => r.IsActive && r.Status == 0);
        return Results.Json(new { factoryId = session.ActiveFactoryId, hasPending = pending is not null, id = pending?.Id });
    });

    public Task<IResult> ImportReceiptAsync(HttpContext context, long id) =>
        ImportReadAsync(context, (_, service, imports) => Results.Json(Wire(service.Receipt(id), imports), JsonSerializerOptions.Web));

    /// <summary>workImport.create/createAll/confirm/delete and workImportChecking.create/delete, answered with the envelope the client checks.</summary>
    private async Task<string> ImportCommandAsync(CurrentSession session, RemoteCall call)
    {
        var (service, imports) = ImportsAt(await Store.ReadAsync(), session);
        ImportResult result;
        switch (call.Operation)
        {
            case "workImport.create" or "workImport.createAll":
                result = Wire(service.Create(Need(call.WorkImport), call.Operation == "workImport.createAll"), imports);
                break;
            case "workImport.confirm":
                result = Wire(service.Confirm(call.Id, call.WorkImport?.Lines), imports);
                break;
            case "workImport.delete":
                service.Delete(call.Id, call.Reason);
                result = Wire(imports.Receipts.Single(r => r.Id == call.Id), imports);
                break;
            case "workImportChecking.create":
                result = Wire(service.Check(Need(call.WorkImport).BusinessDate, call.WorkImport.ExpectedSourceVersion), imports);
                break;
            case "workImportChecking.delete":
                service.Reopen(call.Id, call.Reason);
                result = Wire(imports.Checkings.Single(c => c.Id == call.Id), imports);
                break;
            default: throw new ValidationException("Lệnh nhập kho không hợp lệ.");
        }
        Imports.Receipts.AddRange(imports.Receipts.Where(r => !Imports.Receipts.Contains(r)));
        Imports.Details.AddRange(imports.Details.Where(d => !Imports.Details.Contains(d)));
        Imports.Checkings.AddRange(imports.Checkings.Where(c => !Imports.Checkings.Contains(c)));
        return JsonSerializer.Serialize(new ImportEnvelope(call.Operation, call.RequestId, result.Id, "committed", result, null), JsonSerializerOptions.Web);
    }
}
