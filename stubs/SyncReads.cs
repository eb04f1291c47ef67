// Stands in for the company's sync server (not part of the program): reads, answered from the state for the caller's factory.
using CymeLio.Application;
using CymeLio.Application.Reporting;
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;
using CymeLio.Infrastructure.Storage;
using CymeLio.Infrastructure.Transport;

namespace CymeLio.Stubs;

public sealed partial class SyncState
{
    /// <summary>The caller, a session signed in as the caller at the X-Factory-Id factory, and the state seen from that factory.</summary>
    private static (Caller Caller, CurrentSession Session, AppState State) Scope(HttpContext context)
    {
        var (caller, session) = SignedIn(context);
        return (caller, session, Seen(caller, session));
    }

    /// <summary>The caller and a session signed in as the caller at the X-Factory-Id factory (no state projected).</summary>
    private static (Caller Caller, CurrentSession Session) SignedIn(HttpContext context)
    {
        var caller = Of(context);
        return (caller, SessionFor(caller, long.TryParse(context.Request.Headers["X-Factory-Id"], out var id) ? id : 0));
    }

    /// <summary>The caller's state seen from the session's factory (Project refuses an inactive factory with 403).</summary>
    private static AppState Seen(Caller caller, CurrentSession session) =>
        session.FactoryId > 0 ? FactoryAppStore.Project(caller.State, session.FactoryId) : caller.State;

    private static CurrentSession SessionFor(Caller caller, long factory)
    {
        if (factory is not (0 or 1 or 5)) throw new ValidationException("Xưởng không hợp lệ.");
        if (factory > 0 && !caller.User.FactoryGrants.Any(g => g.FactoryId == factory))
            throw new PermissionException("Bạn không có quyền tại xưởng này.");
        var session = new CurrentSession(caller.Session.Platform) { FactoryId = factory };
        session.SignIn(caller.User);
        session.ServerSessionId = caller.Session.Id;
        return session;
    }

    private static AppState Shown(AppState state)
    {
        state.Users = [.. state.Users.Select(u => u with { Password = "" })];
        state.PendingAudit = [];
        state.AttendanceTraces = [];
        return state;
    }

    private static IResult Json(AppState state) => Results.Json(Shown(state), AppJsonContext.Default.AppState);

    public IResult Snapshot(HttpContext context, string? scope)
    {
        var (_, session, state) = Scope(context);
        Access.Require(state, session);
        return Json(scope == "account"
            ? new AppState { DatabaseId = state.DatabaseId, Factories = state.Factories, Users = state.Users, UserTypes = state.UserTypes }
            : state);
    }

    private static MenuId AttendanceMenu(AppState state, CurrentSession session, int menu)
    {
        if (!MenuCatalog.IsAttendance((MenuId)menu)) throw new ValidationException("Bộ phận chấm công không hợp lệ.");
        Access.Require(state, session, (MenuId)menu);
        return (MenuId)menu;
    }

    /// <summary>The receipts of the menu's department in the given rows, their lines and group headers, and the other members of their groups.</summary>
    private static AppState Slice(AppState state, MenuId menu, AppUser user, Func<WorkData, bool> pick)
    {
        var parts = state.Parts.Where(p => p.DepartmentCode == MenuCatalog.Get(menu).PartCode).Select(p => p.Id).ToHashSet();
        var rows = state.WorkData.Where(r => r.IsActive && parts.Contains(r.PartId) && pick(r)).ToList();
        var ids = rows.Select(r => r.Id).ToHashSet();
        var groups = rows.Select(r => r.WorkGroupDataId).Where(g => g > 0).ToHashSet();
        state.AttendanceHistory = new([.. state.WorkData.Where(r => r.IsActive && groups.Contains(r.WorkGroupDataId) && !ids.Contains(r.Id))])
            { PermissionStamp = Access.PermissionStamp(user) };
        state.WorkData = rows;
        state.WorkGroupData = [.. state.WorkGroupData.Where(g => groups.Contains(g.Id))];
        state.WorkDataDetails = [.. state.WorkDataDetails.Where(d => ids.Contains(d.WorkDataId))];
        return state;
    }

