using System.Text.Json;
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Presentation;
using CymeLio.Wpf.Reports;
using CymeLio.Wpf.ViewModels;

namespace CymeLio.Wpf.Tests;

/// <summary>Menu "In lương theo tháng" against the server stand-in, with a WPF session of no factory (the combined X1 + X5 month)
/// wired as App wires it. The month cache is kept with ProtectedData, which Linux lacks: the steps before it are tested.</summary>
public sealed class PayrollCombinedMonthTests : StandInTest
{
    /// <summary>
    /// ArgumentsAsync passes this same id, so Released can build the cache folder the source reads.
    /// </summary>
    private static readonly Guid Database = Guid.Parse("5c1f7a2e-9b34-4d6e-a8f1-2e7d4c3b1a90");
    private long _x5Department;
    private PayrollJournal _journal = null!;
    private ServerReportSource _source = null!;

    protected override Task<string[]> ArgumentsAsync() => Task.FromResult<string[]>(["--database-id", Database.ToString()]);

    public override async Task InitializeAsync()
    {
        await base.InitializeAsync();
        // Departments are a fixed catalog: the stand-in seeds Lựa bánh at X5.
        _x5Department = (await _store.ReadAsync()).Parts.Single(p => p.FactoryId == 5 && p.DepartmentCode == "LB").Id;
        _journal = new PayrollJournal(Path.Combine(_folder, "payroll-journal"));
        _source = new ServerReportSource(new WpfReportTransport(_store), _session, _journal, Path.Combine(_folder, "report-cache"),
            deviceId: _device.Get().DeviceId);
    }

    /// <summary>
    /// The payroll month of the test clock's current day.
    /// </summary>
    private PayrollMonth Month => PayrollMonth.From(_clock.Now);

    private async Task<long> WorkerAsync(long factory, string code)
    {
        // Each worker is saved at its own factory; the factory scope ends when the save returns.
        using var _ = _session.UseFactory(factory);
        return await new WorkerService(_store, _session, _clock, _tracking, _device)
            .SaveAsync(new Worker { Code = code, FullName = "Công nhân " + code, FactoryId = factory }, [factory == 5 ? _x5Department : 1]);
    }

    /// <summary>The month as the stand-in prepares it at the session's factory: with none, the combined X1 + X5 month.</summary>
    private async Task<(WpfReportManifest Manifest, WpfWorkerPayment[] Payments)> MonthAsync()
    {
        var transport = new WpfReportTransport(_store);
        var manifest = await transport.SendAsync<WpfReportManifest>("prepare",
            new WpfPrepareReport(Guid.NewGuid(), "payroll", Month.Year, Month.Month, FormatVersion: 10) { AcceptCompressedPayroll = true }, default);
        using var bytes = new MemoryStream();
        // The payload comes in PageCount chunks, fetched in page order and joined before decoding.
        for (var page = 0; page < manifest.PageCount; page++)
            bytes.Write((await transport.SendAsync<WpfReportChunk>($"bundles/{manifest.BundleId:D}/{page}", null!, default)).Data);
        return (manifest, JsonSerializer.Deserialize<WpfWorkerPaymentPackage>(WpfPayrollPayload.Decode(bytes.ToArray()), JsonSerializerOptions.Web)!.Payments);
    }

    private async Task<WpfReportManifest> X1MonthAsync()
    {
        // Scoped to factory 1, so the X1 month is prepared instead of the combined one.
        using var _ = _session.UseFactory(1);
        return (await MonthAsync()).Manifest;
    }

