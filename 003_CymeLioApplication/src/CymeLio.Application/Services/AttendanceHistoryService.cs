/*
 * Serves attendance receipt history: loading a department's receipts, opening one receipt, moving
 * receipts or a whole group to another date, deleting them, and reading daily production figures.
 * Each operation first checks which optional interfaces the store implements. A remote store gets
 * a RemoteCall, and specialised stores do the date, delete or scoped-read work themselves.
 * Otherwise the service loads the app state and changes it in a callback passed to ChangeAsync.
 * WPF sessions add their own limits: a date window starting on the first day of the previous
 * month, kept delete requests that can be resubmitted, and traces shown only to admins.
 */
using System.Text.Json;
using CymeLio.Application.Reporting;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;

namespace CymeLio.Application.Services;

public sealed class AttendanceHistoryService(IAppStore store, CurrentSession session, IVietnamClock clock, IAuditWriter audit, IDeviceContextProvider device) : ServiceBase(store, session, clock, audit, device)
{
    /// <summary>
    /// These operation names are sent as the RemoteCall operation on remote paths, and the
    /// single-receipt ones are also passed to ChangeAsync locally; byGroup chooses the group
    /// variant.
    /// </summary>
    public const string EditDateOperation = "attendance.date.update";
    public const string EditGroupDateOperation = "attendance.group.date.update";
    public const string DeleteOperation = "attendance.delete";
    public const string DeleteGroupOperation = "attendance.group.delete";

    /// <summary>
    /// A pending request exists only on WPF when the store keeps delete requests; in every other
    /// case this returns a completed task holding null.
    /// </summary>
    public Task<RemoteCall?> PendingDeleteAsync(MenuId menu) => Store is IAttendanceDeleteStore keeper
        && keeper.KeepsAttendanceDeleteRequests && Session.Platform == AppPlatform.Wpf
        ? keeper.PendingAttendanceDeleteAsync(menu)
        : Task.FromResult<RemoteCall?>(null);

    /// <summary>
    /// Uses the same three conditions as PendingDeleteAsync, but throws a ValidationException
    /// instead of returning nothing when they fail.
    /// </summary>
    public Task<long[]> RetryDeleteAsync(RemoteCall request)
    {
        if (Store is not IAttendanceDeleteStore keeper || !keeper.KeepsAttendanceDeleteRequests
            || Session.Platform != AppPlatform.Wpf)
            throw new Core.Rules.ValidationException("Không có yêu cầu xóa chấm công để xác minh.");
        return keeper.SubmitAttendanceDeleteAsync(request);
    }

    /// <summary>
    /// Takes the first day of today's month and steps back one month, so any day in March gives 1
    /// February of the same year and any day in January gives 1 December of the previous year.
    /// </summary>
    public static DateOnly FirstEditableWpfDate(DateOnly today) => new DateOnly(today.Year, today.Month, 1).AddMonths(-1);

    /// <summary>
    /// Both ends are inclusive, and dates later than today are rejected.
    /// </summary>
    public static void ValidateWpfDate(DateOnly date, DateOnly today)
    {
        var first = FirstEditableWpfDate(today);
        if (date < first || date > today)
            throw new Core.Rules.ValidationException($"Chọn ngày chấm công từ {first:dd/MM/yyyy} đến {today:dd/MM/yyyy}.");
    }

    /// <summary>
    /// With byGroup the id is a group id; otherwise it is a receipt id.
    /// </summary>
    public Task<RemoteCall?> PendingDateAsync(long id, bool byGroup = false) =>
        Store is IAttendanceDateStore keeper ? keeper.PendingAttendanceDateAsync(id, byGroup) : Task.FromResult<RemoteCall?>(null);

