// Stands in for the company's sync server (not part of the program): commands, carried out by the project's services in local mode.
using System.Text.Json;
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;
using CymeLio.Infrastructure.Storage;
using CymeLio.Infrastructure.Transport;

namespace CymeLio.Stubs;

public sealed partial class SyncState
{
    private const string RequestHeader = "X-CymeLio-Request-Id", AttendanceOutcome = "X-CymeLio-Attendance-Outcome", ImportOutcome = "X-CymeLio-WorkImport-Outcome";

    /// <summary>POST api/sync/commands: one RemoteCall; a request id seen before gets the answer it got the first time.</summary>
    public async Task<IResult> CommandAsync(HttpContext context)
    {
        var caller = Of(context);
        var call = await context.Request.ReadFromJsonAsync(RemoteJson.Default.RemoteCall) ?? throw new JsonException();
        await Gate.WaitAsync();
        try
        {
            if (Answers.TryGetValue(call.RequestId, out var seen)) return seen;
            var answer = await RunAsync(caller, call);
            Answers[call.RequestId] = answer;
            return answer;
        }
        finally { Gate.Release(); }
    }

    private static string? OutcomeHeader(string operation) => operation switch
    {
        "attendance.save" or "groups.member.working" or "attendance.delete" or "attendance.group.delete"
            or "attendance.date.update" or "attendance.group.date.update" => AttendanceOutcome,
        _ when operation.StartsWith("product-lots.", StringComparison.Ordinal) => ProductLots.OutcomeHeader,
        _ when operation.StartsWith("workImport", StringComparison.Ordinal) => ImportOutcome,
        _ => null
    };

    private async Task<Answer> RunAsync(Caller caller, RemoteCall call)
    {
        var outcome = OutcomeHeader(call.Operation);
        var echo = (RequestHeader, call.RequestId.ToString("D"));
        try
        {
            if (call.DatabaseId != DatabaseId) throw new DataConflictException(DatabaseRecreated);
            var session = SessionFor(caller, call.FactoryId);
            session.BeginAction(call.Operation, true, call.RequestId.ToString("N"));
            var body = await ExecuteAsync(session, call, outcome);
            return new(200, body, outcome is null ? [echo] : [echo, (outcome, "committed")]);
        }
        catch (Exception error) when (error is ValidationException or PermissionException)
        {
            if (error is PermissionException) return Answer.Refuse(403, error.Message, echo);
            var status = error is DataConflictException ? 409 : 400;
            List<(string, string)> headers = [echo];
            if (outcome is not null) headers.Add((outcome, "rejected"));
            if (((ValidationException)error).Field is { } field) headers.Add(("X-CymeLio-Field", field));
            if (call.Operation == "workers.transfer")
                headers.AddRange([("X-Worker-Transfer-Outcome", "rejected"), ("X-Worker-Transfer-Request", call.RequestId.ToString("D"))]);
            // The strict attendance, group-member and product-lot paths read a JSON string; work import reads its envelope.
            var body = outcome == ImportOutcome
                ? JsonSerializer.Serialize(new ImportEnvelope(call.Operation, call.RequestId, call.Id, "rejected", null,
                    new(error.Message.Split(':') is [var code, _, ..] && code.All(c => char.IsUpper(c) || c == '_') ? code : "REJECTED", error.Message)), JsonSerializerOptions.Web)
                : call.Operation is "attendance.save" or "groups.member.working" || outcome == ProductLots.OutcomeHeader
                    ? JsonSerializer.Serialize(error.Message)
                    : JsonSerializer.Serialize(new { message = error.Message });
            return new(status, body, [.. headers]);
        }
    }

