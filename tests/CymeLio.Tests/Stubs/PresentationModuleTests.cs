/*
 * Drives the mobile presentation view models end to end against the application services and
 * checks the messages, counts and navigation requests each one produces. Every test except the
 * sign-in one logs in as admin first. Each builds a view model over a freshly constructed service
 * and the shared PresentationContext, runs its commands in the order a user would, then reads both
 * the view model state and what MobileUi recorded. Opened pages, shares, main and login
 * transitions and remembered password values pile up in MobileUi across one test, so assertions
 * such as Single() depend on how many requests came before.
 */
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;
using CymeLio.Infrastructure.Security;
using CymeLio.Presentation;
using CymeLio.Presentation.Modules;
using CymeLio.Tests.Infrastructure;

namespace CymeLio.Tests.Stubs;

/// <summary>The presentation modules the WPF shell leaves out, driven through their view models as the mobile front end
/// would: a Mobile session, the services over RemoteAppStore, and the sync stand-in on a loopback port.</summary>
public sealed class PresentationModuleTests() : StandInTest(AppPlatform.Mobile, 1)
{
    /// <summary>
    /// One object fills every front-end interface, so tests learn what a view model asked for by
    /// reading its lists and counters.
    /// </summary>
    private readonly MobileUi _ui = new();
    /// <summary>
    /// Set only in InitializeAsync, after the base initialization has run, so the constructor must
    /// not read it.
    /// </summary>
    private PresentationContext _context = null!;

    public override async Task InitializeAsync()
    {
        await base.InitializeAsync();
        // MobileUi fills five of the context's parameters and Tracking two, in the order the
        // constructor declares them.
        _context = new PresentationContext(_ui, _ui, _ui, _session, _clock, Tracking, _ui, _ui, Tracking);
    }

    /// <summary>
    /// These expression-bodied properties build a new service on every access; Auth also gets a new
    /// MemorySessionStore each time, so that store is never shared between two uses of Auth.
    /// </summary>
    private AuthenticationService Auth => new(_store, new PasswordHasher(), new MemorySessionStore(), _session, _clock, Tracking, _ui, _ui);
    private UserService Users => new(_store, _session, _clock, Tracking, _ui, new PasswordHasher());
    private GroupService Groups => new(_store, _session, _clock, Tracking, _ui);
    private CatalogService Catalog => new(_store, _session, _clock, Tracking, _ui);
    private AttendanceService Attendance => new(_store, _session, _clock, Tracking, _ui);
    private ReportService Reports => new(_store, _session, _clock, Tracking, _ui);
    private WorkerService Workers => new(_store, _session, _clock, Tracking, _ui);

    /// <summary>
    /// The returned user is discarded; tests that need it read _session.User instead.
    /// </summary>
    private Task LoginAsync() => Auth.LoginAsync("admin", Password, false);

    private async Task<long> WorkerAsync(string code, string name, string department)
    {
        // First throws if factory 1 has no part with this department code; the worker is attached
        // to that part only.
        var part = (await _store.ReadAsync()).Parts.First(p => p.DepartmentCode == department && p.FactoryId == 1);
        // SaveAsync's result, used by callers as the worker's id, is returned.
        return await Workers.SaveAsync(new Worker { Code = code, FullName = name }, [part.Id]);
    }

    [Fact]
    public async Task Sign_in_with_user_name_and_password_then_welcome_and_change_account()
    {
        var login = new LoginViewModel(Auth, _context);
        await login.LoadAsync();
        Assert.False(login.IsSetup); // the first admin is set up on the server
        (login.UserName, login.Password) = ("admin", "sai-mat-khau");
        // A wrong password must set Error and leave Mains at 0, so the main page is not shown.
        await login.LoginCommand.ExecuteAsync();
        Assert.Equal(("Tên đăng nhập hoặc mật khẩu không đúng.", 0), (login.Error, _ui.Mains));

        login.Password = Password;
        await login.LoginCommand.ExecuteAsync();
        // Success clears Error and calls ShowMainAsync exactly once.
        Assert.Equal(("", 1, "admin"), (login.Error, _ui.Mains, _session.User?.UserName));

        var welcome = new WelcomeViewModel(Auth, _context);
        Assert.Equal("Hi, trị!", welcome.Hello);
        // Changing account ends the session and shows the login page, as the next assertion
        // checks.
        await welcome.ChangeAccountCommand.ExecuteAsync();
        Assert.Equal((1, (AppUser?)null), (_ui.Logins, _session.User));
    }

