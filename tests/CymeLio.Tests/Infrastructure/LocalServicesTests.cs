using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Seed;
using CymeLio.Infrastructure.Storage;

namespace CymeLio.Tests.Infrastructure;

/// <summary>The services of 003 in local mode (the store is not IRemoteAppStore) over a MemoryAppStore seeded from DefaultData.</summary>
internal sealed class LocalFixture
{
    public static readonly DateTime Now = new(2026, 1, 5, 8, 0, 0);
    public readonly FixedClock Clock = new(Now);
    public readonly ListAuditWriter Audit = new();
    public readonly CurrentSession Session = new(AppPlatform.Wpf);
    public readonly MemoryAppStore Store;

    public LocalFixture(Action<AppState>? seed = null)
    {
        var state = DefaultData.Create();
        var admin = new AppUser { Id = 7, UserTypeId = 1, UserName = "admin", FullName = "Quản trị", DelegateIds = [2] };
        state.Users.Add(admin);
        seed?.Invoke(state);
        Store = new MemoryAppStore(state, Clock);
        Session.SignIn(admin);
    }
}

public class WorkerServiceLocalTests
{
    [Fact]
    public async Task Saving_a_new_worker_stores_it_with_the_next_id_and_its_department()
    {
        var f = new LocalFixture(state => state.Workers.Add(new Worker { Id = 3, Code = "CN000003", FullName = "Trần B", PartId = 1 }));
        var service = new WorkerService(f.Store, f.Session, f.Clock, f.Audit, f.Audit);
        var saved = await service.SaveWithResultAsync(new Worker { Code = " cn000004 ", FullName = " Nguyễn Văn An " }, [1]);
        Assert.Equal(4, saved.Worker.Id);
        var stored = (await f.Store.ReadAsync()).Workers.Single(w => w.Id == 4);
        Assert.Equal(("cn000004", "Nguyễn Văn An", "An", 1L), (stored.Code, stored.FullName, stored.Name, stored.PartId));
        Assert.Equal(LocalFixture.Now, stored.CreatedDateTime);
    }
}

public class CatalogServiceLocalTests
{
    [Fact]
    public async Task Saving_a_new_product_stores_it_after_the_seeded_products()
    {
        var f = new LocalFixture();
        var service = new CatalogService(f.Store, f.Session, f.Clock, f.Audit, f.Audit);
        // DefaultData seeds 6 products and 8 X1 removal products, so the next id is 15.
        var id = await service.SaveAsync(new CatalogInput(CatalogKind.Works, 0, 1, "lb0002", "Lựa bánh nhỏ", 333.75m, 2, true));
        Assert.Equal(15, id);
        var work = (await f.Store.ReadAsync()).Works.Single(w => w.Id == 15);
        // The code is upper-cased and the price cut to whole dong.
        Assert.Equal(("LB0002", "Lựa bánh nhỏ", 333m, 1L), (work.Code, work.Name, work.Price, work.PartId));
    }
}

public class AttendanceServiceLocalTests
{
    [Fact]
    public async Task Saving_sorting_attendance_stores_the_calculated_total()
    {
        var f = new LocalFixture(state =>
        {
            state.Works.Single(w => w.Id == 1).Price = 1250m;
            state.Works.Add(new Work { Id = 20, PartId = 1, Code = "LB02", Name = "Lựa bánh nhỏ", Price = 333m });
            state.Workers.Add(new Worker { Id = 3, Code = "CN000003", FullName = "Trần B", PartId = 1 });
        });
        var service = new AttendanceService(f.Store, f.Session, f.Clock, f.Audit, f.Audit);
        f.Session.BeginAction("attendance.create");
        var result = await service.SaveAsync(new AttendanceInput(MenuId.Sorting, [3], 0, 0, 0,
            [new AttendanceQuantity(1, 3m), new AttendanceQuantity(20, 2.5m)], "", ""));
        // 3 × 1250 + 2.5 × 333 = 4582.5, cut to whole dong; one worker takes it all.
        Assert.Equal(4582m, result.Total);
        Assert.Equal([4582m], result.Shares);
        Assert.Equal(new DateOnly(2026, 1, 5), result.Date);
        var state = await f.Store.ReadAsync();
        var row = state.WorkData.Single(w => w.Id == Assert.Single(result.WorkDataIds));
        Assert.Equal((3L, 4582m), (row.WorkerId, row.TotalPrice));
        Assert.Equal(2, state.WorkDataDetails.Count(d => d.WorkDataId == row.Id));
    }
}