    public Task<AttendanceDateResult> EditDateAsync(MenuId menu, long id, AttendanceDateChange input, Guid requestId, bool byGroup = false)
    {
        if (Store is IRemoteAppStore remote)
        {
            // The date store submits the call itself; other remote stores invoke it directly, and
            // EditRemoteAsync checks that a saved date came back.
            var call = new RemoteCall(byGroup ? EditGroupDateOperation : EditDateOperation) { Menu = menu, Id = id, AttendanceDateChange = input, RequestId = requestId };
            return Store is IAttendanceDateStore keeper ? keeper.SubmitAttendanceDateAsync(call) : EditRemoteAsync(remote, call);
        }
        // Local checks need a positive id, a non-default date with year at most 9998, and a
        // non-empty expected receipt list with no null rows.
        Require(id > 0 && input.Date != default && input.Date.Year <= 9998 && input.ExpectedReceipts is { Length: > 0 }
            && input.ExpectedReceipts.All(r => r is not null), "Ngày chấm công hoặc thông tin phiếu không hợp lệ.");
        // Reports is accepted only on WPF, and for it the part check below is skipped because
        // partId stays 0.
        Require(MenuCatalog.IsAttendance(menu) || menu == MenuId.Reports && Session.Platform == AppPlatform.Wpf, "Bộ phận không hợp lệ.");
        // Besides the callback, the JSON of the input and the entity name and id (group or
        // receipt, chosen by byGroup) are passed to ChangeAsync.
        return ChangeAsync(menu, EditDateOperation, "Sửa ngày chấm công", (state, _) =>
        {
            Access.RequireAction(state, Session, ActionPermission.EditAttendanceDate);
            if (Session.Platform == AppPlatform.Wpf) ValidateWpfDate(input.Date, DateOnly.FromDateTime(Clock.Now));
            var partId = menu == MenuId.Reports ? 0 : PartId(state, menu);
            // Receipts are ordered by Id so they can be compared row by row with the expected
            // list, which is sorted the same way.
            var receipts = state.WorkData.Where(r => r.IsActive && (byGroup ? r.WorkGroupDataId == id : r.Id == id)).OrderBy(r => r.Id).ToArray();
            var group = byGroup ? state.WorkGroupData.SingleOrDefault(g => g.Id == id && g.IsActive) : null;
            // Every selected receipt must share one part and one factory, and so must every row of
            // the first receipt's group, inactive rows included. A group, when present, must be in
            // that factory too.
            Require(receipts.Length > 0 && (byGroup ? group is not null : true) && (menu == MenuId.Reports || partId > 0 && receipts.All(r => r.PartId == partId))
                && receipts.All(r => r.PartId == receipts[0].PartId && r.FactoryId == receipts[0].FactoryId)
                && (receipts[0].WorkGroupDataId == 0 || state.WorkData.Where(r => r.WorkGroupDataId == receipts[0].WorkGroupDataId).All(r => r.PartId == receipts[0].PartId && r.FactoryId == receipts[0].FactoryId)) && (group is null || group.FactoryId == receipts[0].FactoryId), "Không tìm thấy phiếu chấm công trong bộ phận này.");
            // This is an optimistic check: without byGroup, group is null, so ExpectedGroupDate
            // must also be null. The (Id, date) pairs must match the caller's list exactly, in
            // both length and order.
            if (group?.AttendanceDate() != input.ExpectedGroupDate || !receipts.Select(r => new AttendanceDateRow(r.Id, r.AttendanceDate())).SequenceEqual(input.ExpectedReceipts.OrderBy(r => r.Id)))
                throw new DataConflictException("Ngày hoặc danh sách phiếu đã thay đổi. Hãy tải lại trước khi sửa.");
            // This lock check has no IsActive filter, so an inactive locked row with the same id
            // or group still blocks the edit.
            Require(!state.WorkData.Any(r => (byGroup ? r.WorkGroupDataId == id : r.Id == id) && r.IsLockedForPayroll()),
                "Phiếu đã khóa theo trạng thái lương. Không thể sửa ngày.");
            // An edit fails when no receipt and no group date would change.
            Require(receipts.Any(r => r.AttendanceDate() != input.Date) || group is not null && group.AttendanceDate() != input.Date, "Ngày chấm công đã là ngày được chọn.");
            if (group is not null) group.Date = input.Date;
            foreach (var receipt in receipts) receipt.Date = input.Date;
            return new AttendanceDateResult(input.Date, receipts.Select(r => r.Id).ToArray(), group?.Id ?? 0);
        }, JsonSerializer.Serialize(input), byGroup ? nameof(Core.Models.WorkGroupData) : nameof(Core.Models.WorkData), id);
    }

