/*
 * Tests the payroll print journal together with the server report source. Each test saves
 * attendance receipts through the Application services, downloads the month's payroll bundle from
 * the in-process server page by page, records a print job in the journal, then calls
 * SyncPendingAsync. The first test checks that an accepted sync leaves the job ready and
 * acknowledged and moves the receipts to status 1 without changing the pay. The second deletes a
 * receipt between print and sync and checks that the refusal surfaces as a ValidationException
 * while the job stays ready but unacknowledged.
 */
using System.Text.Json;
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;
using CymeLio.Wpf.Reports;

namespace CymeLio.Wpf.Tests;

/// <summary>A recorded print synced by ServerReportSource.SyncPendingAsync against the server stand-in, wired as App wires it.</summary>
public sealed class PayrollJournalSyncTests() : StandInTest(1)
{
    /// <summary>
    /// Used twice: passed to the server as --database-id and stamped as DatabaseId on every printed
    /// selection.
    /// </summary>
    private static readonly Guid Database = Guid.Parse("0b7d3c2e-5a41-4f0e-8e6a-3d2c1b0a9f87");
    private PayrollJournal _journal = null!;
    private ServerReportSource _source = null!;

    /// <summary>
    /// Only the extra arguments are given here; the base initialization puts them after the address
    /// and device code.
    /// </summary>
    protected override Task<string[]> ArgumentsAsync() => Task.FromResult<string[]>(["--database-id", Database.ToString()]);

    public override async Task InitializeAsync()
    {
        // Must run first: it starts the server and fills _folder, _store, _session and _device,
        // which the journal and report source below read.
        await base.InitializeAsync();
        _journal = new PayrollJournal(Path.Combine(_folder, "payroll-journal"));
        _source = new ServerReportSource(new WpfReportTransport(_store), _session, _journal, Path.Combine(_folder, "report-cache"),
            deviceId: _device.Get().DeviceId);
    }

    /// <summary>
    /// Today's month on the app clock; it is used both for the prepare request and for the printed
    /// selection, so the two refer to the same payroll month.
    /// </summary>
    private DateOnly Today => DateOnly.FromDateTime(_clock.Now);

    /// <summary>A worker of Phân loại with one receipt per number of pieces of a 1250 đ product, saved through the Application services.</summary>
    private async Task<(long Worker, long[] Receipts)> AttendanceAsync(params decimal[] numbers)
    {
        // One worker in factory 1 and one Works item priced 1250. Each number becomes its own
        // Sorting attendance save, so AttendanceAsync(3m, 2m) returns two receipt ids worth 3750
        // and 2500.
        var worker = await new WorkerService(_store, _session, _clock, _tracking, _device).SaveAsync(new Worker { Code = "CN000001", FullName = "Lê Văn Cường" }, [1]);
        var product = await new CatalogService(_store, _session, _clock, _tracking, _device)
            .SaveAsync(new CatalogInput(CatalogKind.Works, 0, 1, "SP0001", "Sản phẩm 1", 1250m, 2, true));
        var ids = new List<long>();
        foreach (var number in numbers)
            ids.AddRange((await new AttendanceService(_store, _session, _clock, _tracking, _device)
                .SaveAsync(new AttendanceInput(MenuId.Sorting, [worker], 0, 0, 0, [new AttendanceQuantity(product, number)], "", ""))).WorkDataIds);
        return (worker, [.. ids]);
    }

    /// <summary>
    /// Prepares a payroll bundle for the current month with compressed payroll accepted. It then
    /// fetches manifest.PageCount chunks in order into one buffer, decodes the joined bytes, and
    /// deserializes them with web JSON options. The manifest's BundleId, Scope and Fingerprint are
    /// what PrintAsync records.
    /// </summary>
    private async Task<(WpfReportManifest Manifest, WpfWorkerPaymentPackage Package)> PayrollAsync()
    {
        var transport = new WpfReportTransport(_store);
        var manifest = await transport.SendAsync<WpfReportManifest>("prepare",
            new WpfPrepareReport(Guid.NewGuid(), "payroll", Today.Year, Today.Month, FormatVersion: 10) { AcceptCompressedPayroll = true }, default);
        using var bytes = new MemoryStream();
        // Chunks are appended in page order and decoded only once all are joined.
        for (var page = 0; page < manifest.PageCount; page++)
            bytes.Write((await transport.SendAsync<WpfReportChunk>($"bundles/{manifest.BundleId:D}/{page}", null!, default)).Data);
        return (manifest, JsonSerializer.Deserialize<WpfWorkerPaymentPackage>(WpfPayrollPayload.Decode(bytes.ToArray()), JsonSerializerOptions.Web)!);
    }