    private async Task<string> ExecuteAsync(CurrentSession session, RemoteCall call, string? outcome)
    {
        if (outcome == ImportOutcome) return await ImportCommandAsync(session, call);
        var (store, clock, audit) = (Store, Clock, Audit);
        var group = call.Operation.Contains(".group.", StringComparison.Ordinal);
        RemoteReply reply = call.Operation switch
        {
            "attendance.save" => new() { Attendance = await new AttendanceService(store, session, clock, audit, audit).SaveAsync(Need(call.Attendance)) },
            "attendance.delete" or "attendance.group.delete" => new() { Ids = [.. (await DeleteAttendanceAsync(session, call, group)).Order()] },
            "attendance.date.update" or "attendance.group.date.update" => new()
            {
                AttendanceDate = await new AttendanceHistoryService(store, session, clock, audit, audit)
                    .EditDateAsync(call.Menu, call.Id, Need(call.AttendanceDateChange), call.RequestId, group)
            },
            "reports.delete" or "reports.group.delete" => new() { Count = await new ReportService(store, session, clock, audit, audit).DeleteAsync(call.Id, group) },
            "groups.save" => new() { Id = await new GroupService(store, session, clock, audit, audit).SaveAsync(Need(call.Group), call.Ids) },
            "groups.pause" => new() { Count = await new GroupService(store, session, clock, audit, audit).PauseAsync(call.Id, call.Ids) },
            "groups.member.working" => new()
            {
                GroupState = await new GroupService(store, session, clock, audit, audit).SetMemberWorkingAsync(call.Id,
                    call.Ids is [var worker] ? worker : throw new ValidationException("Chọn một công nhân."), Need(call.IsWorking), call.ExpectedPauseUntil)
            },
            "users.save" => Reply(await new UserService(store, session, clock, audit, audit, Passwords).SaveWithResultAsync(Need(call.User), call.Password)),
            "users.permissions" => Reply(await new UserService(store, session, clock, audit, audit, Passwords)
                .SavePermissionsWithResultAsync(call.Id, call.Permissions, call.Area, call.EditablePermissions)),
            "users.password.change" => await ChangePasswordAsync(session, call),
            "catalog.save" => Reply(await new CatalogService(store, session, clock, audit, audit).SaveWithResultAsync(Need(call.Catalog))),
            "catalog.delete" => Reply(await new CatalogService(store, session, clock, audit, audit).DeleteWorkWithResultAsync(call.Id)),
            "catalog.move" => Reply(await MoveWorkAsync(session, call)),
            "workers.save" or "workers.save.checked" => Reply(await new WorkerService(store, session, clock, audit, audit).SaveWithResultAsync(
                Need(call.Worker), call.Ids, call.Operation == "workers.save.checked" ? call.ExpectedWorkerVersion ?? "" : null)),
            "workers.delete" => Reply(await new WorkerService(store, session, clock, audit, audit).DeleteWithResultAsync(call.Id)),
            "workers.parts" => new() { Id = await new WorkerService(store, session, clock, audit, audit).SaveDepartmentsAsync(call.Id, call.Ids) },
            "workers.transfer" => Reply(await TransferWorkerAsync(session, call)),
            ProductLots.Create or ProductLots.Edit or ProductLots.Delete => new() { ProductLot = await ChangeLotAsync(session, call) },
            _ => throw new ValidationException("Lệnh không được hỗ trợ: " + call.Operation)
        };
        return JsonSerializer.Serialize(reply, RemoteJson.Default.RemoteReply);
    }

    private static T Need<T>(T? value) where T : class => value ?? throw new ValidationException("Yêu cầu thiếu nội dung.");
    private static T Need<T>(T? value) where T : struct => value ?? throw new ValidationException("Yêu cầu thiếu nội dung.");
    private static RemoteReply Reply(AppUser user) => new() { Id = user.Id, Count = user.DelegateIds.Length, User = user };
    private static RemoteReply Reply(CatalogSaveResult saved) => new() { Id = saved.Item.Id, Catalog = saved };
    private static RemoteReply Reply(WorkerSaveResult saved) => new() { Id = saved.Worker.Id, Worker = saved };

    /// <summary>When the client names the receipts it expects, they must be the ones the deletion takes (tried first on a copy of the state).</summary>
    private async Task<long[]> DeleteAttendanceAsync(CurrentSession session, RemoteCall call, bool group)
    {
        AttendanceHistoryService On(IAppStore store, StubAudit audit) => new(store, session, Clock, audit, audit); // the trial keeps no traces
        if (call.Ids.Length > 0 && !(await On(new MemoryAppStore(await Store.ReadAsync(), Clock), new()).DeleteWithResultAsync(call.Menu, call.Id, group))
                .Order().SequenceEqual(call.Ids))
            throw new DataConflictException("Danh sách phiếu đã thay đổi. Hãy tải lại trước khi xóa.");
        return await On(Store, Audit).DeleteWithResultAsync(call.Menu, call.Id, group);
    }

    private async Task<RemoteReply> ChangePasswordAsync(CurrentSession session, RemoteCall call)
    {
        if (call.Id != session.User!.Id) throw new PermissionException("Chỉ đổi được mật khẩu của chính mình.");
        await new AccountService(Store, Passwords, session, Clock, Audit, Audit).ChangePasswordAsync(call.CurrentPassword ?? "", call.Password ?? "");
        return new() { Id = call.Id };
    }

    /// <summary>catalog.move has no local mode: archive the product at the source factory and create it at the target.</summary>
    private Task<CatalogSaveResult> MoveWorkAsync(CurrentSession session, RemoteCall call) => Store.UpdateAsync(state =>
    {
        var input = Need(call.Catalog);
        CatalogService.RequireMoveAccess(state, session, input, call.TargetFactoryId);
        var source = state.Works.FirstOrDefault(w => w.Id == input.Id && w.FactoryId == input.FactoryId && w.IsActive && w.ReplacedById is null)
            ?? throw new ValidationException("Không tìm thấy sản phẩm.");
        var part = state.Parts.FirstOrDefault(p => p.Id == input.PartId) ?? throw new ValidationException("Chọn bộ phận đang sử dụng tại xưởng đã chọn.", "SelectedPart");
        var item = CatalogService.PrepareWork(input with { Id = 0, FactoryId = call.TargetFactoryId }, null, part, state.Works);
        item.Id = state.AllocateId(state.Works);
        state.Works.Add(item);
        (source.IsDeleted, source.ReplacedById) = (1, item.Id);
        return new CatalogSaveResult(CatalogService.ToInput(item)) { Archived = source with { } };
    });

