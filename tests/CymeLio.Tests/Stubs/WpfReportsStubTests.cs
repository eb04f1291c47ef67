/*
 * Drives the WPF report endpoints of the stub server through RemoteAppStore.SendWpfReportAsync,
 * after signing in through AuthenticationService under a fixed database id. The helpers first seed
 * data through the application services: workers, catalog products and attendance receipts.
 * DownloadAsync then runs "prepare" and fetches the bundle page by page, checking the manifest and
 * the SHA-256 fingerprint of the reassembled bytes. PayrollAsync builds on it to decode the
 * compressed payroll package. The facts check that payroll sums attendance, that advances/change
 * feeds the next payroll or refuses a zero price, that "calculate" locks receipts, and that the
 * imports report lists an import created after mobile attendance.
 */
using System.Security.Cryptography;
using System.Text.Json;
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Infrastructure.Security;
using CymeLio.Infrastructure.Transport;
using CymeLio.Tests.Infrastructure;

namespace CymeLio.Tests.Stubs;

/// <summary>api/sync/wpf-reports/* of the stand-in, through RemoteAppStore.SendWpfReportAsync, the bundles checked as the WPF report source checks them.</summary>
public sealed class WpfReportsStubTests() : StandInTest(AppPlatform.Wpf, 1)
{
    /// <summary>
    /// Passed to the server as --database-id, so manifests, scopes and advances can be checked
    /// against this exact id.
    /// </summary>
    private static readonly Guid Database = Guid.Parse("0b7d3c2e-5a41-4f0e-8e6a-3d2c1b0a9f87");
    /// <summary>
    /// Web defaults write camelCase names; the fingerprint and request-hash checks serialize with
    /// these same options so their bytes match the server's.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// One ListAuditWriter fills both audit-related constructor slots of every service built here.
    /// </summary>
    private readonly ListAuditWriter _audit = new();

    protected override string[] Arguments() => ["--database-id", Database.ToString()];

    /// <summary>
    /// Signing in through the shared store and session sets _session.User and ServerSessionId,
    /// which DownloadAsync checks against each manifest.
    /// </summary>
    protected override Task SignInAsync() =>
        new AuthenticationService(_store, new PasswordHasher(), _remembered, _session, _clock, _audit, _audit).LoginAsync("ADMIN1", "", false);

    /// <summary>
    /// Taken from the test clock, not the system time, so the payroll month and import dates follow
    /// _clock.
    /// </summary>
    private DateOnly Today => DateOnly.FromDateTime(_clock.Now);

    /// <summary>
    /// Part 1 gives the code "CN000001"; the worker is saved under that one part, and its new id is
    /// returned.
    /// </summary>
    private async Task<long> WorkerAsync(long part) =>
        await new WorkerService(_store, _session, _clock, _audit, _audit).SaveAsync(new Worker { Code = "CN00000" + part, FullName = "Lê Văn Cường" }, [part]);

    /// <summary>
    /// Part 1 gives product code "SP0001" at a unit price of 1250, the price the payroll total is
    /// multiplied from.
    /// </summary>
    private async Task<long> ProductAsync(long part) => await new CatalogService(_store, _session, _clock, _audit, _audit)
        .SaveAsync(new CatalogInput(CatalogKind.Works, 0, part, "SP000" + part, "Sản phẩm " + part, 1250m, 2, true));

    /// <summary>
    /// Saves one attendance per number, each for the single worker and product, and collects every
    /// WorkDataId in save order. The store and session are parameters so the mobile session can
    /// record through the same helper.
    /// </summary>
    private async Task<long[]> AttendanceAsync(IAppStore store, CurrentSession session, MenuId menu, long product, long worker, long group, params decimal[] numbers)
    {
        var ids = new List<long>();
        foreach (var number in numbers)
            ids.AddRange((await new AttendanceService(store, session, _clock, _audit, _audit)
                .SaveAsync(new AttendanceInput(menu, [worker], group, 0, 0, [new AttendanceQuantity(product, number)], "", ""))).WorkDataIds);
        return [.. ids];
    }

