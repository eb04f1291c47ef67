/*
 * Runs the shell's editing and warehouse jobs end to end against an in-process server. Tests open
 * view models as the shell does: set the factory, load, assert an empty Error, then run a command.
 * Other tests submit RemoteCall objects straight through RemoteAppStore. Results are then read
 * back through freshly built services. InitializeAsync lets the base start the server and activate
 * the admin device first, then finds factory 5's sorting department and builds the shared
 * PresentationContext. Stores opened for extra installations are gathered in _stores and disposed
 * before the base disposes the server.
 */
using System.Text.Json;
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Infrastructure.Security;
using CymeLio.Infrastructure.Transport;
using CymeLio.Presentation;
using CymeLio.Presentation.Modules;
using CymeLio.Stubs;
using CymeLio.Tests.Infrastructure;

namespace CymeLio.Tests.Stubs;

/// <summary>The jobs of the WPF shell against the stand-in: a WPF session activated with a device code, the
/// 003 services and RemoteAppStore wired as App.cs wires them, the 006 editors the shell opens, and the calls 001's view models make.</summary>
public sealed class ShellJobsTests() : StandInTest(AppPlatform.Wpf) // as App.cs: no factory (all factories); each page applies its own
{
    /// <summary>
    /// One MobileUi instance fills every UI slot of the PresentationContext and is the last
    /// argument of each service built below.
    /// </summary>
    private readonly MobileUi _ui = new();
    /// <summary>
    /// Stores of extra installations opened by ActivateAsync(code); kept here so DisposeAsync can
    /// dispose each of them.
    /// </summary>
    private readonly List<RemoteAppStore> _stores = [];
    /// <summary>
    /// Assigned in InitializeAsync once the base has signed in; null! only covers the time before
    /// that.
    /// </summary>
    private PresentationContext _context = null!;
    /// <summary>
    /// Id of the active sorting department at factory 5, found once per test and used as the target
    /// department for transfers and moves.
    /// </summary>
    private long _x5Department;

    // The stand-in as the README starts it (no --state: its seed has the departments), with a second WPF account
    // (a warehouse keeper on another device) to confirm imports.
    protected override string[] Arguments()
    {
        // The users file is written into the base's temp folder, which the base deletes
        // recursively on dispose.
        var users = Path.Combine(_folder, "users.json");
        // Web options give camelCase property names; the second user's device code KHO001 is what
        // the import test activates to confirm as another user.
        File.WriteAllText(users, JsonSerializer.Serialize(new { users = new[] { new StubUser("admin", "Admin@2026", "Quản trị", 1, "ADMIN1"),
            new StubUser("kho", "Kho@2026", "Thủ kho", 2, "KHO001") } }, JsonSerializerOptions.Web));
        // Appended after the base's address, admin and device-code arguments.
        return ["--users", users];
    }

    /// <summary>
    /// Called by the base InitializeAsync after app.start is begun, so every test starts with the
    /// test's own store and session activated by the admin's device code.
    /// </summary>
    protected override Task SignInAsync() => ActivateAsync(_store, _session, _remembered, "ADMIN1");

    public override async Task InitializeAsync()
    {
        // Must run first: it starts the server, builds _store and signs in, and both the
        // department lookup and the context need all three.
        await base.InitializeAsync();
        // DepartmentAsync uses Single, so setup fails for every test if factory 5 has no single
        // active sorting department.
        _x5Department = await DepartmentAsync(MenuId.Sorting, 5);
        // Tracking is passed twice and _ui five times, one for each slot of the constructor.
        _context = new PresentationContext(_ui, _ui, _ui, _session, _clock, Tracking, _ui, _ui, Tracking);
    }

    public override async Task DisposeAsync()
    {
        // Extra stores are disposed first, while the server the base disposes next is still
        // running.
        foreach (var store in _stores) store.Dispose();
        await base.DisposeAsync();
    }

    /// <summary>Another installation, a WPF session of no factory as the test's own, activated with a device code.</summary>
    private async Task<(RemoteAppStore, CurrentSession)> ActivateAsync(string code)
    {
        // A fresh session and memory store per installation keep this activation apart from the
        // test's own session and remembered key.
        var (session, remembered) = (new CurrentSession(AppPlatform.Wpf), new MemorySessionStore());
        // Same server address as the base store.
        var store = new RemoteAppStore(_server.Urls.First(), session, remembered);
        // Registered here so DisposeAsync disposes it.
        _stores.Add(store);
        // Begun before login, as the base does for its own session.
        session.BeginAction("app.start");
        await ActivateAsync(store, session, remembered, code);
        return (store, session);
    }

