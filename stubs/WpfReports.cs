// Stands in for the company's sync server's WPF report service (not part of the program): prepared reports in bundles, payroll calculation and payroll adjustments.
using System.Security.Cryptography;
using System.Text.Json;
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;
using static CymeLio.Stubs.SyncEndpoints;

namespace CymeLio.Stubs;

/// <summary>A prepared report, bound to database/user/device/factory; its payload is served in pages until released.</summary>
public sealed class StubBundle
{
    public Guid Id { get; init; }
    public string Scope { get; init; } = "";
    public string Kind { get; init; } = "";
    public int Year { get; init; }
    public int Month { get; init; }
    public string Fingerprint { get; init; } = "";
    public byte[]? Payload { get; set; }
}

/// <summary>An advance, bonus, punishment, reward, tax, uniform or support recorded through {kind}/change; done once a calculation deducted it.</summary>
public sealed class StubAdjustment
{
    public string Kind { get; init; } = "";
    public long Id { get; init; }
    public long WorkerId { get; init; }
    public long FactoryId { get; init; }
    public DateOnly Date { get; init; }
    public long Price { get; init; }
    public string Note { get; init; } = "";
    public long CreatedByUserId { get; init; }
    public DateTimeOffset CreatedDateTime { get; init; }
    public int IsDone { get; set; }
    public int IsDeleted { get; set; }
}

/// <summary>The shape every WpfWork{X}Mutation shares.</summary>
public sealed record AdjustmentChange(Guid RequestId, Guid DatabaseId, string BundleId, string Scope, long WorkerId, long FactoryId,
    DateOnly Date, long Price, string Note, long Id = 0);

public sealed partial class SyncState
{
    private const int PageSize = WpfReportChunk.PageSize;
    public readonly Dictionary<Guid, StubBundle> Bundles = [];
    public readonly List<StubAdjustment> Adjustments = [];
    private readonly Dictionary<Guid, Answer> _reportAnswers = [];

    /// <summary>Route → item name in the answer, payroll format version that first carries it, rights to create and to delete one.</summary>
    private static readonly Dictionary<string, (string Item, int Version, ActionPermission Create, ActionPermission Delete)> AdjustmentKinds = new()
    {
        ["uniforms"] = ("uniform", 3, ActionPermission.CreateWorkUniform, ActionPermission.DeleteWorkUniform),
        ["punishments"] = ("punishment", 4, ActionPermission.CreateWorkPunishment, ActionPermission.DeleteWorkPunishment),
        ["advances"] = ("advance", 5, ActionPermission.CreateWorkAdvance, ActionPermission.DeleteWorkAdvance),
        ["taxes"] = ("tax", 6, ActionPermission.CreateWorkTax, ActionPermission.DeleteWorkTax),
        ["supports"] = ("support", 7, ActionPermission.CreateWorkSupport, ActionPermission.DeleteWorkSupport),
        ["bonuses"] = ("bonus", 8, ActionPermission.CreateWorkBonus, ActionPermission.DeleteWorkBonus),
        ["rewards"] = ("reward", 9, ActionPermission.CreateWorkReward, ActionPermission.DeleteWorkReward)
    };

    public static IEnumerable<string> AdjustmentRoutes => AdjustmentKinds.Keys;

    private static object Item(StubAdjustment a) => a.Kind switch
    {
        "uniforms" => new WpfWorkUniform(a.Id, a.WorkerId, a.FactoryId, a.Date, a.Price, a.Note, a.IsDone, a.CreatedByUserId, a.CreatedDateTime),
        "punishments" => new WpfWorkPunishment(a.Id, a.WorkerId, a.FactoryId, a.Date, a.Price, a.Note, a.IsDone, a.CreatedByUserId, a.CreatedDateTime),
        "advances" => new WpfWorkAdvance(a.Id, a.WorkerId, a.FactoryId, a.Date, a.Price, a.Note, a.IsDone, a.CreatedByUserId, a.CreatedDateTime),
        "taxes" => new WpfWorkTax(a.Id, a.WorkerId, a.FactoryId, a.Date, a.Price, a.Note, a.IsDone, a.CreatedByUserId, a.CreatedDateTime),
        "supports" => new WpfWorkSupport(a.Id, a.WorkerId, a.FactoryId, a.Date, a.Price, a.Note, a.IsDone, a.CreatedByUserId, a.CreatedDateTime),
        "bonuses" => new WpfWorkBonus(a.Id, a.WorkerId, a.FactoryId, a.Date, a.Price, a.Note, a.IsDone, a.CreatedByUserId, a.CreatedDateTime),
        _ => new WpfWorkReward(a.Id, a.WorkerId, a.FactoryId, a.Date, a.Price, a.Note, a.IsDone, a.CreatedByUserId, a.CreatedDateTime)
    };