    [Fact]
    public async Task My_account_changes_the_password_with_the_current_one_through_the_server()
    {
        await LoginAsync();
        var kept = await _ui.ReadAsync(_session.User!.Id);
        Assert.True(kept != Password && new PasswordHasher().Verify(Password, kept!)); // only a hash stays on the device
        // The account view model needs both services: Auth for the sign-in side and AccountService
        // for the password change.
        var account = new AccountViewModel(Auth, new AccountService(_store, new PasswordHasher(), _session, _clock, Tracking, _ui), _context);
        await account.LoadAsync();
        Assert.Equal(("Quản trị", ""), (account.Name, account.CurrentPassword));
        account.Password = "ngan12";
        // CurrentPassword is still empty here, yet the error names the length rule, so a short new
        // password is reported first.
        await account.SaveCommand.ExecuteAsync();
        Assert.Equal(("Mật khẩu cần ít nhất 8 ký tự.", "Password"), (account.Error, account.InvalidField));

        account.Password = "MatKhau@2027";
        // With the length fixed, the empty current password becomes the reported error.
        await account.SaveCommand.ExecuteAsync();
        Assert.Equal("Mật khẩu hiện tại không đúng.", account.Error);
        account.CurrentPassword = Password;
        // A correct change signs the user out and sends them to the login page once.
        await account.SaveCommand.ExecuteAsync();
        Assert.Equal(("", 1, (AppUser?)null), (account.Error, _ui.Logins, _session.User));
        // The old password no longer signs in, which shows the change reached the server.
        await Assert.ThrowsAsync<PermissionException>(LoginAsync);
        Assert.Equal("admin", (await Auth.LoginAsync("admin", "MatKhau@2027", false)).UserName);
    }

    [Fact]
    public async Task Settings_export_the_log_files_and_leave_demo_data_to_devices_without_a_server()
    {
        await LoginAsync();
        var settings = new SettingsViewModel(Auth, new MaintenanceService(_store, _session, _clock, Tracking, _ui),
            new AuditDispatcher(_store, Tracking, _session, _clock, _ui), Tracking, Tracking, _context);
        // Each export goes through ShareAsync, so Shared holds them in command order.
        await settings.ExportAuditCommand.ExecuteAsync();
        await settings.ExportIssuesCommand.ExecuteAsync();
        Assert.Equal(["Nhật ký thao tác", "Báo cáo lỗi để phân tích"], _ui.Shared.Select(share => share.Title));
        Assert.Contains("ui.action", File.ReadAllText(_ui.Shared[1].Path)); // the first export is logged before the second
        // Demo data is refused on this server-backed store and the refusal is reported through
        // Error.
        await settings.DemoCommand.ExecuteAsync();
        Assert.Equal("Máy chủ đã dùng dữ liệu chung. Không thêm dữ liệu minh họa trên thiết bị.", settings.Error);
    }