    /// <summary>An installation's journals (as App.cs sets them), then its activation with a device code.</summary>
    private Task ActivateAsync(RemoteAppStore store, CurrentSession session, MemorySessionStore remembered, string code)
    {
        (store.TransferJournal, store.WorkImportJournal) = (new MemoryJournal(), new MemoryJournal());
        // An empty password with a device code makes LoginAsync a device activation, the same call
        // SyncStandInTests uses.
        return new AuthenticationService(store, new PasswordHasher(), remembered, session, _clock, Tracking, _ui).LoginAsync(code, "", false);
    }

    /// <summary>
    /// Each read of these properties builds a new service over the shared store, session and clock,
    /// so no service instance is reused between calls.
    /// </summary>
    private WorkerService Workers => new(_store, _session, _clock, Tracking, _ui);
    private CatalogService Catalog => new(_store, _session, _clock, Tracking, _ui);
    private AttendanceHistoryService History => new(_store, _session, _clock, Tracking, _ui);
    /// <summary>
    /// Date part of the clock's current time, compared with receipt, import and lot dates.
    /// </summary>
    private DateOnly Today => DateOnly.FromDateTime(_clock.Now);

    /// <summary>As ShellViewModel.OpenAsync opens an editor: the page's factory, then its load.</summary>
    private static async Task<T> OpenAsync<T>(T page, long factory) where T : ViewModelBase
    {
        // The factory is set before LoadAsync, which loads for it; 0 is the all-factories view the
        // worker list can open with.
        page.FactoryId = factory;
        await page.LoadAsync();
        Assert.Equal("", page.Error);
        return page;
    }

    private static async Task RunAsync(ViewModelBase page, AsyncCommand command)
    {
        // The command is awaited to completion before the page's Error is checked.
        await command.ExecuteAsync();
        Assert.Equal("", page.Error);
    }

    [Fact]
    public async Task A_worker_is_added_edited_transferred_to_factory_5_and_deleted()
    {
        // Id 0 opens an empty editor for a new worker; the page's factory is 1.
        var add = await OpenAsync(new WorkerEditViewModel(0, Workers, _context), 1);
        (add.Draft.Code, add.Draft.FullName, add.MainDepartmentId) = ("CN000101", "Nguyễn Văn An", 1);
        await RunAsync(add, add.SaveCommand);
        // SavedResult is filled by the save; its worker id keys every later editor in this test.
        var id = add.SavedResult!.Worker.Id;
        var edit = await OpenAsync(new WorkerEditViewModel(id, Workers, _context), 1);
        edit.Draft.FullName = "Nguyễn Văn Bình";
        await RunAsync(edit, edit.SaveCommand);

        var transfer = await OpenAsync(new WorkerEditViewModel(id, Workers, _context), 1);
        // Picking factory 5 as the assignment makes the next save a transfer rather than a plain
        // edit.
        transfer.AssignmentFactory = transfer.AssignmentFactories.Single(factory => factory.Id == 5);
        transfer.MainDepartmentId = _x5Department;
        await transfer.LoadAsync(); // the profile reloads; the chosen factory stays, its department is asked again
        // Set again after the reload so the save sends the X5 department.
        transfer.MainDepartmentId = _x5Department;
        await RunAsync(transfer, transfer.SaveCommand); // transfer-preview, then workers.transfer
        var moved = (await Workers.LoadAsync()).Workers.Single(w => w.Id == id);
        // TransferConfirmed records that the transfer preview step was passed; the moved worker
        // keeps the edited name and now has factory 5 and the X5 department as its part.
        Assert.Equal((true, "Nguyễn Văn Bình", 5L, _x5Department), (transfer.TransferConfirmed, moved.FullName, moved.FactoryId, moved.PartId));

        // Opened at factory 5, where the worker now belongs.
        var delete = await OpenAsync(new WorkerEditViewModel(id, Workers, _context), 5);
        await RunAsync(delete, delete.DeleteCommand);
        // Delete deactivates the worker: it still loads, with IsActive false.
        Assert.False((await Workers.LoadAsync()).Workers.Single(w => w.Id == id).IsActive);
    }