    /// <summary>Reports are for the WPF program only.</summary>
    public ValueTask<object?> RequireWpfAsync(EndpointFilterInvocationContext invocation, EndpointFilterDelegate next) =>
        Of(invocation.HttpContext).Session.Platform == AppPlatform.Wpf ? next(invocation) : ValueTask.FromResult<object?>(Answer.Refuse(403, "Báo cáo này chỉ có trên WPF."));

    /// <summary>The caller signed in at the X-Factory-Id factory and the scope its reports are bound to: database/user/device/factory.</summary>
    private (Caller Caller, CurrentSession Session, string Scope) ReportScope(HttpContext context)
    {
        var (caller, session) = SignedIn(context);
        return (caller, session, $"{DatabaseId}/{caller.User.Id}/{context.Request.Headers["X-Device-Id"]}/{session.ActiveFactoryId}");
    }

    private async Task<IResult> GatedAsync(Func<Task<IResult>> run)
    {
        await Gate.WaitAsync();
        try { return await run(); }
        finally { Gate.Release(); }
    }

    private static long[] FactoriesOf(AppState state, Worker worker) =>
        [.. state.WorkerFactoryMemberships.Where(m => m.WorkerId == worker.Id).Select(m => m.FactoryId).Append(worker.FactoryId).Distinct().Order()];

    /// <summary>prepare: builds the report from the state and keeps it as a bundle; answers its manifest.</summary>
    public async Task<IResult> PrepareReportAsync(HttpContext context)
    {
        var request = await context.Request.ReadFromJsonAsync<WpfPrepareReport>(JsonSerializerOptions.Web) ?? throw new JsonException();
        var (caller, session, scope) = ReportScope(context);
        var state = Seen(caller, session);
        var factory = session.ActiveFactoryId;
        return await GatedAsync(() =>
        {
            byte[] payload;
            if (request.Kind == "payroll")
            {
                if (!PayrollAccess.CanView(caller.User, factory)) throw new PermissionException("Bạn không có quyền xem bảng lương tại xưởng này.");
                if (request.Month is < 1 or > 12 || request.Year is < 2000 or > 9999 || request.FormatVersion is < 0 or > 10)
                    throw new ValidationException("Tháng lương hoặc định dạng không hợp lệ.");
                payload = Payroll(request, caller.User, state, factory);
            }
            else if (request.Kind is "imports" or "reconciliations")
            {
                if (factory is not (1 or 5)) throw new ValidationException("Chọn Xưởng 1 hoặc Xưởng 5.");
                if (!Access.Can(caller.User, request.Kind == "imports" ? MenuId.WorkImportList : MenuId.WorkImportResults, AppPlatform.Wpf, factory))
                    throw new PermissionException("Bạn không có quyền xem báo cáo này tại xưởng đã chọn.");
                if (request.From is not { } from || request.To is not { } to || from > to) throw new ValidationException("Khoảng ngày không hợp lệ.");
                payload = request.Kind == "imports" ? ImportReports(state, factory, from, to) : Reconciliations(state, factory, from, to);
            }
            else throw new ValidationException("Loại báo cáo không hợp lệ.");
            if (payload.Length > WpfPayrollPayload.TransferLimit) throw new ValidationException(WpfPayrollPayload.CompressionRequired);
            var bundle = new StubBundle
            {
                Id = Guid.NewGuid(), Scope = scope, Kind = request.Kind, Year = request.Year, Month = request.Month,
                Fingerprint = Convert.ToHexString(SHA256.HashData(payload)), Payload = payload
            };
            Bundles[bundle.Id] = bundle;
            return Task.FromResult<IResult>(Results.Json(new WpfReportManifest(bundle.Id, scope, bundle.Fingerprint, payload.Length,
                (payload.Length + PageSize - 1) / PageSize, caller.Session.Id, Vietnam(caller.Session.ExpiresAt),
                request.Kind == "payroll" && PayrollAccess.CanPrint(caller.User, factory))
                { FactoryId = factory, DatabaseId = DatabaseId, PagesPerRequest = 4 }, JsonSerializerOptions.Web));
        });
    }