    public IResult Attendance(HttpContext context, int menu, DateOnly from, DateOnly to)
    {
        var (caller, session, state) = Scope(context);
        var id = AttendanceMenu(state, session, menu);
        return Json(Slice(state, id, caller.User, r => r.AttendanceDate() >= from && r.AttendanceDate() <= to));
    }

    public IResult Receipt(HttpContext context, int menu, long id)
    {
        var (caller, session, state) = Scope(context);
        var group = state.WorkData.FirstOrDefault(r => r.Id == id)?.WorkGroupDataId ?? 0;
        var answer = Shown(Slice(state, AttendanceMenu(state, session, menu), caller.User, r => r.Id == id || group > 0 && r.WorkGroupDataId == group));
        lock (Audit.Traces) answer.AttendanceTraces = [.. Audit.Traces.Values.Where(t => t.Receipts.Any(r => r.Id == id))];
        return Results.Json(answer, AppJsonContext.Default.AppState);
    }

    /// <summary>The day's output, computed by the project's DailyProduction from the whole state (it filters the factory itself).</summary>
    public IResult Production(HttpContext context, int menu, DateOnly day, bool? combineFactories)
    {
        var (caller, session, state) = Scope(context);
        var id = AttendanceMenu(state, session, menu);
        var combined = combineFactories == true && session.ActiveFactoryId == 0;
        if (combined && !DailyProduction.CanReadBoth(caller.User, id, session.Platform))
            throw new PermissionException("Bạn không có quyền xem sản lượng ở cả hai xưởng.");
        var report = combined
            ? DailyProduction.BuildCombined(caller.State, id, day, Clock.Now)
            : DailyProduction.Build(caller.State, id, session.ActiveFactoryId, day, Clock.Now);
        using var workbook = new MemoryStream();
        ExcelWorkbook.Write(workbook, report.ToExcel());
        return Results.Json(new DailyProductionResponse(DatabaseId, report, workbook.ToArray()));
    }

    /// <summary>The catalog an attendance entry needs at one factory (no receipts).</summary>
    public IResult Entry(HttpContext context, int menu)
    {
        var (_, session, state) = Scope(context);
        if (session.ActiveFactoryId is not (1 or 5)) throw new ValidationException("Chọn Xưởng 1 hoặc Xưởng 5 để chấm công.");
        AttendanceMenu(state, session, menu);
        Access.RequireAction(state, session, ActionPermission.CreateWpfAttendance);
        (state.WorkData, state.WorkDataDetails, state.WorkGroupData) = ([], [], []);
        return Json(state);
    }

    public IResult ProductLotList(HttpContext context)
    {
        var (caller, session, state) = Scope(context);
        var lots = state.Serials.Where(s => s.IsActive && s.ProductionLotDate is not null && ProductLots.CanView(caller.User, session.Platform, s.FactoryId)).ToArray();
        return Results.Json(new ProductLotDirectory(DatabaseId, lots), RemoteJson.Default.ProductLotDirectory);
    }

    /// <summary>The worker's version (WorkerService.VersionOf) that workers.transfer will require, and the departments at the target factory.</summary>
    public IResult TransferPreview(HttpContext context, long workerId, long targetFactoryId)
    {
        var (caller, session, state) = Scope(context);
        WorkerService.RequireChangeAccess(state, session, false);
        var worker = state.Workers.FirstOrDefault(w => w.Id == workerId && w.IsActive && w.FactoryId == session.ActiveFactoryId)
            ?? throw new ValidationException("Không tìm thấy công nhân.");
        if (targetFactoryId is not (1 or 5) || targetFactoryId == worker.FactoryId) throw new ValidationException("Chọn xưởng đến khác xưởng hiện tại.");
        return Results.Json(new WorkerTransferPreview(worker.Id, worker.FactoryId, targetFactoryId, WorkerService.VersionOf(worker),
            [.. caller.State.Parts.Where(p => p.FactoryId == targetFactoryId)]));
    }
}