    [Fact]
    public async Task A_worker_is_added_from_the_list_as_it_opens_at_all_factories()
    {
        var add = await OpenAsync(new WorkerEditViewModel(0, Workers, _context), 0); // "Thêm công nhân" from "Tất cả xưởng"
        // Picking factory 5 in the editor makes it the worker's factory even though the page was
        // opened at factory 0.
        add.AssignmentFactory = add.AssignmentFactories.Single(factory => factory.Id == 5);
        (add.Draft.Code, add.Draft.FullName, add.MainDepartmentId) = ("CN000103", "Phạm Văn Dũng", _x5Department);
        await RunAsync(add, add.SaveCommand);
        // The saved worker takes the picked factory and department, not the page's 0.
        Assert.Equal((5L, _x5Department), (add.SavedResult!.Worker.FactoryId, add.SavedResult.Worker.PartId));
    }

    [Fact]
    public async Task A_typed_worker_is_kept_until_the_user_drops_it()
    {
        var add = await OpenAsync(new WorkerEditViewModel(0, Workers, _context), 1);
        // A freshly opened new worker reports no changes until a field is typed.
        Assert.False(add.HasChanges);
        add.Draft.FullName = "Hoàng Văn Em";
        Assert.True(add.HasChanges); // DetailWindow asks before closing
        Assert.True(await add.ConfirmLeaveAsync()); // the user drops it
        // Dropping the draft resets the typed name to empty and HasChanges to false.
        Assert.Equal(("", false), (add.Draft.FullName, add.HasChanges));
    }

    [Fact]
    public async Task An_attendance_product_is_saved_moved_to_factory_5_and_deleted()
    {
        var add = await OpenAsync(new CatalogEditViewModel(CatalogKind.Works, 0, 1, Catalog, _context), 1);
        (add.Code, add.Name, add.Price) = ("LB0002", "Lựa bánh nhỏ", "1250");
        await RunAsync(add, add.SaveCommand);
        var id = add.SavedResult!.Item.Id;

        // Opened with the product's id, so it edits the existing product.
        var move = await OpenAsync(new CatalogEditViewModel(CatalogKind.Works, id, 0, Catalog, _context), 1);
        // Choosing factory 5 and its department turns the save into a move.
        move.ProductFactory = move.ProductFactories.Single(factory => factory.Id == 5);
        move.SelectedPart = move.Parts.Single(part => part.Id == _x5Department);
        await RunAsync(move, move.SaveCommand);
        // The move returns a new id: a copy is made at X5 instead of the row being changed in
        // place.
        var target = move.SavedResult!.Item.Id;
        var works = (await AllWorksAsync()).ToDictionary(w => w.Id);
        // The X1 product is archived and points at its new X5 copy, with the price kept.
        Assert.Equal((false, target), (works[id].IsActive, works[id].ReplacedById));
        Assert.Equal((true, 5L, _x5Department, 1250m), (works[target].IsActive, works[target].FactoryId, works[target].PartId, works[target].Price));

        // The copy belongs to factory 5, so its delete editor opens there.
        var delete = await OpenAsync(new CatalogEditViewModel(CatalogKind.Works, target, 0, Catalog, _context), 5);
        await RunAsync(delete, delete.DeleteCommand);
        // A deleted product stays listed, with IsActive false.
        Assert.False((await AllWorksAsync()).Single(w => w.Id == target).IsActive);
    }

    private async Task<List<Work>> AllWorksAsync()
    {
        // Factory 0 lists products of every factory, so both the archived X1 row and its X5 copy
        // are found; the scope ends when the method returns.
        using var all = _session.UseFactory(0);
        return (await Catalog.LoadAsync(CatalogKind.Works)).Works;
    }