    [Fact]
    public async Task A_new_user_is_saved_and_given_mobile_permissions()
    {
        await LoginAsync();
        // Id 0 opens the editor for a new user; SavedUser is filled only after a successful save.
        var editor = new UserEditViewModel(0, Users, _context);
        await editor.LoadAsync();
        // An empty draft fails on the full name first, and InvalidField names the property to
        // focus.
        await editor.SaveCommand.ExecuteAsync();
        Assert.Equal(("Nhập họ và tên tài khoản.", "FullName"), (editor.Error, editor.InvalidField));

        (editor.Draft.FullName, editor.Draft.UserName, editor.Password) = ("Nhân viên Một", "nv1", "MatKhau@01");
        await editor.SaveCommand.ExecuteAsync();
        var id = editor.SavedUser!.Id;
        // Saving a new user opens its permission page, keyed by the new id and MenuId.Users, with
        // the default MobileMenus area.
        Assert.Equal(("", new PageRequest(PageKind.Permissions, id, MenuId.Users)), (editor.Error, _ui.Opened.Single()));
        var saved = new UserEditViewModel(id, Users, _context);
        await saved.LoadAsync();
        // This command opens the same kind of page but overrides Area with WpfMenus.
        await saved.WpfPermissionsCommand.ExecuteAsync();
        Assert.Equal(PermissionArea.WpfMenus, _ui.Opened.Last().Area);

        var permissions = new PermissionEditorViewModel(id, Users, _context);
        await permissions.LoadAsync();
        // Turning on the mobile flag and one menu yields the two rights counted below.
        permissions.MobileEnabled = true;
        permissions.MobileMenus.Single(row => row.Id == (int)MenuId.Workers).IsSelected = true;
        await permissions.SaveCommand.ExecuteAsync();
        var users = new UsersViewModel(Users, _context);
        await users.LoadAsync();
        var row = users.Rows.Single(item => item.Id == id);
        Assert.Equal(("", "nv1", "2 quyền"), (permissions.Error, row.Subtitle, row.Amount)); // Mobile app (1) and Công nhân (100)
        Assert.Equal("nv1", (await Auth.LoginAsync("nv1", "MatKhau@01", false)).UserName); // the Mobile app right lets them in
    }

    [Fact]
    public async Task A_packing_group_is_saved_and_a_member_goes_on_temporary_leave()
    {
        await LoginAsync();
        long[] workers = [await WorkerAsync("CN000021", "Nguyễn Thị Hoa", "DG"), await WorkerAsync("CN000022", "Lê Thị Mai", "DG")];
        // The last argument picks members: it builds a picker over the offered options, opens
        // every row, confirms, and returns the ids the confirm callback received, or null if it
        // never ran.
        var edit = new GroupEditViewModel(0, Groups, _context, async options =>
        {
            long[]? picked = null;
            var picker = new GroupMemberPickerViewModel(options, ids => { picked = ids; return Task.CompletedTask; });
            foreach (var row in picker.Rows) await row.OpenCommand!.ExecuteAsync();
            await picker.ConfirmCommand.ExecuteAsync();
            return picked;
        });
        await edit.LoadAsync();
        // Saving before a name is set must fail with the name message.
        await edit.SaveCommand.ExecuteAsync();
        Assert.Equal("Nhập tên nhóm.", edit.Error);
        (edit.Draft.Name, edit.Draft.Code) = ("Nhóm đóng gói 1", "DG01");
        // The picker adds both DG workers created above, which gives Members.Count 2.
        await edit.AddMembersCommand.ExecuteAsync();
        await edit.SaveCommand.ExecuteAsync();
        Assert.Equal(("", 2), (edit.Error, edit.Members.Count));

        var groups = new GroupsViewModel(true, Groups, _context);
        await groups.LoadAsync();
        var group = Assert.Single(groups.Rows);
        // Both members start as working, hence 2 and 0.
        Assert.Equal("2 đang làm · 0 tạm nghỉ", group.Metadata);
        var leave = new LeaveMembersViewModel(group.Id, Groups, _context);
        await leave.LoadAsync();
        // Pausing the second worker moves one count from active to paused and names the worker in
        // Success.
        await leave.SetWorkingAsync(leave.Members.Single(row => row.Id == workers[1]), false);
        Assert.Equal(("Đã xác nhận tạm nghỉ: Lê Thị Mai.", 1, 1), (leave.Success, leave.ActiveCount, leave.PausedCount));
    }