    /// <summary>A month printed in full: its cache deleted and its release recorded, as DeleteCompletedAsync leaves the factory's folder.</summary>
    private string Released(WpfReportManifest manifest, long factory)
    {
        // Factory 0 gives the combined month's folder, X0. The layout is database (N format), then
        // user id, then X<factory>, then the month key.
        var path = Path.Combine(_folder, "report-cache", Database.ToString("N"), _session.User!.Id.ToString(), "X" + factory, Month.Key + ".dat.release.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Only BundleId and Scope are written, with the camel-case names of the Web options.
        File.WriteAllText(path, JsonSerializer.Serialize(new { manifest.BundleId, manifest.Scope }, JsonSerializerOptions.Web));
        return path;
    }

    private static ReportWorker Person(WpfWorkerPayment p) =>
        new(p.WorkerId, p.WorkData.Worker.Code, p.WorkData.Worker.Name, true, p.WorkData.Worker.PartIds) { FactoryIds = p.WorkData.Worker.FactoryIds };

    [Fact]
    public async Task The_punishment_editor_offers_the_factory_of_a_worker_of_the_combined_month()
    {
        await WorkerAsync(1, "CN000001");
        var (manifest, payments) = await MonthAsync();
        var ui = new PresentationContext(null!, null!, null!, _session, _clock, _tracking, _device, null!, _tracking); // no window here
        var payroll = new PayrollViewModel(_source, new WindowsReportFiles(_journal, _session, _source, Path.Combine(_folder, "payroll-batches")),
            _journal, null!, ui);
        var selection = new PayrollSelection(manifest.BundleId.ToString("D"), manifest.Scope, Month, manifest.Fingerprint, "", null, "",
            [Person(Assert.Single(payments))], []) { FormatVersion = 10, DatabaseId = Database };

        var editor = new WorkPunishmentEditorViewModel(selection, ui, null!, payroll);

        // The punishment rights are the WPF app's: checked as such, the worker's factory is offered.
        Assert.Equal([new PickerOption(1, "Xưởng 1")], editor.PurchaseFactories);
    }

    [Fact]
    public async Task At_exit_a_printed_combined_month_is_calculated_and_released_and_so_is_the_X1_month()
    {
        var first = await WorkerAsync(1, "CN000001");
        var fifth = await WorkerAsync(5, "CN000005");
        using (_session.UseFactory(1))
        {
            var product = await new CatalogService(_store, _session, _clock, _tracking, _device)
                .SaveAsync(new CatalogInput(CatalogKind.Works, 0, 1, "SP0001", "Sản phẩm 1", 1250m, 2, true));
            await new AttendanceService(_store, _session, _clock, _tracking, _device)
                .SaveAsync(new AttendanceInput(MenuId.Sorting, [first], 0, 0, 0, [new AttendanceQuantity(product, 2m)], "", ""));
        }
        var (manifest, payments) = await MonthAsync();
        // In the combined month, each worker carries only its own factory.
        Assert.Equal([(first, new long[] { 1 }), (fifth, [5])], payments.Select(p => (p.WorkerId, p.WorkData.Worker.FactoryIds!)));
        // Printed as the batch runner's last step records it; the X1 month of the same user printed too.
        var receipts = payments.SelectMany(p => p.WorkData.Receipts).Select(r =>
            new PayrollReceipt(r.Id, r.WorkerId, r.PartId, r.Department, r.RecordedAt, r.Amount, r.Status, r.GroupQuantity, []) { FactoryId = r.FactoryId });
        await _journal.CreateAsync(new PayrollSelection(manifest.BundleId.ToString("D"), manifest.Scope, Month, manifest.Fingerprint, "", null, "",
            [.. payments.Select(Person)], [.. receipts]) { FormatVersion = 10, DatabaseId = Database },
            Path.Combine(_folder, "luong.pdf"), path => File.WriteAllText(path, "%PDF-1.4"));
        // Both release markers exist before the exit pass: the combined month under X0 and the X1
        // month under X1.
        string[] released = [Released(manifest, 0), Released(await X1MonthAsync(), 1)];

        // This single exit pass must acknowledge the journal job and delete both markers.
        await _source.ReleaseUnusedAsync(false, default);

        Assert.All(released, path => Assert.False(File.Exists(path)));
        Assert.True(Assert.Single(_journal.Read(manifest.Scope)).Acknowledged);
        // Only the receipt saved at X1 exists. Status 1 shows the acknowledgement made the server
        // calculate it.
        Assert.Equal([1], (await MonthAsync()).Payments.SelectMany(p => p.WorkData.Receipts).Select(r => r.Status));
    }
}