    /// <summary>workers.transfer has no local mode: move the worker, at the version the preview gave, to departments of the target
    /// factory; a membership keeps it known at the source factory, where its attendance stays.</summary>
    private Task<WorkerSaveResult> TransferWorkerAsync(CurrentSession session, RemoteCall call) => Store.UpdateAsync(state =>
    {
        var (from, to) = (session.ActiveFactoryId, call.TargetFactoryId);
        if (from is not (1 or 5) || to is not (1 or 5) || from == to) throw new ValidationException("Chọn xưởng đến khác xưởng hiện tại.");
        WorkerService.RequireChangeAccess(state, session, false);
        if (!Access.Can(session.User!, MenuId.Workers, session.Platform, to) || !Access.CanPerform(session.User!, ActionPermission.EditWorker, session.Platform, to))
            throw new PermissionException("Bạn không có quyền sửa công nhân tại xưởng đến.");
        var worker = state.Workers.FirstOrDefault(w => w.Id == call.Id && w.IsActive && w.FactoryId == from) ?? throw new ValidationException("Không tìm thấy công nhân.");
        if (call.ExpectedWorkerVersion != WorkerService.VersionOf(worker))
            throw new DataConflictException("Hồ sơ công nhân đã thay đổi. Hãy tải lại trước khi chuyển xưởng.");
        if (call.Ids is not { Length: 1 or 2 } || call.Ids.Distinct().Count() != call.Ids.Length ||
            !call.Ids.All(id => state.Parts.Any(p => p.Id == id && p.FactoryId == to && p.IsActive)))
            throw new ValidationException("Chọn bộ phận đang sử dụng tại xưởng đến.");
        if (!state.WorkerFactoryMemberships.Any(m => m.WorkerId == worker.Id && m.FactoryId == from))
            state.WorkerFactoryMemberships.Add(new WorkerFactoryMembership { Id = state.AllocateId(state.WorkerFactoryMemberships), FactoryId = from, WorkerId = worker.Id });
        (worker.FactoryId, worker.PartId, worker.SubPartId, worker.UpdatedDateTime) = (to, call.Ids[0], call.Ids.ElementAtOrDefault(1), Clock.Now);
        return new WorkerSaveResult(worker with { });
    });

    /// <summary>Product lots have rules (ProductLots) but no service: create, edit or delete the lot (a Serial with a production date).</summary>
    private Task<Serial> ChangeLotAsync(CurrentSession session, RemoteCall call) => Store.UpdateAsync(state =>
    {
        var factory = session.ActiveFactoryId;
        if (!ProductLots.CanChange(Access.Require(state, session), session.Platform, factory, call.Operation))
            throw new PermissionException("Bạn không có quyền thao tác lô sản phẩm tại xưởng này.");
        var change = Need(call.ProductLot);
        var lot = call.Operation == ProductLots.Create ? null
            : state.Serials.FirstOrDefault(s => s.Id == call.Id && s.FactoryId == factory && s.IsActive && s.ProductionLotDate is not null)
              ?? throw new ValidationException("Không tìm thấy lô sản phẩm.");
        if (lot is not null && (change.Expected is not { } expected || (expected.Code, expected.Name, expected.Note ?? "") != (lot.Code, lot.Name, lot.Note ?? "")))
            throw new DataConflictException("Lô sản phẩm đã thay đổi. Hãy tải lại danh sách.");
        if (call.Operation == ProductLots.Delete)
        {
            lot!.IsDeleted = 1;
            return lot with { };
        }
        var valid = ProductLots.Validate(change, lot);
        if (state.Serials.Any(s => s.Id != call.Id && s.FactoryId == factory && s.IsActive && string.Equals(s.Code, valid.Code, StringComparison.OrdinalIgnoreCase)))
            throw new ValidationException("Mã lô đã tồn tại.", nameof(valid.Code));
        if (lot is null)
            state.Serials.Add(lot = new Serial
            {
                Id = state.AllocateId(state.Serials), FactoryId = factory,
                CreatedDateTime = DateTimeOffset.UtcNow, ProductionLotDate = DateOnly.FromDateTime(Clock.Now)
            });
        (lot.Code, lot.Name, lot.Note) = (valid.Code, valid.Name, valid.Note ?? "");
        return lot with { Note = valid.Note };
    });
}