    [Fact]
    public async Task A_sorting_receipt_is_saved_moved_to_another_date_and_deleted()
    {
        // [1] is the worker's department list; no FactoryId is set on this worker.
        var worker = await Workers.SaveAsync(new Worker { Code = "CN000102", FullName = "Trần Thị Bình" }, [1]);
        // A product in department 1 priced 1250m, used at 3 units below.
        var product = await Catalog.SaveAsync(new CatalogInput(CatalogKind.Works, 0, 1, "LB0003", "Lựa bánh lớn", 1250m, 2, true));
        AttendanceResult saved;
        using (_session.UseFactory(1)) // as AttendanceEntrySession: the entry catalog, then the strict attendance.save
        {
            // The product as the entry catalog lists it, read for its code, name, price and unit.
            var work = (await _store.ReadEntryCatalogAsync(MenuId.Sorting))!.Works.Single(w => w.Id == product);
            // ExpectedLines is built from the catalog's own values so the line the client expects
            // matches the product it saves.
            var input = new AttendanceInput(MenuId.Sorting, [worker], 0, 0, 0, [new AttendanceQuantity(product, 3m)], "", "")
                { ExpectedLines = [new AttendanceSavedLine(product, work.Code, work.Name, 3m, work.Price) { Unit = work.Unit }] };
            // FactoryId and DatabaseId also go on the call itself, not only through the factory
            // scope.
            saved = await _store.SubmitEntryAsync(new RemoteCall("attendance.save") { FactoryId = 1, DatabaseId = _session.DatabaseId, Attendance = input });
        }
        // One worker gives exactly one receipt id.
        var receipt = Assert.Single(saved.WorkDataIds);
        Assert.Equal((Today, 3750m), (saved.Date, saved.Total)); // 3 × 1250

        var redate = await OpenAsync(new AttendanceHistoryDetailViewModel(MenuId.Sorting, receipt, History, _context), 1);
        var day = Today.AddDays(-1);
        // Yesterday, at midnight, is the new date the detail moves the receipt to.
        redate.NewAttendanceDate = day.ToDateTime(TimeOnly.MinValue);
        await RunAsync(redate, redate.EditDateCommand);
        // Yesterday's range must now hold this receipt and nothing else.
        var row = Assert.Single((await History.LoadRangeAsync(MenuId.Sorting, day, day)).WorkData);
        Assert.Equal((receipt, worker, day), (row.Id, row.WorkerId, redate.SavedDate.Date));

        var delete = await OpenAsync(new AttendanceHistoryDetailViewModel(MenuId.Sorting, receipt, History, _context), 1);
        await RunAsync(delete, delete.DeleteCommand);
        // DeletedReceiptIds lists the one receipt removed by the delete.
        Assert.Equal([receipt], delete.DeletedReceiptIds);
        Assert.Empty((await History.LoadRangeAsync(MenuId.Sorting, day, day)).WorkData);
    }

    [Fact]
    public async Task Flour_handling_is_recorded_at_factory_1_and_sorting_at_factory_5()
    {
        // Each call makes its own worker and product in the menu's department at that factory, so
        // the codes must differ.
        var flour = await RecordAsync(MenuId.FlourHandling, 1, "CN000103", "XB0001");
        var sorting = await RecordAsync(MenuId.Sorting, 5, "CN000104", "LB0004");
        // 2 × 1000 each; Xổ bột at X1 is kept under a group receipt.
        Assert.Equal((2000m, true, 2000m), (flour.Total, flour.WorkGroupDataId > 0, sorting.Total));
    }

    [Fact]
    public async Task A_saved_receipts_information_shows_its_trace()
    {
        // One worker gives one receipt id, taken with Single.
        var receipt = (await RecordAsync(MenuId.Sorting, 1, "CN000105", "LB0005")).WorkDataIds.Single();
        var detail = await OpenAsync(new AttendanceHistoryDetailViewModel(MenuId.Sorting, receipt, History, _context), 1);
        Assert.True(await detail.VerifyReceiptInformationAsync()); // "Thông tin phiếu và truy vết"
        // The trace summary names the create action and the receipt's id.
        Assert.Contains($"attendance.create · Phiếu #{receipt}", detail.TraceSummary);
    }

    /// <summary>
    /// Reads the whole state and takes the one active part at the factory whose DepartmentCode
    /// equals the menu's PartCode; Single throws on none or on several.
    /// </summary>
    private async Task<long> DepartmentAsync(MenuId menu, long factory) =>
        (await _store.ReadAsync()).Parts.Single(p => p.FactoryId == factory && p.IsActive && p.DepartmentCode == MenuCatalog.Get(menu).PartCode).Id;