    [Fact]
    public async Task A_cutting_machine_and_a_serial_of_its_department_are_saved_and_listed()
    {
        await LoginAsync();
        var machines = new MachinesViewModel(Catalog, _context);
        await machines.LoadAsync();
        // Add does not create a machine; it opens an editor page whose Id and PartId feed the next
        // view models.
        await machines.AddCommand.ExecuteAsync();
        var page = _ui.Opened.Single(); // the editor page for a new machine of the Cắt bánh department
        var machine = new MachineEditViewModel(page.Id, Catalog, _context);
        await machine.LoadAsync();
        machine.Code = "MC0001";
        // Code alone is not enough: the missing name is reported through NameError.
        await machine.SaveCommand.ExecuteAsync();
        Assert.Equal("Vui lòng nhập tên máy.", machine.NameError);
        machine.Name = "Máy cắt 1";
        await machine.SaveCommand.ExecuteAsync();
        // The list was loaded before the save, so it must be refreshed to show the new machine.
        await machines.RefreshCommand.ExecuteAsync();
        Assert.Equal(("", "MC0001 Máy cắt 1"), (machine.Error, string.Join(";", machines.Rows.Select(row => row.Subtitle + " " + row.Name))));

        // Id 0 makes a new serial under the same part the machine page used.
        var serial = new SerialEditViewModel(0, page.PartId, Catalog, _context);
        await serial.LoadAsync();
        (serial.Code, serial.Name) = ("SR0001", "Serial cắt 1");
        await serial.SaveCommand.ExecuteAsync();
        var serials = new SerialsViewModel(page.PartId, Catalog, _context);
        await serials.LoadAsync();
        Assert.Equal(("", "SR0001 Serial cắt 1"), (serial.Error, string.Join(";", serials.Rows.Select(row => row.Subtitle + " " + row.Name))));
    }

    [Fact]
    public async Task A_cutting_receipt_is_entered_and_shown_in_the_attendance_statistics()
    {
        await LoginAsync();
        await WorkerAsync("CN000041", "Phạm Văn Dũng", "CB");
        await WorkerAsync("CN000042", "Võ Văn Tâm", "CB");
        var part = (await _store.ReadAsync()).Parts.First(p => p.DepartmentCode == "CB").Id;
        // The work item's 2000 price is what the receipt totals below are derived from.
        await Catalog.SaveAsync(new CatalogInput(CatalogKind.Works, 0, part, "CB0002", "Cắt bánh lớn", 2000m, 2, true));
        await Catalog.SaveAsync(new CatalogInput(CatalogKind.Machines, 0, part, "MC0001", "Máy cắt 1", 0, 0, true));
        await Catalog.SaveAsync(new CatalogInput(CatalogKind.Serials, 0, part, "SR0001", "Serial cắt 1", 0, 0, true));
        var cutting = new CuttingAttendanceViewModel(Attendance, _context);
        await cutting.LoadAsync();
        await cutting.Rows.Single(row => row.Subtitle == "CB0002").OpenCommand!.ExecuteAsync(); // product, then machine, Serial
        // Choosing the product refills Rows with the single machine, then with the single serial.
        await cutting.Rows.Single().OpenCommand!.ExecuteAsync();
        await cutting.Rows.Single().OpenCommand!.ExecuteAsync();
        // ToArray copies the rows first, so opening each worker does not disturb the loop over
        // Rows.
        foreach (var worker in cutting.Rows.ToArray()) await worker.OpenCommand!.ExecuteAsync();
        await cutting.ConfirmWorkersCommand.ExecuteAsync();
        // All quantities are still zero, so saving is refused.
        await cutting.SaveCommand.ExecuteAsync();
        Assert.Equal("Cần nhập ít nhất một số lượng lớn hơn 0.", cutting.Error);
        // One product line exists; setting 10 on it lets the save go through.
        cutting.Lines.Single().NumberText = "10";
        await cutting.SaveCommand.ExecuteAsync();
        Assert.Equal(("", "20.000 đ", "MC0001 · Máy cắt 1"), (cutting.Error, cutting.Receipt?.Total, cutting.Receipt?.Machine)); // 10 × 2 000 đ

        var reports = new ReportsViewModel(Reports, _context);
        await reports.LoadAsync();
        var row = reports.Rows.Single(item => item.Id == part);
        // The part's row adds both workers' receipts: 2 entries, 2 workers and 20,000 in total,
        // which also equals the report total here.
        Assert.Equal(("20.000 đ", "2 lượt chấm · 2 công nhân", "20.000 đ"), (row.Amount, row.Subtitle, reports.Total));
        await row.OpenCommand!.ExecuteAsync();
        // Opening the row opens a page whose Id, From and To select the receipts listed next.
        var page = _ui.Opened.Single();
        var receipts = new ReportWorkersViewModel(page.Id, page.From, page.To, Reports, _context);
        await receipts.LoadAsync();
        // The first receipt is enough because both carry the same split line.
        var detail = new ReportDetailViewModel(receipts.Rows.First().Id, Reports, _context);
        await detail.LoadAsync();
        // Each of the two workers' receipts carries the 10 units at half the price.
        Assert.Equal(("Cắt bánh", "10,00 × 1.000 đ", "10.000 đ"), (receipts.Title, detail.Lines.Single().Subtitle, detail.Total));
    }
}

