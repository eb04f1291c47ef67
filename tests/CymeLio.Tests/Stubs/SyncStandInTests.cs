/*
 * Checks the client's store and services against the sync server started at factory 1 with a fixed
 * database id. The tests cover device activation, a refused code, and reading back saved workers,
 * attendance receipts and user permissions. Every test but the refusal activates first with the
 * default code. All services write their audit entries to one ListAuditWriter.
 */
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;
using CymeLio.Infrastructure.Security;
using CymeLio.Tests.Infrastructure;

namespace CymeLio.Tests.Stubs;

/// <summary>The program's client code (RemoteAppStore and the 003 services over it, as App.cs wires them) joining the sync
/// stand-in started on a loopback port.</summary>
public sealed class SyncStandInTests() : StandInTest(AppPlatform.Wpf, 1)
{
    /// <summary>
    /// Passed to the server as --database-id; the session and the snapshot must both carry it back
    /// after activation.
    /// </summary>
    private static readonly Guid Database = Guid.Parse("6f1c2a51-0d7e-4c3b-9a57-2b8e4f1d9c10");
    /// <summary>
    /// Fills the two slots that ShellJobsTests fills with Tracking and the UI.
    /// </summary>
    private readonly ListAuditWriter _audit = new();

    protected override string[] Arguments() => ["--database-id", Database.ToString()];

    // A login with an empty password is a device activation with that code.
    private Task<AppUser> ActivateAsync(string code = "ADMIN1")
        => new AuthenticationService(_store, new PasswordHasher(), _remembered, _session, _clock, _audit, _audit).LoginAsync(code, "", false);

    /// <summary>
    /// A new WorkerService on each read, over the shared store and session.
    /// </summary>
    private WorkerService Workers => new(_store, _session, _clock, _audit, _audit);

    [Fact]
    public async Task A_valid_code_activates_the_device_and_the_snapshot_carries_the_database()
    {
        var user = await ActivateAsync();
        var state = await _store.ReadAsync();
        Assert.Equal("admin", user.UserName);
        // Activation saves a key of 44 characters into the memory store.
        Assert.Equal(44, _remembered.Saved!.Key!.Length);
        Assert.Equal((Database, Database), (_session.DatabaseId, state.DatabaseId));
        // The seed's factories, 1 and 5, in that order.
        Assert.Equal([1L, 5L], state.Factories.Select(f => f.Id));
    }

    [Fact]
    public async Task A_wrong_code_is_refused()
    {
        // A code the server was not given fails with PermissionException and leaves the session
        // without a user.
        var error = await Assert.ThrowsAsync<PermissionException>(() => ActivateAsync("WRONG1"));
        Assert.Equal("Mã kích hoạt không đúng hoặc đã bị khóa.", error.Message);
        Assert.Null(_session.User);
    }

    [Fact]
    public async Task A_saved_worker_is_read_back()
    {
        await ActivateAsync();
        // SaveWithResultAsync returns the saved worker, whose id is read back.
        var saved = await Workers.SaveWithResultAsync(new Worker { Code = "CN000010", FullName = "Nguyễn Văn An" }, [1]);
        var read = (await Workers.LoadAsync()).Workers.Single(w => w.Id == saved.Worker.Id);
        // The first worker of the state; the short name is the last word of the full name.
        Assert.Equal((1L, "CN000010", "An", 1L), (read.Id, read.Code, read.Name, read.PartId));
    }

    [Fact]
    public async Task A_saved_attendance_receipt_is_listed_for_its_date()
    {
        await ActivateAsync();
        var worker = await Workers.SaveAsync(new Worker { Code = "CN000011", FullName = "Trần Thị Bình" }, [1]);
        var product = await new CatalogService(_store, _session, _clock, _audit, _audit)
            .SaveAsync(new CatalogInput(CatalogKind.Works, 0, 1, "LB0002", "Lựa bánh nhỏ", 1250m, 2, true));
        var saved = await new AttendanceService(_store, _session, _clock, _audit, _audit)
            .SaveAsync(new AttendanceInput(MenuId.Sorting, [worker], 0, 0, 0, [new AttendanceQuantity(product, 3m)], "", ""));
        // The receipt's date is taken from the save result, not from the clock.
        var day = saved.Date!.Value;
        var listed = await new AttendanceHistoryService(_store, _session, _clock, _audit, _audit).LoadRangeAsync(MenuId.Sorting, day, day);
        var row = Assert.Single(listed.WorkData);
        // 3 × 1250 for the one worker.
        Assert.Equal((saved.WorkDataIds[0], worker, 3750m), (row.Id, row.WorkerId, row.TotalPrice));
    }

    [Fact]
    public async Task Saved_permissions_are_kept_in_the_state()
    {
        await ActivateAsync();
        var users = new UserService(_store, _session, _clock, _audit, _audit, new PasswordHasher());
        var clerk = await users.SaveWithResultAsync(new AppUser { UserName = "nv1", FullName = "Nhân viên", UserTypeId = 3 }, "Password1");
        // Permission ids 2 and 10000 must be stored as DelegateIds in the same order.
        await users.SavePermissionsWithResultAsync(clerk.Id, [2, 10000]);
        var stored = (await _store.ReadAsync()).Users.Single(u => u.Id == clerk.Id);
        Assert.Equal([2, 10000], stored.DelegateIds);
    }
}
