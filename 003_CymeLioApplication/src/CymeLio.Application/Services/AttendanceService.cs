/*
 * Validates and records one attendance entry for a production department, either by forwarding the
 * input to a remote store or by applying it locally inside a ChangeAsync transaction. The local
 * path resolves the active department from the menu and takes workers either from a packing
 * group's working members or from the input list. It then checks machine, serial and products
 * against the state, prices the lines, and compares the results with the client's expected values.
 * Finally it writes an optional group receipt, one work record per worker and one detail row per
 * line per worker. Each check appends a step to a trace that also feeds the audit snapshot.
 */
using System.Text.Json;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;

namespace CymeLio.Application.Services;

public sealed class AttendanceService : ServiceBase
{
    /// <summary>
    /// Public so callers can recognise the rejection raised when a packing group's working members
    /// no longer match what the client showed.
    /// </summary>
    public const string PackingWorkersChangedMessage = "Thành viên đang làm của nhóm đã thay đổi. Vui lòng kiểm tra và xác nhận lại.";

    public AttendanceService(IAppStore store, CurrentSession session, IVietnamClock clock, IAuditWriter audit, IDeviceContextProvider device)
        : base(store, session, clock, audit, device)
    {
    }

    public Task<AppState> LoadAsync(MenuId menu)
    {
        // Non-attendance menus are rejected before any state is read.
        if (!MenuCatalog.IsAttendance(menu)) throw new ValidationException("Bộ phận chấm công không hợp lệ.");
        return ReadAsync(menu);
    }