    /// <summary>prepare, then the pages, with the checks ServerReportSource.Download makes.</summary>
    private async Task<(WpfReportManifest Manifest, byte[] Bytes)> DownloadAsync(WpfPrepareReport request)
    {
        // The scope must start with "database/userId/" and end with "/1", and the manifest must
        // name factory 1, this database and the current server session.
        var manifest = await _store.SendWpfReportAsync<WpfReportManifest>("prepare", request);
        Assert.StartsWith($"{Database}/{_session.User!.Id}/", manifest.Scope);
        Assert.EndsWith("/1", manifest.Scope);
        Assert.Equal((1L, Database, _session.ServerSessionId), (manifest.FactoryId, manifest.DatabaseId, manifest.SessionId));
        // PageCount must be the ceiling of Length / 262144: for a Length of 300000, (300000 +
        // 262143) / 262144 = 2 pages.
        Assert.Equal((manifest.Length + 262143) / 262144, manifest.PageCount);
        Assert.True(manifest.OfflineUntil > DateTimeOffset.UtcNow);
        using var bytes = new MemoryStream();
        // The step is clamped to at least 1, so a PagesPerRequest of 0 cannot keep the loop from
        // advancing.
        for (var page = 0; page < manifest.PageCount; page += Math.Max(1, manifest.PagesPerRequest))
        {
            // The count is capped at the pages left, and a count of 1 omits "?pages=". With 5
            // pages and 2 per request, the requests start at pages 0, 2 and 4, fetching 2, 2 and 1
            // pages.
            var count = Math.Min(Math.Max(1, manifest.PagesPerRequest), manifest.PageCount - page);
            var chunk = await _store.SendWpfReportAsync<WpfReportChunk>($"bundles/{manifest.BundleId:D}/{page}{(count == 1 ? "" : $"?pages={count}")}", null);
            // Each chunk's Index is its first page, and its size is count full pages except at the
            // end. For a Length of 300000 fetched one page at a time, page 1 holds 300000 − 262144
            // = 37856 bytes.
            Assert.Equal((page, Math.Min(count * 262144, manifest.Length - page * 262144)), (chunk.Index, chunk.Data.Length));
            bytes.Write(chunk.Data);
        }
        // The fingerprint is the uppercase hex SHA-256 of all the pages joined in order.
        Assert.Equal(manifest.Fingerprint, Convert.ToHexString(SHA256.HashData(bytes.ToArray())));
        return (manifest, bytes.ToArray());
    }

    private async Task<(WpfReportManifest Manifest, WpfWorkerPaymentPackage Package)> PayrollAsync()
    {
        // Payroll for the clock's month at format version 10 with compression accepted. The bytes
        // must therefore be compressed, and they are decoded with WpfPayrollPayload before the
        // JSON is read.
        var (manifest, bytes) = await DownloadAsync(new WpfPrepareReport(Guid.NewGuid(), "payroll", Today.Year, Today.Month, FormatVersion: 10) { AcceptCompressedPayroll = true });
        Assert.True(WpfPayrollPayload.IsCompressed(bytes));
        return (manifest, JsonSerializer.Deserialize<WpfWorkerPaymentPackage>(WpfPayrollPayload.Decode(bytes), Json)!);
    }

    /// <summary>
    /// Each advance carries a fresh request id and is tied to the manifest's bundle id and scope,
    /// so the server can match it to that bundle.
    /// </summary>
    private static WpfWorkAdvanceMutation Advance(WpfReportManifest manifest, long worker, DateOnly date, long price) =>
        new(Guid.NewGuid(), Database, manifest.BundleId.ToString("D"), manifest.Scope, worker, 1, date, price, "Tạm ứng giữa tháng");