    /// <summary>
    /// A response without an AttendanceDate is treated as a conflict rather than as success.
    /// </summary>
    private static async Task<AttendanceDateResult> EditRemoteAsync(IRemoteAppStore remote, RemoteCall call) =>
        (await remote.InvokeAsync(call)).AttendanceDate ?? throw new DataConflictException("Chưa xác minh được ngày chấm công đã lưu.");

    /// <summary>
    /// Applies only to factory 1 on a local store with an empty database id and a user with no
    /// factory grants; with no user, the grant check is false.
    /// </summary>
    private bool LegacyProductionScope(long factory) =>
        factory == 1 && Store is not IRemoteAppStore && Session.DatabaseId == Guid.Empty && Session.User?.FactoryGrants.Length == 0;

    /// <summary>
    /// Factory 0 means both factories combined; otherwise only factories 1 and 5 are accepted.
    /// Under the legacy scope, permission is checked with no factory id.
    /// </summary>
    public bool CanReadProduction(MenuId menu, long factory) =>
        MenuCatalog.IsAttendance(menu) && (factory == 0
            ? DailyProduction.CanReadBoth(Session.User, menu, Session.Platform)
            : factory is 1 or 5 && MenuCatalog.SupportsFactory(menu, factory)
                && Access.Can(Session.User, menu, Session.Platform, LegacyProductionScope(factory) ? default(long?) : factory));

    public async Task<DailyProduction> ProductionAsync(MenuId menu, long factory, DateOnly day)
    {
        if (!CanReadProduction(menu, factory)) throw new Core.Rules.PermissionException("Bạn không có quyền xem sản lượng của bộ phận này.");
        // The factory scope stays in force until the method returns, and the legacy scope uses 0
        // instead of 1.
        using var scope = Session.UseFactory(LegacyProductionScope(factory) ? 0 : factory);
        if (Store is IDailyProductionStore production) return await production.ReadProductionAsync(menu, day);
        var state = await LoadAsync(menu);
        if (factory != 0) return DailyProduction.Build(state, menu, factory, day, Clock.Now);
        // When the state lists factories, both 1 and 5 must be active; an empty factory list skips
        // that count.
        if (!DailyProduction.CanReadBoth(Access.Require(state, Session, menu), menu, Session.Platform)
            || state.Factories.Count > 0 && state.Factories.Count(f => f.IsActived && f.Id is 1 or 5) != 2)
            throw new Core.Rules.PermissionException("Bạn không có quyền xem sản lượng ở cả hai xưởng.");
        // The clock is read once, before the background build, so the combined figures use a
        // single point in time.
        var asOf = Clock.Now;
        return await Task.Run(() => DailyProduction.BuildCombined(state, menu, day, asOf));
    }

    public bool UsesScopedReads => Store is IAttendanceReadStore;
    /// <summary>
    /// With a scoped-read store, WPF reads include details; stores without scoped reads load the
    /// whole department through LoadAsync.
    /// </summary>
    public Task<Core.Models.AppState> LoadRangeAsync(MenuId menu, DateOnly from, DateOnly to) =>
        Store is IAttendanceReadStore keeper
            ? Session.Platform == AppPlatform.Wpf ? keeper.ReadAttendanceWithDetailsAsync(menu, from, to) : keeper.ReadAttendanceAsync(menu, from, to)
            : LoadAsync(menu);

