/*
 * Creates, edits, soft-deletes and lists workers, reassigns their departments and passes factory
 * transfers to the store. Each change method branches on the store: a remote store gets a named
 * RemoteCall and its reply is returned, otherwise a lambda runs inside ChangeAsync that checks
 * access against the loaded state, validates, edits state.Workers and returns the result with an
 * audit label and audit input. Transfer calls work only when the store also implements
 * IWorkerTransferStore. VersionOf produces the hash that SaveWithResultAsync compares with
 * expectedVersion to reject edits made to an out-of-date record.
 */
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;

namespace CymeLio.Application.Services;
/// <summary>
/// The local branches here build it with the worker only, so DepartmentLinks stays null on those
/// paths.
/// </summary>
public sealed record WorkerSaveResult(
    Worker Worker,
    IReadOnlyList<LegacyWorkerDepartmentLink>? DepartmentLinks = null);
public sealed class WorkerService(IAppStore store, CurrentSession session, IVietnamClock clock, IAuditWriter audit, IDeviceContextProvider device) : ServiceBase(store, session, clock, audit, device)
{
    /// <summary>
    /// Checks run in order: menu access, then factory match (skipped when ActiveFactoryId is zero
    /// or less), then create or edit permission by Id. Saving an inactive worker also needs delete
    /// permission, so a new worker with Id 0 and IsActive false needs both CreateWorker and
    /// DeleteWorker.
    /// </summary>
    public static void RequireSaveAccess(AppState state, CurrentSession session, Worker worker)
    {
        Access.Require(state, session, MenuId.Workers);
        if (session.ActiveFactoryId > 0 && worker.FactoryId != session.ActiveFactoryId)
            throw new ValidationException("Công nhân không thuộc xưởng đang thao tác.");
        Access.RequireAction(state, session, worker.Id == 0 ? ActionPermission.CreateWorker : ActionPermission.EditWorker);
        if (!worker.IsActive) Access.RequireAction(state, session, ActionPermission.DeleteWorker);
    }
    /// <summary>
    /// Unlike RequireSaveAccess, this does no factory check, because these callers have no worker
    /// to compare yet when it runs.
    /// </summary>
    public static void RequireChangeAccess(
        AppState state,
        CurrentSession session,
        bool delete)
    {
        Access.Require(
            state,
            session,
            MenuId.Workers);
        Access.RequireAction(
            state,
            session,
            delete ? ActionPermission.DeleteWorker : ActionPermission.EditWorker);
    }
    public Task<AppState> LoadAsync(
        Action<Func<Task>>? observations = null)
    {
        return ReadAsync(
            MenuId.Workers,
            "workers.list",
            observations);
    }
    /// <summary>
    /// The state read here is used only for the menu check and is then discarded.
    /// </summary>
    public async Task ValidateAccessAsync()
    {
        var state = await Store.ReadAsync();
        Access.Require(
            state,
            Session,
            MenuId.Workers);
    }
    /// <summary>
    /// The cast is checked on each use, so a store without transfer support fails only when a
    /// transfer method is called; callers can test SupportsTransfers first.
    /// </summary>
    private IWorkerTransferStore Transfers =>
        Store as IWorkerTransferStore
        ?? throw new ValidationException(
            "Chuyển xưởng cần kết nối máy chủ CRM.");
    public Task<RemoteCall> PendingTransferAsync(long workerId)
        => Transfers.PendingWorkerTransferAsync(workerId);
    public bool SupportsTransfers => Store is IWorkerTransferStore;
    public Task<WorkerTransferPreview> PreviewTransferAsync(
        long workerId,
        long target)
        => Transfers.PreviewWorkerTransferAsync(workerId, target);
    public Task<WorkerSaveResult> TransferAsync(RemoteCall call)
        => Transfers.TransferWorkerAsync(call);
    public async Task<long> DeleteAsync(long id)
        => (await DeleteWithResultAsync(id)).Worker.Id;
    public Task<WorkerSaveResult> DeleteWithResultAsync(long id)
    {
        // The local delete is soft: it finds only active workers, so deleting the same Id twice
        // fails with "not found", and it returns a copy made with "with { }" rather than the
        // instance held in state.
        if (Store is not IRemoteAppStore remote)
            return ChangeAsync(MenuId.Workers, "workers.delete", "Xóa công nhân #" + id, (state, _) =>
            {
                RequireChangeAccess(state, Session, true);
                var worker = state.Workers.FirstOrDefault(w => w.Id == id && w.IsActive) ?? throw new ValidationException("Không tìm thấy công nhân.");
                worker.IsDeleted = 1;
                worker.DeletedDateTime = Clock.Now;
                worker.UpdatedDateTime = Clock.Now;
                return new WorkerSaveResult(worker with { });
            }, "{}");
        return RemoteWorkerAsync(remote, new("workers.delete") { Id = id });
    }
    public async Task<long> SaveAsync(
        Worker worker,
        IReadOnlyCollection<long> partIds)
        => (await SaveWithResultAsync(worker, partIds)).Worker.Id;
    public Task<WorkerSaveResult> SaveWithResultAsync(
        Worker worker,
        IReadOnlyCollection<long> partIds,
        string? expectedVersion = null)
    {
        // The audit label follows the input: Id 0 means create, an active worker means update, and
        // an inactive one means delete.
        if (Store is not IRemoteAppStore remote)
            return ChangeAsync(
                MenuId.Workers,
                worker.Id == 0
                    ? "workers.create"
                    : worker.IsActive
                        ? "workers.update"
                        : "workers.delete",
                "Lưu công nhân " + worker.FullName,
            (state, _) =>
            {
                RequireSaveAccess(state, Session, worker);
                var old = state.Workers.FirstOrDefault(item => item.Id == worker.Id);
                // A null expectedVersion skips the check; otherwise a missing stored record or a
                // hash different from VersionOf(old) throws a conflict instead of overwriting.
                if (expectedVersion != null &&
                    (old == null || expectedVersion != VersionOf(old)))
                    throw new DataConflictException(
                        "Hồ sơ đã thay đổi từ lúc tải. " +
                        "Hãy sao chép phần đang nhập, đóng hồ sơ, " +
                        "rồi làm mới danh sách trước khi sửa lại.");
                Require(worker.Id == 0 || old is not null, "Không tìm thấy công nhân.");
                // An existing worker's factory cannot change through a save; that path goes
                // through the transfer methods.
                Require(old is null || old.FactoryId == worker.FactoryId, "Dùng chức năng Chuyển xưởng để giữ nguyên công và lương đã lưu.");
                ValidateFields(worker, Clock.Now);
                // Codes are compared trimmed and case-insensitively against other active workers
                // only, so " ab12345678" collides with "AB12345678", while an inactive worker's
                // code can be reused.
                if (state.Workers.Any(item => item.Id != worker.Id && item.IsActive &&
                        string.Equals(item.Code, worker.Code.Trim(),
                            StringComparison.OrdinalIgnoreCase)))
                    throw new ValidationException("Mã công nhân đã tồn tại.", nameof(Worker.Code));
                // The first id becomes PartId and the optional second SubPartId; with one id,
                // ElementAtOrDefault gives 0.
                var ids = ValidateDepartments(state, worker.FactoryId, partIds);
                var saved = worker with
                {
                    PartId = ids[0],
                    SubPartId = ids.ElementAtOrDefault(1)
                };
                saved.Id = old?.Id ?? state.AllocateId(state.Workers);
                saved.Code = worker.Code.Trim();
                saved.FullName = worker.FullName.Trim();
                // Without a short name, the last space-separated word of the trimmed full name is
                // used, so "A B C" gives "C".
                saved.Name = !string.IsNullOrWhiteSpace(worker.Name)
                    ? worker.Name.Trim()
                    : worker.FullName.Trim().Split(' ').Last();
                // CreatedDateTime is kept from the old record; UpdatedDateTime stays null on
                // create; DeletedDateTime keeps the first deletion time, is set to now on a new
                // deletion and is cleared on reactivation.
                saved.CreatedDateTime = old?.CreatedDateTime ?? Clock.Now;
                saved.UpdatedDateTime = old is null ? null : Clock.Now;
                saved.DeletedDateTime = worker.IsActive
                    ? null
                    : old?.DeletedDateTime ?? Clock.Now;
                // The old instance is replaced, not mutated, so the saved worker moves to the end
                // of the list.
                if (old != null) state.Workers.Remove(old);
                state.Workers.Add(saved);
                return new WorkerSaveResult(saved with { });
            },
            AuditInputs.Worker(worker, partIds));
        // A supplied version selects the checked operation so the server can run the same conflict
        // test.
        return RemoteWorkerAsync(remote, new(expectedVersion == null ? "workers.save" : "workers.save.checked") { Worker = worker, Ids = [.. partIds], ExpectedWorkerVersion = expectedVersion });
    }
    /// <summary>
    /// Checks stop at the first failure, and each exception names the offending field so the caller
    /// can point at it.
    /// </summary>
    public static void ValidateFields(
        Worker worker,
        DateTime now)
    {
        if (string.IsNullOrWhiteSpace(worker.Code))
        {
            throw new ValidationException(
                "Nhập mã công nhân.",
                nameof(Worker.Code));
        }
        if (!FactoryCatalog.ValidWorkerCode(worker.Code))
        {
            throw new ValidationException(
                "Mã công nhân phải gồm 8–20 ký tự.",
                nameof(Worker.Code));
        }
        if (string.IsNullOrWhiteSpace(worker.FullName))
        {
            throw new ValidationException(
                "Nhập họ và tên công nhân.",
                nameof(Worker.FullName));
        }
        if (worker.Sex is < 0 or > 2)
        {
            throw new ValidationException(
                "Giới tính không hợp lệ.",
                nameof(Worker.Sex));
        }
        // Only the date part of now is used, so a birthday of today passes and tomorrow fails.
        if (worker.Birthday > DateOnly.FromDateTime(now))
        {
            throw new ValidationException(
                "Ngày sinh không được ở tương lai.",
                nameof(Worker.Birthday));
        }
        MaxText(worker.Gender, 8, "Giới tính", nameof(Worker.Gender));
        MaxText(worker.Ethnicity, 32, "Dân tộc", nameof(Worker.Ethnicity));
        MaxText(worker.Nationality, 64, "Quốc tịch", nameof(Worker.Nationality));
        MaxText(worker.IdentityCardNumber, 16, "CCCD",
            nameof(Worker.IdentityCardNumber));
        MaxText(worker.IdentityCardIssuePlace, 256, "Nơi cấp",
            nameof(Worker.IdentityCardIssuePlace));
        // The "is < 0" pattern lets null amounts pass and rejects only negative values.
        if (worker.SocialInsuranceAmount is < 0)
        {
            throw new ValidationException("Tiền đóng BHXH phải là số đồng nguyên không âm.",
                nameof(Worker.SocialInsuranceAmount));
        }
        if (worker.TradeUnionAmount is < 0)
        {
            throw new ValidationException("Tiền Công Đoàn phải là số đồng nguyên không âm.",
                nameof(Worker.TradeUnionAmount));
        }
    }

