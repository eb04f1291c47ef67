/*
 * Seeds demonstration data on a local store through the base class's ChangeAsync. The lambda
 * checks access and preconditions, then adds nine workers, sets work prices, and adds two works,
 * one machine, two serials and one packing group. The group's members are the workers whose
 * assignment includes DG. Every id comes from state.AllocateId on the matching collection.
 */
using CymeLio.Application.Services;

namespace CymeLio.Application.Services;

public sealed class MaintenanceService(
    IAppStore store,
    CurrentSession session,
    CymeLio.Core.Rules.IVietnamClock clock,
    IAuditWriter audit,
    IDeviceContextProvider device) : ServiceBase(store, session, clock, audit, device)
{
    /// <summary>
    /// A remote store refuses demo data with a ValidationException before any change is attempted.
    /// Otherwise the lambda's return value, the number of workers created, becomes the task result.
    /// </summary>
    public Task<int> AddDemoAsync() => Store is IRemoteAppStore
        ? throw new Core.Rules.ValidationException("Máy chủ đã dùng dữ liệu chung. Không thêm dữ liệu minh họa trên thiết bị.")
        : ChangeAsync(Core.Navigation.MenuId.Workers, "demo.create", "Tạo dữ liệu minh họa trên thiết bị",
        (state, _) =>
        {
            Access.Require(state, Session);
            // Seeding is allowed only on an empty device, so it cannot mix with real workers or
            // attendance data.
            Require(state.Workers.Count == 0 && state.WorkData.Count == 0, "Chỉ tạo minh họa khi thiết bị chưa có công nhân và chấm công.");
            // Only active parts are indexed by code. Two active parts with the same code would
            // make ToDictionary throw.
            var parts = state.Parts.Where(item => item.IsActive).ToDictionary(item => item.Code);
            // All six codes must exist, because the lookups below index the dictionary directly
            // and would otherwise throw.
            foreach (var code in new[] { "LB", "GBN", "GBD", "CB", "DB", "DG" })
                Require(parts.ContainsKey(code), "Cần đủ 6 bộ phận mặc định.");
            var names = new[] { "Nguyễn Văn An", "Lê Văn Cường", "Phạm Văn Dũng", "Trần Văn Nam", "Trần Thị Bình", "Nguyễn Thị Hoa", "Lê Thị Mai", "Phạm Thị Hạnh", "Võ Thị Thu" };
            var assignments = new[] { new[] { "LB", "CB" }, new[] { "GBN", "CB" }, new[] { "GBD" }, new[] { "DB" }, new[] { "DG" }, new[] { "DG" }, new[] { "DG" }, new[] { "DG" }, new[] { "DG" } };
            var packingWorkers = new List<long>();
            // names and assignments are parallel arrays: index i pairs a name with its part codes.
            // The first code is the main part, and an optional second code is the sub-part.
            for (var index = 0; index < names.Length; index++)
            {
                var id = state.AllocateId(state.Workers);
                state.Workers.Add(new Core.Models.Worker
                {
                    Id = id, Code = "CN" + id.ToString("000"), PartId = parts[assignments[index][0]].Id,
                    SubPartId = assignments[index].Length > 1 ? parts[assignments[index][1]].Id : 0,
                    FullName = names[index], Name = names[index].Split(' ')[^1], CreatedDateTime = Clock.Now
                });
                if (assignments[index].Contains("DG")) packingWorkers.Add(id);
            }
            // Because && binds tighter than ||, prices are reset for every work except factory-1
            // works in the GBN or GBD parts. A code missing from the switch, such as DG, falls to
            // 6000. For example, a work in part LB gets 2000.
            foreach (var work in state.Works.Where(w => w.FactoryId != 1 || w.PartId != parts["GBN"].Id && w.PartId != parts["GBD"].Id))
                work.Price = state.Parts.First(item => item.Id == work.PartId).Code switch { "LB" => 2000, "GBN" => 4000, "GBD" => 6000, "CB" => 5000, "DB" => 4500, _ => 6000 };
            state.Works.Add(new Core.Models.Work { Id = state.AllocateId(state.Works), PartId = parts["LB"].Id, Code = "LB02", Name = "Lựa bánh B", Price = 4000, OrderNumber = 2 });
            state.Works.Add(new Core.Models.Work { Id = state.AllocateId(state.Works), PartId = parts["DG"].Id, Code = "DG02", Name = "Đóng gói B", Price = 4000, OrderNumber = 2 });
            state.Machines.Add(new Core.Models.Machine { Id = state.AllocateId(state.Machines), PartId = parts["CB"].Id, Code = "M01", Name = "Máy cắt 01" });
            state.Serials.Add(new Core.Models.Serial { Id = state.AllocateId(state.Serials), PartId = parts["CB"].Id, Code = "S01", Name = "Serial cắt 01" });
            state.Serials.Add(new Core.Models.Serial { Id = state.AllocateId(state.Serials), PartId = parts["DB"].Id, Code = "S02", Name = "Serial dập 01" });
            var group = state.AllocateId(state.WorkerGroups);
            state.WorkerGroups.Add(new Core.Models.WorkerGroup { Id = group, PartId = parts["DG"].Id, Code = "DG01", Name = "Nhóm đóng gói 01" });
            foreach (var worker in packingWorkers) state.WorkerGroupDetails.Add(new Core.Models.WorkerGroupDetail
            {
                Id = state.AllocateId(state.WorkerGroupDetails), WorkerGroupId = group, WorkerId = worker
            });
            // Returns the count of workers seeded, which is 9.
            return names.Length;
        });
}