    /// <summary>
    /// Reuses an already loaded snapshot. It first rejects the snapshot if the session's database
    /// changed, then checks access again against it.
    /// </summary>
    public async Task<Core.Models.WorkData> DetailFromHistoryAsync(MenuId menu, Core.Models.AppState snapshot, long id, CancellationToken cancellation = default, Action<Func<Task>>? observations = null)
    {
        if (snapshot.DatabaseId != Session.DatabaseId) throw new DataConflictException("Nguồn dữ liệu chấm công đã thay đổi. Hãy làm mới danh sách.");
        var actor = Access.Require(snapshot, Session, menu);
        if (!CanUseHistory(actor)) throw new Core.Rules.PermissionException("Quyền xem chấm công đã thay đổi. Hãy làm mới danh sách.");
        var record = FindReceipt(snapshot, menu, id);
        // Cancellation is checked before and after the view is recorded, so a call cancelled
        // afterwards returns no record even though the view was already logged.
        cancellation.ThrowIfCancellationRequested();
        await RecordAuthorizedViewAsync("attendance", id, "Xem chấm công #" + id, true, observations);
        cancellation.ThrowIfCancellationRequested();
        return record;
    }

    /// <summary>
    /// False when there is no user or the store does not support scoped attendance reads.
    /// </summary>
    public bool CanUseHistory(Core.Models.AppUser? actor) => actor is not null && Store is IAttendanceReadStore store && store.CanUseAttendanceHistory(actor);

    public Task<Core.Models.AppState> LoadAsync(MenuId menu)
    {
        Require(MenuCatalog.IsAttendance(menu), "Chọn bộ phận chấm công hợp lệ.");
        return ReadAsync(menu);
    }

    /// <summary>
    /// Finds the part whose department code matches the menu's PartCode, or returns 0 when none
    /// matches.
    /// </summary>
    public static long PartId(Core.Models.AppState state, MenuId menu)
    {
        var code = MenuCatalog.Get(menu).PartCode;
        return state.Parts.FirstOrDefault(part => part.DepartmentCode == code)?.Id ?? 0;
    }

    /// <summary>
    /// Returns the number of receipt ids that were affected.
    /// </summary>
    public async Task<int> DeleteAsync(MenuId menu, long id) => (await DeleteWithResultAsync(menu, id)).Length;

    public Task<long[]> DeleteWithResultAsync(MenuId menu, long id, bool byGroup = false, long[]? expectedReceiptIds = null)
    {
        // A kept request is used only when the caller supplies the receipt ids it expects to
        // delete, so the store can check them.
        if (expectedReceiptIds is { Length: > 0 } && Store is IAttendanceDeleteStore keeper
            && keeper.KeepsAttendanceDeleteRequests && Session.Platform == AppPlatform.Wpf)
            return keeper.SubmitAttendanceDeleteAsync(new RemoteCall(byGroup ? DeleteGroupOperation : DeleteOperation) { Id = id, Menu = menu, Ids = expectedReceiptIds });
        if (Store is IRemoteAppStore remote) return DeleteRemoteAsync(remote, menu, id, byGroup);
        // The callback fills this, so the snapshot lambda can report the same ids.
        long[] affected = [];
        // The trace payload is a small JSON object with the menu's numeric value and the id.
        var trace = new AttendanceTraceBuilder(
            Session,
            Clock,
            Device,
            DeleteOperation,
            $"{{\"menuId\":{(int)menu},\"id\":{id}}}");
        return ChangeAsync(
            menu,
            DeleteOperation,
            "Xóa chấm công #" + id,
            (state, actor) =>
            {
                Require(MenuCatalog.IsAttendance(menu), "Bộ phận không hợp lệ.");
                // The allowed day limit depends on the actor, platform and active factory, and
                // Apply receives it together with the current time.
                var days = AttendanceDeletion.RequireDays(actor, Session.Platform, Session.ActiveFactoryId);
                affected = AttendanceDeletion.Apply(state, id, Clock.Now, days, PartId(state, menu), byGroup);
                trace.Step("deletion.validated", "Đã kiểm tra quyền xóa; xác định phiếu và các phiếu chia tiền cùng giao dịch");
                return affected;
            },
            "{}",
            "",
            0,
            trace,
            snapshot: (state, user, deleted) => trace.Capture(state, user, affected, $"{{\"deleted\":{deleted.Length}}}"));
    }