    /// <summary>A worker and a product of the menu's department at the factory, and a receipt of 2 saved as AttendanceEntrySession saves it.</summary>
    private async Task<AttendanceResult> RecordAsync(MenuId menu, long factory, string workerCode, string productCode)
    {
        // The menu decides which department the worker and product join.
        var part = await DepartmentAsync(menu, factory);
        // FactoryId is set so the worker joins the factory passed in, not the session's.
        var worker = await Workers.SaveAsync(new Worker { FactoryId = factory, Code = workerCode, FullName = "Phạm Văn Dũng" }, [part]);
        var product = await Catalog.SaveAsync(new CatalogInput(CatalogKind.Works, 0, part, productCode, "Sản phẩm " + productCode, 1000m, 1, true) { FactoryId = factory });
        // The scope gives the session this factory for the catalog read and the save, and ends
        // when the method returns.
        using var scope = _session.UseFactory(factory);
        var work = (await _store.ReadEntryCatalogAsync(menu))!.Works.Single(w => w.Id == product);
        // Quantity 2 at price 1000m gives the 2000m the flour and sorting test expects.
        var input = new AttendanceInput(menu, [worker], 0, 0, 0, [new AttendanceQuantity(product, 2m)], "", "")
            { ExpectedLines = [new AttendanceSavedLine(product, work.Code, work.Name, 2m, work.Price) { Unit = work.Unit }] };
        return await _store.SubmitEntryAsync(new RemoteCall("attendance.save") { FactoryId = factory, DatabaseId = _session.DatabaseId, Attendance = input });
    }

    [Fact]
    public async Task An_import_is_created_confirmed_by_another_user_and_its_day_reconciled_then_reopened()
    {
        // Today's packing output of 4 at factory 1 is what the import draws on.
        var product = await PackedTodayAsync(4m);
        // The availability's SourceVersion is sent back with the create.
        var available = await _store.ReadWorkImportAvailabilityAsync(1, Today);
        // As WorkImportCreateViewModel.CreateAsync: the quantity typed for the row, formatted.
        var created = (await _store.SubmitWorkImportAsync(new RemoteCall("workImport.create")
        {
            Menu = MenuId.WorkImportCreate, FactoryId = 1, DatabaseId = _session.DatabaseId,
            WorkImport = new WorkImportInput(Today, available.SourceVersion, [new WorkImportLine(product, WorkImportNumbers.Format(WorkImportNumbers.Parse("4")))])
        }))!;

        // The creator may not confirm: the keeper does, from the list of receipts, with the lines shown (StockReportDetailViewModel).
        var (keeperStore, keeper) = await ActivateAsync("KHO001");
        // The keeper reads the receipt through its own store and session, so the confirm is made
        // by a different user than the creator.
        var receipt = await keeperStore.ReadWorkImportReceiptAsync(1, created.Id, MenuId.WorkImportList);
        // The lines are sent back as read, each number formatted again for the call.
        var confirmed = await keeperStore.SubmitWorkImportActionAsync(WarehouseCall("workImport.confirm", keeper, MenuId.WorkImportList, receipt.Id,
            lines: [.. receipt.Lines.Select(line => new WorkImportLine(line.WorkId, WorkImportNumbers.Format(line.Number)))]));
        // Checks the status value and that the creator is the admin and the approver the keeper.
        Assert.Equal((1, _session.User!.Id, keeper.User!.Id), (confirmed.Receipt!.Status, confirmed.Receipt.CreatedByUserId, confirmed.Receipt.ApprovedByUserId));
        // After the confirm, the day's preview holds one row, for the packed product.
        var preview = await _store.ReadWorkImportPreviewAsync(1, Today);
        var difference = Assert.Single(preview.Rows);
        Assert.Equal((product, 4m, 4m, 0m), (difference.Id, difference.Number1, difference.Number2, difference.Result));

        // WorkImportCheckingViewModel closes the day; the reconciliation's detail reopens it with a reason.
        var check = await _store.SubmitWorkImportActionAsync(WarehouseCall("workImportChecking.create", _session, MenuId.WorkImportChecking, 0, preview.SourceVersion));
        // The code joins DS-, today as yyyyMMdd and the check's id, and the preview now reports
        // the day closed.
        Assert.Equal(($"DS-{Today:yyyyMMdd}-{check.Id}", true), (check.Reconciliation!.Code, (await _store.ReadWorkImportPreviewAsync(1, Today)).Closed));
        // Deleting the checking with a reason, from the results menu, reopens the day.
        var reopened = await _store.SubmitWorkImportActionAsync(WarehouseCall("workImportChecking.delete", _session, MenuId.WorkImportResults, check.Id,
            reason: "Mở lại để nhập bổ sung"));
        // The delete answers with the same id and the preview reports the day open again.
        Assert.Equal((check.Id, false), (reopened.Id, (await _store.ReadWorkImportPreviewAsync(1, Today)).Closed));
    }