    /// <summary>Prints the new receipts of the worker into the journal, as the batch runner's last step does.</summary>
    private Task<PayrollPrintJob> PrintAsync(WpfReportManifest manifest, long worker, long[] receipts, decimal[] amounts) =>
        _journal.CreateAsync(new PayrollSelection(manifest.BundleId.ToString("D"), manifest.Scope, new PayrollMonth(Today.Year, Today.Month),
                manifest.Fingerprint, "", null, "", [new ReportWorker(worker, "CN000001", "Lê Văn Cường", true, [1])],
                [.. receipts.Zip(amounts, (id, amount) => new PayrollReceipt(id, worker, 1, "Phân loại", DateTimeOffset.UtcNow, amount, 0, false, []))])
            { FormatVersion = 10, FactoryId = 1, DatabaseId = Database },
            Path.Combine(_folder, "luong.pdf"), path => File.WriteAllText(path, "%PDF-1.4"));

    [Fact]
    public async Task Syncing_a_printed_job_locks_its_receipts_on_the_server_and_marks_it_acknowledged()
    {
        // Receipts of 3 and 2 pieces; at 1250 each, the printed amounts are 3750 and 2500.
        var (worker, receipts) = await AttendanceAsync(3m, 2m);
        var (manifest, _) = await PayrollAsync();
        var job = await PrintAsync(manifest, worker, receipts, [3750m, 2500m]);

        // Sends the calculation request of every ready, unacknowledged job in the journal; here
        // there is exactly one.
        await _source.SyncPendingAsync(default);

        var synced = Assert.Single(_journal.Read(manifest.Scope));
        Assert.Equal((job.Id, true, true), (synced.Id, synced.Ready, synced.Acknowledged));
        // The next payroll still pays (3 + 2) × 1250, with both receipts now calculated (status 1).
        var payment = (await PayrollAsync()).Package.Payments.Single(p => p.WorkerId == worker);
        // 6250 = 3750 + 2500, so acknowledging a print changes the receipts' status but not what
        // is paid.
        Assert.Equal(6250m, payment.Price);
        Assert.Equal([1, 1], payment.WorkData.Receipts.Select(r => r.Status));
    }

    [Fact]
    public async Task A_printed_job_whose_receipt_was_deleted_stays_pending_when_the_server_refuses_it()
    {
        // A single receipt of 3 pieces, printed as 3750.
        var (worker, receipts) = await AttendanceAsync(3m);
        var (manifest, _) = await PayrollAsync();
        await PrintAsync(manifest, worker, receipts, [3750m]);
        // Deleted on another screen after the print and before the sync.
        Assert.Equal(1, await new AttendanceHistoryService(_store, _session, _clock, _tracking, _device).DeleteAsync(MenuId.Sorting, receipts[0]));

        // The stand-in answers 409, which RemoteAppStore raises as a ValidationException carrying the message.
        var refused = await Assert.ThrowsAsync<ValidationException>(() => _source.SyncPendingAsync(default));
        // The server's refusal text reaches the caller unchanged as the exception message.
        Assert.Equal("Phiếu chấm công đã thay đổi hoặc đã tính lương. Tải lại tháng lương.", refused.Message);

        // The refused job keeps its post-print state, ready but not acknowledged, so it is still
        // pending.
        var pending = Assert.Single(_journal.Read(manifest.Scope));
        Assert.Equal((true, false), (pending.Ready, pending.Acknowledged));
    }
}