    /// <summary>
    /// The response's Ids are returned as the deleted receipt ids.
    /// </summary>
    private static async Task<long[]> DeleteRemoteAsync(IRemoteAppStore remote, MenuId menu, long id, bool byGroup) =>
        (await remote.InvokeAsync(new RemoteCall(byGroup ? DeleteGroupOperation : DeleteOperation) { Menu = menu, Id = id })).Ids;

    public async Task<(Core.Models.AppState State, Core.Models.WorkData Record)> DetailAsync(
        MenuId menu,
        long id,
        CancellationToken cancellation = default,
        Action<Func<Task>>? observations = null)
    {
        cancellation.ThrowIfCancellationRequested();
        Core.Models.AppState state;
        // Scoped stores read a single receipt. Otherwise the department is loaded, or, when
        // observations are given, the whole store is read and access is checked here instead of
        // through LoadAsync.
        if (Store is IAttendanceReadStore reader) state = await reader.ReadReceiptAsync(menu, id, cancellation);
        else if (observations is null) state = await LoadAsync(menu).WaitAsync(cancellation);
        else
        {
            Require(MenuCatalog.IsAttendance(menu), "Chọn bộ phận chấm công hợp lệ.");
            state = await Store.ReadAsync(cancellation);
            Access.Require(state, Session, menu);
        }
        cancellation.ThrowIfCancellationRequested();
        var record = FindReceipt(state, menu, id);
        // UsesScopedReads is passed through to the view recording, matching the true passed by
        // DetailFromHistoryAsync, which needs a scoped-read store.
        await RecordAuthorizedViewAsync("attendance", id, "Xem chấm công #" + id, UsesScopedReads, observations);
        cancellation.ThrowIfCancellationRequested();
        return (state, record);
    }

    private static Core.Models.WorkData FindReceipt(Core.Models.AppState state, MenuId menu, long id)
    {
        var partId = PartId(state, menu);
        // Only an active receipt in the menu's part counts; anything else throws the not-found
        // validation error.
        var record = state.WorkData.FirstOrDefault(item => item.Id == id && item.IsActive && item.PartId == partId);
        Require(record is not null, "Không tìm thấy phiếu chấm công trong bộ phận này.");
        return record!;
    }

    public async Task<(Core.Models.AppState State, Core.Models.WorkData Record, Core.Models.AttendanceTrace[] Traces)>
        DetailWithTracesAsync(MenuId menu, long id, CancellationToken cancellation = default, Action<Func<Task>>? observations = null)
    {
        var detail = await DetailAsync(menu, id, cancellation, observations);
        var state = detail.State;
        var record = detail.Record;
        // On WPF, traces are returned only when the session user is an admin and the loaded state
        // also lists that user as an admin; other platforms always get them.
        if (Session.Platform == AppPlatform.Wpf &&
            (Session.User is not { IsAdmin: true } actor ||
             !state.Users.Any(user => user.Id == actor.Id && user.IsAdmin)))
            return (state, record, []);
        // Scoped reads already carry the traces in the state; otherwise they are read from the
        // audit writer for this receipt.
        var traces = UsesScopedReads
            ? state.AttendanceTraces.ToArray()
            : await ReceiptTraces.ReadAsync(state, Audit, id);
        return (state, record, traces);
    }
}