    /// <summary>As WarehouseActionFlow.ConfirmAsync builds the call.</summary>
    private RemoteCall WarehouseCall(string operation, CurrentSession session, MenuId origin, long id, string version = "", string? reason = null,
        WorkImportLine[]? lines = null) => new(operation)
        { FactoryId = 1, DatabaseId = session.DatabaseId, Id = id, Menu = origin, WorkImport = new WorkImportInput(Today, version, lines ?? []), Reason = reason };

    /// <summary>Today's packing output at X1 (Đóng gói, part 6); packing groups and their attendance are kept from the mobile app.</summary>
    private async Task<long> PackedTodayAsync(decimal number)
    {
        // Department 6 at factory 1, per the summary above.
        var worker = await Workers.SaveAsync(new Worker { Code = "CN000106", FullName = "Lê Văn Cường" }, [6]);
        var product = await Catalog.SaveAsync(new CatalogInput(CatalogKind.Works, 0, 6, "SP0006", "Sản phẩm 6", 1250m, 2, true));
        // A separate mobile session at factory 1; its store is disposed when the method returns.
        var session = new CurrentSession(AppPlatform.Mobile) { FactoryId = 1 };
        using var mobile = new RemoteAppStore(_server.Urls.First(), session, new MemorySessionStore());
        session.BeginAction("app.start");
        // Signs in with user name and password rather than a device code.
        await new AuthenticationService(mobile, new PasswordHasher(), new MemorySessionStore(), session, _clock, Tracking, _ui).LoginAsync("admin", "Admin@2026", false);
        // A group in part 6 holding the one worker; its id goes into the attendance.
        var group = await new GroupService(mobile, session, _clock, Tracking, _ui).SaveAsync(new WorkerGroup { PartId = 6, Code = "NHOM01", Name = "Nhóm 1" }, [worker]);
        await new AttendanceService(mobile, session, _clock, Tracking, _ui)
            .SaveAsync(new AttendanceInput(MenuId.Packing, [worker], group, 0, 0, [new AttendanceQuantity(product, number)], "", ""));
        // Only the product id is needed by the import test.
        return product;
    }

    [Fact]
    public async Task A_product_lot_is_created_edited_and_deleted()
    {
        // As ProductLotEditorViewModel (a new lot is named by the day) and ProductLotsViewModel.DeleteAsync.
        var name = FormattableString.Invariant($"{_clock.Now:dd/MM/yyyy}");
        // Validate builds the change for a new lot, with no existing lot passed.
        var created = await SubmitLotAsync(ProductLots.Create, null, ProductLots.Validate(new("LOT-A1", name, ""), null));
        var lot = await LotAsync(created.Id);
        // The lot takes factory 1 from the call and today as its ProductionLotDate.
        Assert.Equal((1L, "LOT-A1", name, true, Today), (lot.FactoryId, lot.Code, lot.Name, lot.IsActive, lot.ProductionLotDate));

        await SubmitLotAsync(ProductLots.Edit, lot, ProductLots.Validate(new(lot.Code, "Lô ca sáng", " Kiểm lại ", lot), lot));
        var edited = await LotAsync(lot.Id);
        // The note comes back without the spaces it was sent with.
        Assert.Equal(("LOT-A1", "Lô ca sáng", "Kiểm lại"), (edited.Code, edited.Name, edited.Note));

        // The delete sends the lot's current values, built directly without Validate.
        await SubmitLotAsync(ProductLots.Delete, edited, new(edited.Code, edited.Name, edited.Note, edited));
        // Under factory 0 every lot is listed, and the deleted one must not be.
        using (_session.UseFactory(0)) Assert.DoesNotContain((await _store.ReadProductLotsAsync()).Lots, listed => listed.Id == lot.Id);
    }

    /// <summary>
    /// Id 0 when no lot is given, as for a create; every lot call is made at factory 1.
    /// </summary>
    private async Task<Serial> SubmitLotAsync(string operation, Serial? lot, ProductLotChange change) => (await _store.SubmitProductLotAsync(new RemoteCall(operation)
        { Id = lot?.Id ?? 0, FactoryId = 1, DatabaseId = _session.DatabaseId, ProductLot = change }))!;

    private async Task<Serial> LotAsync(long id)
    {
        // Factory 0 lists lots of every factory; the scope ends when the method returns.
        using var all = _session.UseFactory(0);
        return (await _store.ReadProductLotsAsync()).Lots.Single(lot => lot.Id == id);
    }
}