    private static void MaxText(string? value, int maximum, string label,
        string field)
    {
        // A null value passes because the lifted comparison with null is false.
        if (value?.Length > maximum)
            throw new ValidationException($"{label} tối đa {maximum} ký tự.", field);
    }

    /// <summary>
    /// Timestamps are truncated to whole microseconds before hashing, e.g. ticks 1234567 become
    /// 1234560, so values that differ only below a microsecond hash alike. The new DateTime has
    /// Kind Unspecified. The whole record is serialized to JSON and hashed with SHA-256 into
    /// uppercase hex, so a change to any serialized field changes the version.
    /// </summary>
    public static string VersionOf(Worker worker)
    {
        static DateTime Normalize(DateTime value) => new(value.Ticks - value.Ticks % 10);
        var normalized = worker with
        {
            CreatedDateTime = Normalize(worker.CreatedDateTime),
            UpdatedDateTime = worker.UpdatedDateTime is { } updated ? Normalize(updated) : null,
            DeletedDateTime = worker.DeletedDateTime is { } deleted ? Normalize(deleted) : null,
            IdentityCardIssueDate = worker.IdentityCardIssueDate is { } issued ? Normalize(issued) : null
        };
        var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(normalized);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
    }
    /// <summary>
    /// Unlike the save path, the worker is found by Id alone and edited in place, and the audit
    /// input is a stub worker carrying only the Id.
    /// </summary>
    public Task<long> SaveDepartmentsAsync(
        long workerId,
        IReadOnlyCollection<long> partIds)
    {
        if (Store is not IRemoteAppStore remote)
            return ChangeAsync(
                MenuId.Workers,
                "workers.update",
                "Cập nhật bộ phận công nhân #" + workerId,
            (state, _) =>
            {
                RequireChangeAccess(state, Session, false);
                var worker = state.Workers
                    .FirstOrDefault(item => item.Id == workerId)
                    ?? throw new ValidationException("Không tìm thấy công nhân.");
                var ids = ValidateDepartments(
                    state,
                    worker.FactoryId,
                    partIds);
                worker.PartId = ids[0];
                worker.SubPartId = ids.ElementAtOrDefault(1);
                worker.UpdatedDateTime = Clock.Now;
                return workerId;
            },
            AuditInputs.Worker(
                new Worker { Id = workerId },
                partIds));
        return RemoteIdAsync(remote, new("workers.parts") { Id = workerId, Ids = [.. partIds] });
    }
    /// <summary>
    /// Order is kept, so the first id is the main part. One or two distinct ids are accepted, each
    /// an active part of the same factory; [5, 5] and an empty list are rejected.
    /// </summary>
    private static long[] ValidateDepartments(
        AppState state,
        long factoryId,
        IReadOnlyCollection<long> partIds)
    {
        var ordered = partIds.ToArray();
        Require(ordered.Length is 1 or 2,
            "Chọn một bộ phận chính và tối đa một bộ phận hỗ trợ.");
        Require(ordered.Distinct().Count() == ordered.Length,
            "Bộ phận hỗ trợ phải khác bộ phận chính.");
        Require(ordered.All(id => state.Parts.Any(p => p.Id == id &&
                p.FactoryId == factoryId && p.IsActive)),
            "Chọn bộ phận đang sử dụng trong cùng xưởng.");
        return ordered;
    }
    private static async Task<WorkerSaveResult> RemoteWorkerAsync(
        IRemoteAppStore remote,
        RemoteCall call)
    {
        // The result is taken from the reply's Worker property with a null-forgiving operator, so
        // a reply without one yields null.
        return (await remote.InvokeAsync(call)).Worker!;
    }
}