    [Fact]
    public async Task Payroll_of_the_month_sums_the_saved_attendance_per_worker()
    {
        var worker = await WorkerAsync(1);
        // Two receipts, of quantities 3 and 2, for the same worker and product with group 0.
        var receipts = await AttendanceAsync(_store, _session, MenuId.Sorting, await ProductAsync(1), worker, 0, 3m, 2m);
        var (_, package) = await PayrollAsync();
        var payment = package.Payments.Single(p => p.WorkerId == worker);
        // (3 + 2) × 1250; the document's fingerprint is the one ReadPaymentPackage recomputes.
        Assert.Equal(6250m, payment.Price);
        // The payment lists its work-data ids in ascending order, so the receipts are sorted
        // before comparing.
        Assert.Equal(receipts.Order(), payment.WorkDataIds);
        Assert.Equal(payment.Fingerprint, Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(payment.WorkData, Json))));
    }

    [Fact]
    public async Task An_advance_saved_through_advances_change_shows_in_the_next_payroll()
    {
        var worker = await WorkerAsync(1);
        var (manifest, _) = await PayrollAsync();
        var mutation = Advance(manifest, worker, Today, 500_000);
        var result = await _store.SendWpfReportAsync<WpfWorkAdvanceResult>("advances/change", mutation);
        // RequestHash must equal the uppercase hex SHA-256 of the mutation as serialized with the
        // Web options.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(mutation, Json))), result.RequestHash);
        // An accepted advance releases the bundle it was made against and records the signed-in
        // user as its creator.
        Assert.Equal((true, manifest.BundleId, _session.User!.Id), (result.Accepted, result.ReleasedBundleId, result.Advance.CreatedByUserId));
        // A new PayrollAsync prepares a fresh bundle, which now carries the advance's amount and
        // id.
        var payment = (await PayrollAsync()).Package.Payments.Single(p => p.WorkerId == worker);
        Assert.Equal(500_000L, payment.WorkAdvancePrice);
        Assert.Equal([result.Advance.Id], payment.WorkAdvanceIds);
    }

    [Fact]
    public async Task An_advance_without_a_positive_price_is_refused_and_keeps_the_bundle()
    {
        var worker = await WorkerAsync(1);
        var (manifest, _) = await PayrollAsync();
        var result = await _store.SendWpfReportAsync<WpfWorkAdvanceResult>("advances/change", Advance(manifest, worker, Today, 0));
        // A price of 0 is refused with that message, with no advance and no released bundle.
        Assert.Equal((false, "Số tiền phải lớn hơn 0.", null, null), (result.Accepted, result.Message, result.Advance, result.ReleasedBundleId));
        // This fetch of page 0 from the same bundle is expected to complete, since the refusal
        // kept the bundle.
        await _store.SendWpfReportAsync<WpfReportChunk>($"bundles/{manifest.BundleId:D}/0", null);
    }

    [Fact]
    public async Task A_calculation_locks_the_printed_receipts_for_payroll()
    {
        var worker = await WorkerAsync(1);
        var receipts = await AttendanceAsync(_store, _session, MenuId.Sorting, await ProductAsync(1), worker, 0, 3m);
        var (manifest, _) = await PayrollAsync();
        // The calculation quotes the downloaded bundle's id, scope and fingerprint, the receipt
        // ids to lock, a 64-character PdfSha256 and an empty advance list.
        var request = new WpfPayrollCalculation(Guid.NewGuid(), manifest.BundleId.ToString("D"), manifest.Scope, manifest.Fingerprint, receipts, new string('A', 64))
            { WorkAdvanceIds = [] };
        var ack = await _store.SendWpfReportAsync<WpfPayrollAcknowledgement>("calculate", request);
        // The acknowledgement echoes the request id, bundle id and PdfSha256, and returns an empty
        // advance list.
        Assert.Equal((request.RequestId, request.BundleId, request.PdfSha256, 0), (ack.RequestId, ack.BundleId, ack.PdfSha256, ack.WorkAdvanceIds!.Length));
        Assert.Equal(receipts, ack.ReceiptIds);
        var payment = (await PayrollAsync()).Package.Payments.Single(p => p.WorkerId == worker);
        // After the calculation, the next payroll shows the single receipt with Status 1.
        Assert.Equal(1, Assert.Single(payment.WorkData.Receipts).Status);
    }

    [Fact]
    public async Task An_imports_report_lists_a_created_work_import()
    {
        // Đóng gói (part 6) output is what a warehouse import takes in.
        var worker = await WorkerAsync(6);
        var product = await ProductAsync(6);
        // Packing groups and their attendance are kept from the mobile app.
        var mobileSession = new CurrentSession(AppPlatform.Mobile) { FactoryId = 1 };
        using var mobile = new RemoteAppStore(_server.Urls.First(), mobileSession, new MemorySessionStore());
        mobileSession.BeginAction("app.start");
        await new AuthenticationService(mobile, new PasswordHasher(), new MemorySessionStore(), mobileSession, _clock, _audit, _audit).LoginAsync("admin", "Admin@2026", false);
        // A group in part 6 holding the worker, so the packing attendance below is recorded for
        // that group.
        var group = await new GroupService(mobile, mobileSession, _clock, _audit, _audit).SaveAsync(new WorkerGroup { PartId = 6, Code = "NHOM01", Name = "Nhóm 1" }, [worker]);
        await AttendanceAsync(mobile, mobileSession, MenuId.Packing, product, worker, group, 4m);
        // The availability's SourceVersion must be quoted back in the import input.
        var available = await _store.ReadWorkImportAvailabilityAsync(1, Today);
        _store.WorkImportJournal = new MemoryJournal();
        // Creates an import of "4.00" of the product, dated today, for factory 1 and this
        // database.
        var created = await _store.SubmitWorkImportAsync(new RemoteCall("workImport.create")
            { FactoryId = 1, DatabaseId = Database, WorkImport = new WorkImportInput(Today, available.SourceVersion, [new WorkImportLine(product, "4.00")]) });
        // An imports report for today only; the year and month are 0 because the date range is
        // given.
        var (_, bytes) = await DownloadAsync(new WpfPrepareReport(Guid.NewGuid(), "imports", 0, 0, Today, Today));
        var row = Assert.Single(JsonSerializer.Deserialize<WpfImportReport[]>(bytes, Json)!);
        // The single row is the created import: status 0, not deleted, with one line named "Sản
        // phẩm 6" of quantity 4.
        Assert.Equal((created.Id, 0, false, "Sản phẩm 6", 4m), (row.Id, row.Status, row.Deleted, Assert.Single(row.Lines).Name, row.Lines[0].Quantity));
    }
}