/// <summary>What the mobile front end supplies around the view models: navigation, dialogs that confirm, shares, the device and
/// the remembered password hash of the signed-in account.</summary>
internal sealed class MobileUi : IAppNavigator, IUserDialogs, IFileShare, IDeviceContextProvider, IInternetConnection, ICurrentCredentialStore
{
    /// <summary>
    /// Keyed by user id; holds whatever SaveAsync was last given for that user.
    /// </summary>
    private readonly Dictionary<long, string> _passwords = [];
    public List<PageRequest> Opened { get; } = [];
    public List<(string Path, string Title)> Shared { get; } = [];
    public int Mains { get; private set; }
    public int Logins { get; private set; }

    /// <summary>
    /// Requests are only recorded, never acted on, so tests inspect Opened for the target page.
    /// </summary>
    public Task OpenAsync(PageRequest request) { Opened.Add(request); return Task.CompletedTask; }
    public Task BackAsync() => Task.CompletedTask;
    public Task ShowMainAsync() { Mains++; return Task.CompletedTask; }
    public Task ShowLoginAsync() { Logins++; return Task.CompletedTask; }
    public Task AlertAsync(string title, string message) => Task.CompletedTask;
    /// <summary>
    /// Always accepts, so commands that ask for confirmation carry on.
    /// </summary>
    public Task<bool> ConfirmAsync(string title, string message, string accept = "Xác nhận") => Task.FromResult(true);
    /// <summary>
    /// Returns the ids of enabled options in their given order, cut to maximum, as if the user
    /// picked them all.
    /// </summary>
    public Task<long[]> SelectManyAsync(string title, IReadOnlyList<SelectionOption> options, int maximum = int.MaxValue) =>
        Task.FromResult(options.Where(option => option.IsEnabled).Take(maximum).Select(option => option.Id).ToArray());
    public Task ShareAsync(string path, string title) { Shared.Add((path, title)); return Task.CompletedTask; }
    public DeviceContext Get() => new("1.0", "phone", Guid.Empty.ToString("D"), "Android");
    /// <summary>
    /// Always reports a connection, so view models never take an offline branch.
    /// </summary>
    public Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);
    /// <summary>
    /// Null when nothing was saved for this user or after ClearAsync.
    /// </summary>
    public Task<string?> ReadAsync(long userId) => Task.FromResult(_passwords.GetValueOrDefault(userId));
    /// <summary>
    /// The remember flag is not consulted; the value is stored either way, replacing any earlier
    /// one.
    /// </summary>
    public Task SaveAsync(long userId, string password, bool remember) { _passwords[userId] = password; return Task.CompletedTask; }
    /// <summary>
    /// Removes the entries of all users, not only the signed-in one.
    /// </summary>
    public Task ClearAsync() { _passwords.Clear(); return Task.CompletedTask; }
}