    /// <summary>Per worker: the month's receipts (their amounts summed) and adjustments, in the format the client asked for.</summary>
    private byte[] Payroll(WpfPrepareReport request, AppUser user, AppState state, long factory)
    {
        var (year, month, version, now) = (request.Year, request.Month, request.FormatVersion, Vietnam(Clock.Now));
        bool InMonth(DateOnly day) => day.Year == year && day.Month == month;
        var receipts = state.WorkData.Where(r => r.IsActive && InMonth(r.AttendanceDate())).OrderBy(r => r.Id).ToArray();
        var adjustments = Adjustments.Where(a => a.IsDeleted == 0 && (factory == 0 || a.FactoryId == factory) && InMonth(a.Date)).OrderBy(a => a.Id).ToArray();
        var paid = receipts.Select(r => r.WorkerId).Concat(adjustments.Select(a => a.WorkerId)).ToHashSet();
        var workers = state.Workers.Where(w => w.IsActive && (factory == 0 || w.FactoryId == factory) || paid.Contains(w.Id)).OrderBy(w => w.Id).ToArray();
        var parts = state.Parts.ToDictionary(p => p.Id);
        var works = state.Works.ToDictionary(w => w.Id);
        var details = state.WorkDataDetails.Where(d => d.IsActive).ToLookup(d => d.WorkDataId);
        var created = request.IncludeReceiptCreatedAt ? receipts.ToDictionary(r => r.Id, r => Vietnam(r.CreatedDateTime)) : null;
        WpfPayrollReceipt Receipt(WorkData r) => new(r.Id, r.WorkerId, r.PartId, parts.GetValueOrDefault(r.PartId)?.Name ?? "", Vietnam(r.AttendanceTime()),
            r.TotalPrice, r.IsLockedForPayroll() ? 1 : 0, r.WorkGroupDataId > 0,
            [.. details[r.Id].OrderBy(d => d.Id).Select(d => new WpfPayrollLine(d.Id, d.WorkCodeSnapshot is { Length: > 0 } code ? code : works.GetValueOrDefault(d.WorkId)?.Code ?? "",
                d.ProductName(works.GetValueOrDefault(d.WorkId)!), d.Number, d.Price, d.Number * d.Price))]) { FactoryId = r.FactoryId };
        WpfPayrollWorker Person(Worker w) => new(w.Id, w.Code, w.FullName.Length > 0 ? w.FullName : w.Name, w.IsActive, w.DepartmentIds()) { FactoryIds = FactoriesOf(state, w) };
        if (version < 2)
            return JsonSerializer.SerializeToUtf8Bytes(new WpfPayrollData(year, month, now, [.. workers.Select(Person)],
                [.. parts.Values.Select(p => new WpfReportPart(p.Id, p.Name))], [.. receipts.Select(Receipt)]) { ReceiptCreatedAt = created }, JsonSerializerOptions.Web);
        var receiptsOf = receipts.ToLookup(r => r.WorkerId);
        var adjustmentsOf = adjustments.ToLookup(a => (a.WorkerId, a.Kind));
        var payments = workers.Select(w =>
        {
            var mine = receiptsOf[w.Id].Select(Receipt).ToArray();
            StubAdjustment[] Mine(string kind) => version >= AdjustmentKinds[kind].Version ? [.. adjustmentsOf[(w.Id, kind)]] : [];
            T[]? Items<T>(string kind) => version >= AdjustmentKinds[kind].Version ? [.. Mine(kind).Select(a => (T)Item(a))] : null;
            long[]? Ids(string kind) => version >= AdjustmentKinds[kind].Version ? [.. Mine(kind).Select(a => a.Id)] : null;
            long Sum(string kind) => Mine(kind).Sum(a => a.Price);
            var document = new WpfWorkerPaymentDocument(version - 1, year, month, Person(w),
                [.. mine.Select(r => r.PartId).Concat(w.DepartmentIds()).Distinct().Order().Where(parts.ContainsKey).Select(id => new WpfReportPart(id, parts[id].Name))], mine)
            {
                WorkUniforms = Items<WpfWorkUniform>("uniforms"), WorkPunishments = Items<WpfWorkPunishment>("punishments"),
                WorkAdvances = Items<WpfWorkAdvance>("advances"), WorkTaxes = Items<WpfWorkTax>("taxes"), WorkSupports = Items<WpfWorkSupport>("supports"),
                WorkBonuses = Items<WpfWorkBonus>("bonuses"), WorkRewards = Items<WpfWorkReward>("rewards"), WorkContributions = version >= 10 ? [] : null
            };
            var days = mine.GroupBy(r => DateOnly.FromDateTime(r.RecordedAt.DateTime)).OrderBy(g => g.Key)
                .Select(g => new WpfWorkerPaymentDay(g.Key, g.Sum(r => WageAmounts.WholeDong(r.Amount)), [.. g.Select(r => r.Id).Order()]));
            return new WpfWorkerPayment(w.Id, w.Id, [.. mine.Select(r => r.Id)], $"{year:0000}{month:00}", mine.Sum(r => WageAmounts.WholeDong(r.Amount)),
                new WpfWorkerPaymentDetails(mine.Length, mine.Sum(r => r.Lines.Length), [.. days]), document,
                Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(document, JsonSerializerOptions.Web))), user.Id, now)
            {
                WorkUniformIds = Ids("uniforms"), WorkPunishmentIds = Ids("punishments"), WorkAdvanceIds = Ids("advances"), WorkTaxIds = Ids("taxes"),
                WorkSupportIds = Ids("supports"), WorkBonusIds = Ids("bonuses"), WorkRewardIds = Ids("rewards"), WorkContributionIds = version >= 10 ? [] : null,
                WorkUniformPrice = Sum("uniforms"), WorkPunishmentPrice = Sum("punishments"), WorkAdvancePrice = Sum("advances"), WorkTaxPrice = Sum("taxes"),
                WorkSupportPrice = Sum("supports"), WorkBonusPrice = Sum("bonuses"), WorkRewardPrice = Sum("rewards")
            };
        }).ToArray();
        var package = JsonSerializer.SerializeToUtf8Bytes(new WpfWorkerPaymentPackage(version, year, month, now, payments) { ReceiptCreatedAt = created }, JsonSerializerOptions.Web);
        return request.AcceptCompressedPayroll ? WpfPayrollPayload.Compress(package) : package;
    }

    private static string Named(string? name, long id) => string.IsNullOrWhiteSpace(name) ? "Sản phẩm #" + id : name;

    /// <summary>The factory's work-import receipts of the days, deleted ones marked.</summary>
    private byte[] ImportReports(AppState state, long factory, DateOnly from, DateOnly to) => JsonSerializer.SerializeToUtf8Bytes(
        Imports.Receipts.Where(r => r.FactoryId == factory && r.BusinessDate >= from && r.BusinessDate <= to).OrderBy(r => r.Id)
            .Select(r => new WpfImportReport(r.Id, r.BusinessDate, Vietnam(r.CreatedDateTime), NameOf(state, r.CreatedByUserId),
                r.ApprovedDateTime is { } approved ? Vietnam(approved) : null, r.ApprovedByUserId is null ? null : NameOf(state, r.ApprovedByUserId), r.Status,
                [.. Imports.Details.Where(d => d.WorkImportId == r.Id).OrderBy(d => d.WorkId)
                    .Select(d => new WpfImportLine(d.Id, d.WorkCodeSnapshot ?? "", Named(d.WorkNameSnapshot, d.WorkId), d.Number))], !r.IsActive)).ToArray(),
        JsonSerializerOptions.Web);

    /// <summary>The factory's reconciliations (not reopened) of the days.</summary>
    private byte[] Reconciliations(AppState state, long factory, DateOnly from, DateOnly to) => JsonSerializer.SerializeToUtf8Bytes(
        Imports.Checkings.Where(c => c.IsActive && c.FactoryId == factory && c.BusinessDate >= from && c.BusinessDate <= to).OrderBy(c => c.Id)
            .Select(c => new WpfReconciliationReport(c.Id, c.Code ?? "", c.BusinessDate, Vietnam(c.CreatedDateTime), NameOf(state, c.CreatedByUserId),
                [.. (c.Result ?? []).Select(x => new WpfReconciliationLine(x.Id, x.Code ?? "", Named(x.Name, x.Id), x.Number1, x.Number2, x.Result))])).ToArray(),
        JsonSerializerOptions.Web);

    /// <summary>bundles/{id}/{page}?pages=n: up to n pages of 256 KiB from the page on.</summary>
    public Task<IResult> ReportPageAsync(HttpContext context, Guid bundleId, int page, int? pages)
    {
        var (_, _, scope) = ReportScope(context);
        return GatedAsync(() =>
        {
            if (!Bundles.TryGetValue(bundleId, out var bundle) || bundle.Payload is not { } payload)
                throw new DataConflictException("Gói báo cáo đã được giải phóng hoặc không tồn tại. Tải lại báo cáo.");
            if (bundle.Scope != scope) throw new PermissionException("Gói báo cáo thuộc tài khoản, thiết bị hoặc xưởng khác.");
            var count = pages ?? 1;
            if (page < 0 || page >= (payload.Length + PageSize - 1) / PageSize || count is < 1 or > WpfReportChunk.MaximumPagesPerRequest)
                throw new ValidationException("Trang báo cáo không hợp lệ.");
            var start = page * PageSize;
            return Task.FromResult<IResult>(Results.Json(new WpfReportChunk(page, payload[start..Math.Min(payload.Length, start + count * PageSize)]), JsonSerializerOptions.Web));
        });
    }

    /// <summary>release: drops the bundle's payload (a bundle already gone is released too).</summary>
    public async Task<IResult> ReleaseReportAsync(HttpContext context)
    {
        var request = await context.Request.ReadFromJsonAsync<WpfReleaseReport>(JsonSerializerOptions.Web) ?? throw new JsonException();
        var owner = $"{DatabaseId}/{Of(context).User.Id}/{context.Request.Headers["X-Device-Id"]}/";
        return await GatedAsync(() =>
        {
            if (Bundles.TryGetValue(request.BundleId, out var bundle))
            {
                if (!bundle.Scope.StartsWith(owner, StringComparison.Ordinal)) throw new PermissionException("Gói báo cáo thuộc tài khoản hoặc thiết bị khác.");
                bundle.Payload = null;
            }
            return Task.FromResult<IResult>(Results.Json(new WpfReportReleased(request.BundleId, true), JsonSerializerOptions.Web));
        });
    }

    /// <summary>calculate: locks the printed receipts for payroll and marks the deducted adjustments done; a request id seen before gets the same answer.</summary>
    public async Task<IResult> CalculatePayrollAsync(HttpContext context)
    {
        var request = await context.Request.ReadFromJsonAsync<WpfPayrollCalculation>(JsonSerializerOptions.Web) ?? throw new JsonException();
        var (caller, session, scope) = ReportScope(context);
        var factory = session.ActiveFactoryId;
        return await GatedAsync(async () =>
        {
            if (_reportAnswers.TryGetValue(request.RequestId, out var seen)) return seen;
            if (!PayrollAccess.CanPrint(caller.User, factory)) throw new PermissionException("Thiếu quyền in lương.");
            if (request.Scope != scope) throw new PermissionException("Bộ lương thuộc cơ sở dữ liệu, tài khoản, thiết bị hoặc xưởng khác.");
            if (!Guid.TryParse(request.BundleId, out var id) || !Bundles.TryGetValue(id, out var bundle) || bundle.Scope != scope ||
                bundle.Kind != "payroll" || bundle.Fingerprint != request.Fingerprint)
                throw new DataConflictException("Bộ lương đã thay đổi. Tải lại tháng lương.");
            (string Kind, long[]? Ids)[] sent = [("uniforms", request.WorkUniformIds), ("punishments", request.WorkPunishmentIds), ("advances", request.WorkAdvanceIds),
                ("taxes", request.WorkTaxIds), ("supports", request.WorkSupportIds), ("bonuses", request.WorkBonusIds), ("rewards", request.WorkRewardIds)];
            var items = sent.SelectMany(k => (k.Ids ?? []).Distinct().Select(item => Adjustments.FirstOrDefault(a => a.Kind == k.Kind && a.Id == item &&
                a.IsDeleted == 0 && a.IsDone == 0 && (factory == 0 || a.FactoryId == factory)))).ToArray();
            if (items.Any(a => a is null) || request.WorkContributionIds is { Length: > 0 })
                throw new DataConflictException("Khoản điều chỉnh lương đã thay đổi hoặc đã được trừ. Tải lại tháng lương.");
            await Store.UpdateAsync(all =>
            {
                var rows = request.ReceiptIds.Distinct().Select(receipt => all.WorkData.FirstOrDefault(r => r.Id == receipt && r.IsActive &&
                    (factory == 0 || r.FactoryId == factory) && r.AttendanceDate() is var day && day.Year == bundle.Year && day.Month == bundle.Month)).ToArray();
                if (rows.Any(r => r is null || r.IsLockedForPayroll()))
                    throw new DataConflictException("Phiếu chấm công đã thay đổi hoặc đã tính lương. Tải lại tháng lương.");
                foreach (var row in rows) (row!.PayrollLocked, row.Status) = (true, 1);
                return rows.Length;
            });
            foreach (var item in items) item!.IsDone = 1;
            var ack = new WpfPayrollAcknowledgement(request.RequestId, request.BundleId, request.ReceiptIds, request.PdfSha256)
            {
                WorkUniformIds = request.WorkUniformIds, WorkPunishmentIds = request.WorkPunishmentIds, WorkAdvanceIds = request.WorkAdvanceIds,
                WorkTaxIds = request.WorkTaxIds, WorkSupportIds = request.WorkSupportIds, WorkBonusIds = request.WorkBonusIds,
                WorkRewardIds = request.WorkRewardIds, WorkContributionIds = request.WorkContributionIds
            };
            return _reportAnswers[request.RequestId] = new Answer(200, JsonSerializer.Serialize(ack, JsonSerializerOptions.Web), []);
        });
    }

    /// <summary>{kind}/change: records (Id 0) or deletes (Id &gt; 0) an adjustment on an open payroll bundle and releases that bundle;
    /// refused (accepted false) for a worker outside the scope's factory, a price not above 0 or a date outside the bundle's month.</summary>
    public async Task<IResult> ChangeAdjustmentAsync(HttpContext context, string kind)
    {
        using var buffer = new MemoryStream();
        await context.Request.Body.CopyToAsync(buffer);
        var bytes = buffer.ToArray();
        var change = JsonSerializer.Deserialize<AdjustmentChange>(bytes, JsonSerializerOptions.Web) ?? throw new JsonException();
        var (caller, session, scope) = ReportScope(context);
        var state = Seen(caller, session);
        var (item, _, create, delete) = AdjustmentKinds[kind];
        return await GatedAsync(() =>
        {
            if (_reportAnswers.TryGetValue(change.RequestId, out var seen)) return Task.FromResult<IResult>(seen);
            if (change.DatabaseId != DatabaseId) throw new DataConflictException(DatabaseRecreated);
            if (change.Scope != scope) throw new PermissionException("Yêu cầu thuộc cơ sở dữ liệu, tài khoản, thiết bị hoặc xưởng khác.");
            if (!Access.CanPerform(caller.User, change.Id == 0 ? create : delete, AppPlatform.Wpf, change.FactoryId))
                throw new PermissionException("Bạn không có quyền " + (change.Id == 0 ? "tạo" : "xóa") + " khoản này tại xưởng đã chọn.");
            var factory = session.ActiveFactoryId;
            var bundle = Guid.TryParse(change.BundleId, out var id) && Bundles.TryGetValue(id, out var found) && found.Scope == scope &&
                found.Kind == "payroll" && found.Payload is not null ? found : null;
            var worker = state.Workers.FirstOrDefault(w => w.Id == change.WorkerId && w.IsActive);
            var existing = change.Id > 0 ? Adjustments.FirstOrDefault(a => a.Kind == kind && a.Id == change.Id && a.IsDeleted == 0) : null;
            var refusal = bundle is null ? "Bộ lương đã thay đổi. Tải lại tháng lương."
                : worker is null || factory > 0 && change.FactoryId != factory || !FactoriesOf(state, worker).Contains(change.FactoryId) ? "Công nhân không thuộc xưởng đã chọn."
                : change.Price <= 0 ? "Số tiền phải lớn hơn 0."
                : change.Date.Year != bundle.Year || change.Date.Month != bundle.Month ? "Ngày phải thuộc tháng lương đang mở."
                : (change.Note ?? "").Length > 1000 ? "Ghi chú tối đa 1000 ký tự."
                : change.Id > 0 && (existing is null || existing.IsDone != 0 || (existing.WorkerId, existing.FactoryId, existing.Date, existing.Price, existing.Note) !=
                    (change.WorkerId, change.FactoryId, change.Date, change.Price, change.Note)) ? "Chỉ xóa được khoản mới chưa trừ lương."
                : null;
            if (refusal is null)
            {
                if (existing is not null) existing.IsDeleted = 1;
                else Adjustments.Add(existing = new StubAdjustment
                {
                    Kind = kind, Id = Adjustments.Where(a => a.Kind == kind).Select(a => a.Id).DefaultIfEmpty().Max() + 1, WorkerId = change.WorkerId,
                    FactoryId = change.FactoryId, Date = change.Date, Price = change.Price, Note = change.Note ?? "", CreatedByUserId = caller.User.Id,
                    CreatedDateTime = Vietnam(Clock.Now)
                });
                bundle!.Payload = null;
            }
            var answer = new Dictionary<string, object?>
            {
                ["requestId"] = change.RequestId, ["requestHash"] = Convert.ToHexString(SHA256.HashData(bytes)), ["databaseId"] = change.DatabaseId,
                ["scope"] = change.Scope, ["accepted"] = refusal is null, ["message"] = refusal ?? "", [item] = refusal is null ? Item(existing!) : null,
                ["isDeleted"] = refusal is null && change.Id > 0, ["releasedBundleId"] = refusal is null ? bundle!.Id : null
            };
            return Task.FromResult<IResult>(_reportAnswers[change.RequestId] = new Answer(200, JsonSerializer.Serialize(answer, JsonSerializerOptions.Web), []));
        });
    }
}

public static class WpfReportEndpoints
{
    public static void MapWpfReports(this RouteGroupBuilder signedIn, SyncState sync)
    {
        var reports = signedIn.MapGroup("wpf-reports").AddEndpointFilter(sync.RequireWpfAsync);
        reports.MapPost("prepare", Handler(sync.PrepareReportAsync));
        reports.MapGet("bundles/{bundleId:guid}/{page:int}", sync.ReportPageAsync);
        reports.MapPost("release", Handler(sync.ReleaseReportAsync));
        reports.MapPost("calculate", Handler(sync.CalculatePayrollAsync));
        foreach (var kind in SyncState.AdjustmentRoutes) reports.MapPost(kind + "/change", Handler(c => sync.ChangeAdjustmentAsync(c, kind)));
    }
}