    public Task<AttendanceResult> SaveAsync(AttendanceInput input, Guid? requestId = null)
    {
        // On a remote store none of the local validation runs here. A caller that passes no
        // requestId gets a fresh Guid on each call.
        if (Store is IRemoteAppStore remote)
            return SaveRemoteAsync(remote, new RemoteCall("attendance.save")
            { Attendance = input, RequestId = requestId ?? Guid.NewGuid() });
        Require(MenuCatalog.IsAttendance(input.MenuId), "Chức năng chấm công không hợp lệ.");
        // Built before ChangeAsync so that steps recorded inside the lambda and the final snapshot
        // go to the same trace.
        var trace = new AttendanceTraceBuilder(Session, Clock, Device, "attendance.create", AuditInputs.Attendance(input));
        return ChangeAsync(input.MenuId, "attendance.create",
            "Tạo chấm công " + MenuCatalog.Get(input.MenuId).Title,
            (state, user) =>
            {
                Access.RequireAction(state, Session, PermissionCatalog.AttendanceCreate(Session.Platform));
                var code = MenuCatalog.Get(input.MenuId).PartCode;
                var part = state.Parts.FirstOrDefault(item => item.DepartmentCode == code && item.IsActive);
                Require(part != null, "Bộ phận không còn sử dụng.");
                trace.Step("department.validated", "Bộ phận còn hoạt động", "Success");
                var needsWorkerGroup = input.MenuId == MenuId.Packing;
                // For Packing, the machine and serial are optional and are only checked when a
                // nonzero id is sent. Cutting always needs a machine, and Cutting and Stamping
                // always need a serial.
                var needsMachine = needsWorkerGroup && input.MachineId != 0;
                var needsSerial = needsWorkerGroup && input.SerialId != 0;
                var needsProduct = input.MenuId is MenuId.DayRemoval or MenuId.NightRemoval or MenuId.Cutting or MenuId.Stamping;
                GroupWorkState? packingState = null;
                long[] workerIds;
                if (needsWorkerGroup)
                {
                    var workerGroup = state.WorkerGroups.FirstOrDefault(item => item.Id == input.WorkerGroupId && item.IsActive && item.PartId == part!.Id);
                    Require(workerGroup != null, "Chọn nhóm Đóng gói đang sử dụng.");
                    packingState = GroupService.DescribeWorkState(state, workerGroup!.Id);
                    // Working members are de-duplicated and sorted, and the expected ids are
                    // sorted too, so the comparison ignores order: working members 7 and 3 match
                    // expected [3,7], but expected [3] fails.
                    workerIds = packingState.Members.Where(item => item.IsWorking).Select(item => item.Id).Distinct().Order().ToArray();
                    // A null ExpectedWorkerIds skips the comparison entirely.
                    Require(input.ExpectedWorkerIds == null || workerIds.SequenceEqual(input.ExpectedWorkerIds.Order()), PackingWorkersChangedMessage);
                }
                else
                {
                    Require(input.WorkerGroupId == 0, "Bộ phận này không sử dụng nhóm Đóng gói.");
                    workerIds = input.WorkerIds.Distinct().Order().ToArray();
                    // Duplicates are found by length: input [5,5] becomes [5], so the lengths 1
                    // and 2 differ and the save is rejected.
                    Require(workerIds.Length == input.WorkerIds.Length, "Không chọn trùng công nhân.");
                    // Sorting, DryingAttendance and Stamping allow one worker; every other
                    // non-packing menu allows up to two.
                    var max = input.MenuId is MenuId.Sorting or MenuId.DryingAttendance or MenuId.Stamping ? 1 : 2;
                    Require(workerIds.Length > 0 && workerIds.Length <= max, "Chọn từ " + 1 + " đến " + max + " công nhân.");
                }
                // For packing, this is the check that rejects a group whose working-member list is
                // empty.
                Require(workerIds.Length > 0, "Nhóm không có công nhân đang làm.");
                foreach (var workerId in workerIds)
                {
                    Require(state.Workers.Any(item => item.Id == workerId && item.IsActive), "Công nhân không còn sử dụng.");
                    // Each worker must be in the department's factory and work in that department,
                    // not merely be active.
                    Require(state.Workers.Any(item => item.Id == workerId && item.FactoryId == part!.FactoryId && item.WorksIn(part.Id)), "Công nhân không thuộc bộ phận đang chấm công.");
                }
                trace.Step("workers.validated", "Đã đối chiếu " + workerIds.Length + " công nhân và bộ phận/nhóm đang làm", "Success");
                Machine? machine = null;
                Serial? serial = null;
                // Cutting always requires a machine of this department; Packing requires one only
                // when MachineId is nonzero. Every other menu must send 0.
                if (input.MenuId == MenuId.Cutting || needsMachine)
                {
                    machine = state.Machines.FirstOrDefault(item => item.Id == input.MachineId && item.PartId == part!.Id && item.IsActive);
                    Require(input.MachineId > 0 && machine != null, needsMachine ? "Chọn máy thuộc bộ phận Đóng gói." : "Chọn máy thuộc bộ phận Cắt bánh.");
                }
                else Require(input.MachineId == 0, "Bộ phận này không sử dụng máy.");
                // Serial rules follow the same pattern: Cutting and Stamping always need one, and
                // Packing needs one when a machine or serial id is given.
                if (input.MenuId is MenuId.Cutting or MenuId.Stamping || needsMachine || needsSerial)
                {
                    serial = state.Serials.FirstOrDefault(item => item.Id == input.SerialId && item.IsActive);
                    Require(input.SerialId > 0 && serial != null, "Chọn Serial đang sử dụng.");
                }
                else Require(input.SerialId == 0, "Bộ phận này không sử dụng Serial.");
                trace.Step("equipment.validated", "Đã kiểm tra máy và Serial đang sử dụng", "Success");
                // The 20-line cap applies only to the product menus.
                Require(!needsProduct || input.Lines.Count <= 20, "Bảng nhập liệu có tối đa 20 dòng.");
                var validWorks = state.Works.Where(item => item.PartId == part!.Id && item.IsActive).ToDictionary(item => item.Id);
                // Checking membership here also guarantees that the later validWorks[line.WorkId]
                // lookups cannot throw.
                Require(input.Lines.All(line => validWorks.ContainsKey(line.WorkId)), "Sản phẩm không thuộc bộ phận hoặc đã ngừng sử dụng.");
                Require(!needsProduct || input.Lines.Select(line => line.WorkId).Distinct().Count() <= 1, "Bộ phận này chỉ chấm một sản phẩm.");
                // Quantities must be non-negative with at most two decimals: 1.25 passes, but
                // 1.255 fails because rounding changes it.
                Require(input.Lines.All(line => line.Number >= 0 && decimal.Round(line.Number, 2) == line.Number), "Số lượng không hợp lệ.");
                // Zero-quantity lines are dropped here, so they produce no detail rows and add
                // nothing to the totals.
                var lines = input.Lines.Where(line => line.Number > 0)
                    .Select(line => new QuantityLine(line.WorkId, line.Number, validWorks[line.WorkId].Price)).ToArray();
                // A null rates means removal pricing does not apply. An expected support flag then
                // fails, as it also does when sent for the other removal menu.
                var rates = RemovalRates.For(part!, state.Workers.Where(worker => workerIds.Contains(worker.Id)), validWorks.Values);
                if (input.ExpectedDayRemovalSupport is { } expectedDaySupport)
                    Require(input.MenuId == MenuId.DayRemoval && rates?.HasSupport == expectedDaySupport,
                        "Phân công Gỡ bánh ngày đã thay đổi. Vui lòng kiểm tra lại tiền công trước khi lưu.");
                if (input.ExpectedNightRemovalSupport is { } expectedNightSupport)
                    Require(input.MenuId == MenuId.NightRemoval && rates?.HasSupport == expectedNightSupport,
                        "Phân công Gỡ bánh đêm đã thay đổi. Vui lòng kiểm tra lại tiền công trước khi lưu.");
                if (rates != null)
                {
                    // Every input line must use the product the rates are based on.
                    Require(input.Lines.All(line => line.WorkId == rates.First.Id), "Sản phẩm Gỡ bánh đã thay đổi. Hãy kiểm tra lại phiếu.");
                    lines = rates.PriceLines(lines).ToArray();
                }
                var savedLines = lines.Select(line => new AttendanceSavedLine(line.WorkId,
                    validWorks[line.WorkId].Code, validWorks[line.WorkId].Name, line.Number, line.UnitPrice)
                { Unit = validWorks[line.WorkId].Unit }).ToArray();
                // The lines that would be saved are compared in order with what the client
                // displayed, so a changed unit price or name rejects the save.
                Require(input.ExpectedLines == null || input.ExpectedLines.AsSpan().SequenceEqual(savedLines),
                    "Thông tin hoặc đơn giá sản phẩm đã thay đổi. Hãy kiểm tra lại phiếu.");
                // Shares are indexed by worker position and UnitPrices by line position, matching
                // the loops below.
                var calculation = AttendanceCalculator.Calculate(lines, workerIds.Length);
                var regularPreferred = input.SortingWorkIds;
                if (regularPreferred != null)
                {
                    Require(input.MenuId == MenuId.Sorting && workerIds.Length == 1,
                        "Sản phẩm mặc định này chỉ áp dụng cho Lựa bánh.");
                    Require(regularPreferred.Distinct().Count() == regularPreferred.Length
                        && regularPreferred.All(validWorks.ContainsKey),
                        "Sản phẩm mặc định không thuộc bộ phận Lựa bánh hoặc đã ngừng sử dụng.");
                    Require(input.Lines.All(line => regularPreferred.Contains(line.WorkId)),
                        "Kiểm tra lại danh sách sản phẩm đã chọn.");
                    var worker = state.Workers.Single(item => item.Id == workerIds[0]);
                    var enteredIds = lines.Select(line => line.WorkId).ToHashSet();
                    // The worker's stored history is read from Note3, keeping only works still
                    // valid in this department, up to RecentLimit entries.
                    var history = SortingPreferences.Read(worker.Note3).Where(validWorks.ContainsKey).Take(SortingPreferences.RecentLimit).ToArray();
                    // New order: preferred ids that were entered, then preferred ids neither
                    // entered nor in history, then history. Example: preferred [A,B,C], entered
                    // {B}, history [C,D] gives B, A, C, D.
                    var ordered = regularPreferred.Where(enteredIds.Contains)
                        .Concat(regularPreferred.Where(id => !enteredIds.Contains(id) && !history.Contains(id)));
                    worker.Note3 = SortingPreferences.Write(ordered.Concat(history));
                    worker.UpdatedDateTime = Clock.Now;
                    trace.Step("sorting.preferences.saved", "Đã lưu sản phẩm Lựa bánh mặc định của công nhân vào Note3", "Success");
                }
                trace.Step("amount.calculated", "Đã kiểm tra số lượng, lấy đơn giá CRM và chia tiền theo đồng nguyên", "Success");
                var now = Clock.Now;
                // The attendance date is derived from the menu, the factory and the current time,
                // not taken from the input.
                var date = AttendanceCalendar.DefaultDate(input.MenuId, part!.FactoryId, now);
                // When no group receipt is required, receipt stays 0 and every work record stores
                // 0 as its WorkGroupDataId.
                long receipt = 0;
                if (MenuCatalog.RequiresGroupReceipt(input.MenuId, part.FactoryId))
                {
                    receipt = state.AllocateId(state.WorkGroupData);
                    state.WorkGroupData.Add(new WorkGroupData { Id = receipt, FactoryId = part.FactoryId,
                        WorkerGroupId = needsWorkerGroup ? input.WorkerGroupId : 0, WorkerIds = workerIds,
                        TotalPrice = calculation.Total, Note = input.Note, Description = input.Description, Done = 0,
                        CreatedByUserId = user.Id, CreatedDateTime = now, Date = date });
                }
                var workDataIds = new List<long>();
                // Each worker gets one record carrying their own share. For DayRemoval and
                // NightRemoval, the first record's id becomes the ProductionBatchId of all
                // records, linking them as one batch.
                for (var i = 0; i < workerIds.Length; i++)
                {
                    var id = state.AllocateId(state.WorkData);
                    state.WorkData.Add(new WorkData { Id = id, FactoryId = part.FactoryId, WorkGroupDataId = receipt,
                        WorkerId = workerIds[i],
                        ProductionBatchId = input.MenuId is MenuId.DayRemoval or MenuId.NightRemoval
                            ? (i == 0 ? id : workDataIds[0]) : null,
                        MachineId = input.MachineId, SerialId = input.SerialId, PartId = part.Id, TotalPrice = calculation.Shares[i],
                        Note = input.Note, Description = input.Description, Done = 0, Status = 0,
                        CreatedByUserId = user.Id, CreatedDateTime = now, Date = date });
                    workDataIds.Add(id);
                    // Every worker's record receives a full copy of all lines. Each row's Price is
                    // looked up by the line's position in lines, and code, name and unit are
                    // stored as snapshots.
                    foreach (var line in lines)
                        state.WorkDataDetails.Add(new WorkDataDetail { Id = state.AllocateId(state.WorkDataDetails),
                            FactoryId = part.FactoryId, WorkDataId = id, WorkId = line.WorkId, Number = line.Number,
                            Price = calculation.UnitPrices[Array.IndexOf(lines, line)],
                            ProductionPrice = Session.DatabaseId == Guid.Empty ? line.UnitPrice : null,
                            WorkCodeSnapshot = validWorks[line.WorkId].Code,
                            WorkNameSnapshot = validWorks[line.WorkId].Name,
                            WorkUnitSnapshot = validWorks[line.WorkId].Unit });
                }
                // Packing details are returned only for packing entries that carry a serial or
                // were checked against expected workers.
                return new AttendanceResult(receipt, workDataIds.ToArray(), calculation.Total, calculation.Shares)
                {
                    Lines = savedLines, Date = date, WorkerIds = workerIds,
                    Packing = needsWorkerGroup && (needsSerial || input.ExpectedWorkerIds != null)
                        ? new PackingAttendanceDetails(packingState!, machine?.Name ?? "", serial?.Code ?? "") : null
                };
            },
            AuditInputs.Attendance(input),
            trace: trace,
            snapshot: (state, user, result) => trace.Capture(state, user, result.WorkDataIds,
                JsonSerializer.Serialize(result, AuditInputsJson.Readable.AttendanceResult)));
    }

    /// <summary>
    /// Returns the Attendance part of the remote response; all validation is left to the remote
    /// side.
    /// </summary>
    private static async Task<AttendanceResult> SaveRemoteAsync(IRemoteAppStore remote, RemoteCall call)
        => (await remote.InvokeAsync(call)).Attendance!;
}
