/*
 * Supplies the desktop app's payroll, import and reconciliation reports by asking the server to
 * prepare a bundle, downloading it in fixed-size pages and checking it against the returned
 * manifest. Each manifest is checked for scope, database, factory, server session, SHA-256
 * fingerprint and offline expiry. Payroll months are cached on disk with a phase marker, and a
 * pending adjustment phase is resumed before a cached month is reused. A single-entry gate
 * serializes payroll loading and bundle release, and release walks the cache folder to free older
 * bundles on the server once the journal for their scope is synced.
 */
using System.Buffers;
using System.IO;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Navigation;

namespace CymeLio.Wpf.Reports;

public sealed partial class ServerReportSource : IReportSource, IPreparedPayrollCache, IWorkUniformSource, IWorkPunishmentSource,
    IWorkAdvanceSource, IWorkTaxSource, IWorkSupportSource, IWorkBonusSource, IWorkRewardSource
{
    IWpfReportTransport Transport;
    CurrentSession Session;
    PayrollJournal Journal;
    string Directory;
    string? Device;
    /// <summary>
    /// Clock for every expiry comparison against a manifest's OfflineUntil; defaults to the system
    /// clock when none is injected.
    /// </summary>
    readonly TimeProvider _time;
    /// <summary>
    /// Single-entry semaphore held by LoadPayrollAsync and ReleaseUnusedAsync, so only one of them
    /// reads and rewrites cache files at a time.
    /// </summary>
    readonly SemaphoreSlim _gate;

    public ServerReportSource(IWpfReportTransport transport, CurrentSession session, PayrollJournal journal,
        string directory, TimeProvider? time = null, string? deviceId = null)
    {
        Transport = transport;
        Session = session;
        Journal = journal;
        Directory = directory;
        Device = deviceId;
        _time = time ?? TimeProvider.System;
        _gate = new SemaphoreSlim(1, 1);
    }
    /// <summary>
    /// Identity of the current report context; a value captured before awaits can be compared with
    /// this later to detect a session or factory switch.
    /// </summary>
    ReportOwner CurrentReportOwner => new(Session.User?.Id, Session.DatabaseId, Session.ServerSessionId, Session.ActiveFactoryId);

    /// <summary>
    /// Returns null unless a device id is set, database and server session ids are non-empty, a
    /// user is present, the account is not blocked and the user may print for the factory.
    /// Otherwise it returns a scope such as "G/7/pc1/3" for database G, user 7, device pc1 and
    /// factory 3. That database-first layout is what the prefix filter in SyncPendingAsync relies
    /// on.
    /// </summary>
    internal string? VerifiedJournalScope(long factory) => Device is null || Session.DatabaseId == Guid.Empty ||
        Session.ServerSessionId == Guid.Empty || Session.User is not { } user || Session.AccountBlocked ||
        !PayrollAccess.CanPrint(user, factory, false)
            ? null
            : $"{Session.DatabaseId}/{user.Id}/{Device}/{factory}";

    void RequireReportOwner(ReportOwner owner)
    {
        if (owner != CurrentReportOwner)
        {
            // Raised as a cancellation rather than a data error, so callers treat a changed
            // session like an aborted operation.
            throw new OperationCanceledException("Phiên đã thay đổi. Tải lại tháng lương để xác minh yêu cầu.");
        }
    }

    public async Task SyncPendingAsync(CancellationToken cancellationToken)
    {
        // Without a user, a device id or an unblocked account there is no journal to sync, so the
        // call quietly does nothing.
        if (Session.AccountBlocked || Session.User is not { } user || Device is null)
        {
            return;
        }

        // With no database id every journal scope for this user and device is synced; otherwise
        // only scopes starting with the database id and a slash.
        foreach (var scope in Journal.ScopesFor(user.Id, Device).Where(s => Session.DatabaseId == Guid.Empty ||
                     s.StartsWith(Session.DatabaseId + "/", StringComparison.Ordinal)))
        {
            // The factory scope is entered per iteration and disposed at the end of it, so the
            // permission check below reads the scope's factory, not the caller's.
            using var _ = ReportFactoryScope.Enter(scope, Session, Device);
            if (!PayrollAccess.CanPrint(Session.User, Session.ActiveFactoryId, Session.DatabaseId == Guid.Empty))
            {
                continue;
            }

            await Journal.SyncAsync(scope, this, cancellationToken);
        }
    }

    /// <summary>
    /// Releases cached bundles under the gate; the factory-switching loop below runs entirely
    /// inside that one hold.
    /// </summary>
    public async Task ReleaseUnusedAsync(bool previousSessionOnly, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Factory 0 with a database means an all-factories view: the factory-0 cache is
            // released if the user may view it, then each granted factory with report access.
            if (Session.DatabaseId != Guid.Empty && Session.ActiveFactoryId == 0)
            {
                if (PayrollAccess.CanView(Session.User, 0, false))
                {
                    await ReleaseUnusedCoreAsync(previousSessionOnly, cancellationToken);
                }

                foreach (var grant in Session.User?.FactoryGrants ?? [])
                {
                    if (Access.Can(Session.User, MenuId.Reports, AppPlatform.Wpf, grant.FactoryId))
                    {
                        // The core pass runs with the grant's factory active; disposing the handle
                        // at the end of each iteration restores the previous factory.
                        using var _ = Session.UseFactory(grant.FactoryId);
                        await ReleaseUnusedCoreAsync(previousSessionOnly, cancellationToken);
                    }
                }
            }
            else await ReleaseUnusedCoreAsync(previousSessionOnly, cancellationToken);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Frees bundles listed in this factory's cache folder, skipping exceptPath (compared
    /// case-insensitively, as Windows paths are).
    /// </summary>
    async Task ReleaseUnusedCoreAsync(bool previousSessionOnly, CancellationToken cancellationToken, string? exceptPath = null)
    {
        if (Session.AccountBlocked || Session.User is null) return;
        var folder = CacheFolder();
        if (!System.IO.Directory.Exists(folder))
        {
            return;
        }

        // Completed releases are handled before the per-file loop below.
        await ReleaseCompletedAsync(folder, cancellationToken);
        foreach (var path in System.IO.Directory.EnumerateFiles(folder, "*.dat"))
        {
            if (string.Equals(path, exceptPath, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var cached = Read(path);
            // Only caches below format version 2 that still hold a manifest and are not yet
            // Released are freed here.
            if (cached.Request.FormatVersion >= 2 ||
                cached.Phase == "Released" || cached.Manifest is null)
            {
                continue;
            }

            // With previousSessionOnly, a Complete cache from the current server session is kept,
            // since it is still in use.
            if (previousSessionOnly && cached.Manifest?.SessionId == Session.ServerSessionId && cached.Phase == "Complete")
            {
                continue;
            }

            var manifest = cached.Manifest;
            // The journal for the bundle's scope is synced before the server is told it may drop
            // the bundle.
            await Journal.SyncAsync(manifest.Scope, this, cancellationToken);
            // The Releasing phase is written before the server call, so an interrupted release
            // leaves the file neither Complete nor Released and the next pass retries it.
            cached = cached with { Phase = "Releasing", Manifest = manifest };
            await WriteAsync(path, cached, cancellationToken);
            var released = await Transport.SendAsync<WpfReportReleased>("release",
                new WpfReleaseReport(manifest.BundleId), cancellationToken);
            // A mismatched bundle id or an unconfirmed release throws, ending the pass; files not
            // yet reached are left for a later call.
            if (released.BundleId != manifest.BundleId || !released.Released)
            {
                throw new InvalidDataException("Chưa xác nhận giải phóng gói dữ liệu.");
            }

            // The payload is dropped but the file stays, marked Released, so later passes skip it.
            await WriteAsync(path, cached with { Phase = "Released", Payload = null }, cancellationToken);
        }
    }

    public Task<PayrollSnapshot> LoadPayrollAsync(PayrollMonth month, CancellationToken cancellationToken) =>
        LoadPayrollAsync(month, cancellationToken, null);

    public async Task<PayrollSnapshot> LoadPayrollAsync(PayrollMonth month, CancellationToken cancellationToken,
        IProgress<(int Received, int Total)>? progress)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            Require(MenuId.Reports);
            // Owner is captured once, before any await, and handed to the resume helpers and the
            // cache write so they can compare it with the live session.
            var owner = CurrentReportOwner;
            var path = CachePath(month);
            // A kept adjustment request is verified before the month is used again.
            var saved = Read(path);
            // A cache left in a pending adjustment phase is resumed first, and each helper returns
            // the cache to continue with. Any other phase, or no file at all, passes through
            // unchanged.
            saved = saved?.Phase switch
            {
                "UniformPending" => await ResumeUniformAsync(path, saved, cancellationToken, owner),
                "PunishmentPending" => await ResumePunishmentAsync(path, saved, cancellationToken, owner),
                "AdvancePending" => await ResumeAdvanceAsync(path, saved, cancellationToken, owner),
                "TaxPending" => await ResumeTaxAsync(path, saved, cancellationToken, owner),
                "SupportPending" => await ResumeSupportAsync(path, saved, cancellationToken, owner),
                "BonusPending" => await ResumeBonusAsync(path, saved, cancellationToken, owner),
                "RewardPending" => await ResumeRewardAsync(path, saved, cancellationToken, owner),
                _ => saved
            };
            // A cache is reused only if it is Complete, written at the current format version and
            // its manifest still passes CanUse; anything else triggers a fresh download.
            if (saved is { Phase: "Complete", Request.FormatVersion: PayrollFormatVersion, Manifest: { } kept } && CanUse(kept))
                return Map(saved);
            // Each download gets a new request id and declares that a compressed payroll payload
            // is acceptable, which Map later enforces.
            var request = new WpfPrepareReport(Guid.NewGuid(), "payroll", month.Year, month.Month,
                FormatVersion: PayrollFormatVersion) { AcceptCompressedPayroll = true };
            var (manifest, payload) = await Download(request, cancellationToken, null, progress);
            var cache = new Cache("Complete", request, manifest, payload);
            var snapshot = Map(cache);
            // Validation runs before the write, so a snapshot that fails it is never cached.
            snapshot.Validate();
            await WriteAsync(path, cache, cancellationToken, owner);
            return snapshot;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Cached months written at any other version are downloaded again by LoadPayrollAsync.
    /// </summary>
    const int PayrollFormatVersion = 10;

    // The pending adjustment helpers of the other pieces take their arguments in another order.
    Task<Cache> ResumePunishmentAsync(string path, Cache saved, CancellationToken ct, ReportOwner? owner) =>
        EnsureWorkPunishmentMutationReleasedAsync(saved, path, ct, owner);
    Task<Cache> ResumeBonusAsync(string path, Cache saved, CancellationToken ct, ReportOwner? owner) =>
        EnsureWorkBonusMutationReleasedAsync(saved, path, ct, owner);
    Task<Cache> ResumeRewardAsync(string path, Cache saved, CancellationToken ct, ReportOwner? owner) =>
        EnsureWorkRewardMutationReleasedAsync(saved, path, ct, owner);
    Task<Cache> ResumeAdvanceAsync(string path, Cache saved, CancellationToken ct, ReportOwner? owner) =>
        CompletePendingAdvanceAsync(saved, owner, ct, path);

    /// <summary>
    /// Factory 0 with a database aggregates: each permitted grant's factory is made active and this
    /// method is called again, which then takes the single-factory path.
    /// </summary>
    public async Task<ImportReport[]> LoadImportsAsync(DateOnly from, DateOnly to, CancellationToken cancellationToken)
    {
        if (Session.ActiveFactoryId == 0 && Session.DatabaseId != Guid.Empty)
        {
            var all = new List<ImportReport>();
            foreach (var grant in Session.User?.FactoryGrants ?? [])
            {
                if (Access.Can(Session.User, MenuId.WorkImportList, AppPlatform.Wpf, grant.FactoryId))
                {
                    using var _ = Session.UseFactory(grant.FactoryId);
                    all.AddRange(await LoadImportsAsync(from, to, cancellationToken));
                }
            }

            return [.. all];
        }

        Require(MenuId.WorkImportList);
        // Import lists are selected by date range, so year and month are sent as 0.
        var request = new WpfPrepareReport(Guid.NewGuid(), "imports", 0, 0, from, to);
        var (_, payload) = await Download(request, cancellationToken);
        var rows = JsonSerializer.Deserialize<WpfImportReport[]>(payload, Json) ??
                   throw new InvalidDataException("Thiếu danh sách nhập kho.");
        // The whole batch is rejected on a duplicate id, a status other than 0 or 1, a receipt
        // without lines, a negative quantity or a blank line name.
        if (rows.Select(r => r.Id).Distinct().Count() != rows.Length || rows.Any(r =>
                r.Status is not (0 or 1) ||
                r.Lines.Length == 0 || r.Lines.Any(l => l.Quantity < 0 || string.IsNullOrWhiteSpace(l.Name)))) throw new InvalidDataException("Phiếu nhập kho chưa đủ dữ liệu.");
        return rows.Select(r => new ImportReport(r.Id, r.BusinessDate, r.CreatedAt, r.Creator, r.ConfirmedAt, r.Approver, r.Status,
            r.Lines.Select(l => new ImportLine(l.Id, l.Code, l.Name, l.Quantity)).ToArray(), r.Deleted) {
            // Rows are stamped with the active factory, which in aggregation is the grant's
            // factory.
            FactoryId = Session.ActiveFactoryId
        }).ToArray();
    }

    public async Task<ReconciliationReport[]> LoadReconciliationsAsync(DateOnly from, DateOnly to, CancellationToken cancellationToken)
    {
        if (Session.ActiveFactoryId == 0 && Session.DatabaseId != Guid.Empty)
        {
            var all = new List<ReconciliationReport>();
            foreach (var grant in Session.User?.FactoryGrants ?? [])
            {
                if (Access.Can(Session.User, MenuId.WorkImportResults, AppPlatform.Wpf, grant.FactoryId))
                {
                    using var _ = Session.UseFactory(grant.FactoryId);
                    all.AddRange(await LoadReconciliationsAsync(from, to, cancellationToken));
                }
            }

            return [.. all];
        }

        Require(MenuId.WorkImportResults);
        var request = new WpfPrepareReport(Guid.NewGuid(), "reconciliations", 0, 0, from, to);
        var (_, payload) = await Download(request, cancellationToken);
        var rows = JsonSerializer.Deserialize<WpfReconciliationReport[]>(payload, Json) ??
                   throw new InvalidDataException("Thiếu kết quả đối soát.");
        // Ids must be unique and each line must keep Difference equal to Produced minus Imported;
        // produced 120 and imported 100 requires a difference of 20.
        if (rows.Select(r => r.Id).Distinct().Count() != rows.Length || rows.Any(r => r.Lines.Any(l =>
                string.IsNullOrWhiteSpace(l.Name) || l.Difference != l.Produced - l.Imported)))
        {
            throw new InvalidDataException("Kết quả đối soát đã lưu không nhất quán.");
        }

        return rows.Select(r => new ReconciliationReport(r.Id, r.Code, r.BusinessDate, r.ClosedAt, r.ClosedBy,
            r.Lines.Select(l => new ReconciliationLine(l.Id, l.Code, l.Name, l.Produced, l.Imported, l.Difference)).ToArray()) {
            FactoryId = Session.ActiveFactoryId
        }).ToArray();
    }

    public async Task<PayrollAcknowledgement> CalculateAsync(PayrollCalculation request, CancellationToken cancellationToken)
    {
        // The request's own scope is entered for the whole call, so the permission checks below
        // apply to that scope's factory.
        using var _ = ReportFactoryScope.Enter(request.Scope, Session, Device);
        Require(MenuId.Reports);
        if (!PayrollAccess.CanPrint(Session.User, Session.ActiveFactoryId, Session.DatabaseId == Guid.Empty))
        {
            throw new CymeLio.Core.Rules.PermissionException("Thiếu quyền in lương.");
        }

        var ack = await Transport.SendAsync<WpfPayrollAcknowledgement>("calculate", new WpfPayrollCalculation(request.RequestId,
            request.BundleId, request.Scope, request.Fingerprint, request.ReceiptIds, request.PdfSha256)
        {
            WorkUniformIds = request.WorkUniformIds,
            WorkPunishmentIds = request.WorkPunishmentIds,
            WorkAdvanceIds = request.WorkAdvanceIds,
            WorkTaxIds = request.WorkTaxIds,
            WorkSupportIds = request.WorkSupportIds,
            WorkBonusIds = request.WorkBonusIds,
            WorkRewardIds = request.WorkRewardIds,
            WorkContributionIds = request.WorkContributionIds,
            PrintedWorkerIds = request.PrintedWorkerIds,
            PartId = request.PartId
        }, cancellationToken);
        return new(ack.RequestId, ack.BundleId, ack.ReceiptIds, ack.PdfSha256)
        {
            WorkUniformIds = ack.WorkUniformIds,
            WorkPunishmentIds = ack.WorkPunishmentIds,
            WorkAdvanceIds = ack.WorkAdvanceIds,
            WorkTaxIds = ack.WorkTaxIds,
            WorkSupportIds = ack.WorkSupportIds,
            WorkBonusIds = ack.WorkBonusIds,
            WorkRewardIds = ack.WorkRewardIds,
            WorkContributionIds = ack.WorkContributionIds
        };
    }

    /// <summary>
    /// Downloads a prepared bundle page by page and returns it only after size, page, hash and
    /// expiry checks pass.
    /// </summary>
    async Task<(WpfReportManifest Manifest, byte[] Bytes)> Download(
        WpfPrepareReport request,
        CancellationToken ct,
        Func<WpfReportManifest, Task>? prepared = null,
        IProgress<(int Received, int Total)>? progress = null)
    {
        var manifest = await Transport.SendAsync<WpfReportManifest>("prepare", request, ct);
        // The manifest's scope must be the current one; with a database set, its factory and
        // database ids must also match the session.
        if (!ReportFactoryScope.Current(manifest.Scope, Session, Device) || (Session.DatabaseId != Guid.Empty &&
            (manifest.FactoryId != Session.ActiveFactoryId || manifest.DatabaseId != Session.DatabaseId)))
            throw new InvalidDataException("Gói báo cáo không đúng xưởng hoặc cơ sở dữ liệu.");
        // Length must lie between 1 and 134217728 and PageCount must be its ceiling over
        // 262144-byte pages: 600000 bytes gives (600000 + 262143) / 262144 = 3. The fingerprint
        // must be 64 characters and the session must match.
        if (manifest.Length is < 1 or > 134217728 || manifest.PageCount != (manifest.Length + 262144 - 1) / 262144 ||
            manifest.PagesPerRequest is < 0 or > 8 ||
            manifest.BundleId == Guid.Empty || manifest.Fingerprint.Length != 64 || manifest.SessionId != Session.ServerSessionId)
        {
            throw new InvalidDataException("Gói báo cáo không hợp lệ.");
        }

        // The optional callback sees the checked manifest before any page is fetched.
        if (prepared is not null)
            await prepared(manifest);
        progress?.Report((0, manifest.PageCount));
        using var bytes = new MemoryStream(manifest.Length);
        // A PagesPerRequest of 0 is treated as one page per request.
        var pagesPerRequest = Math.Max(1, manifest.PagesPerRequest);
        for (var page = 0; page < manifest.PageCount; page += pagesPerRequest)
        {
            var count = Math.Min(pagesPerRequest, manifest.PageCount - page);
            // The pages query is added only when more than one page is requested.
            var suffix = count == 1 ? "" : $"?pages={count}";
            var chunk = await Transport.SendAsync<WpfReportChunk>($"bundles/{manifest.BundleId:D}/{page}{suffix}", null, ct);
            // Each chunk must start at the requested page and be full-size unless it holds the
            // tail. For 600000 bytes at 2 pages per request, page 0 brings 524288 bytes and page 2
            // brings 75712.
            if (chunk.Index != page || chunk.Data.Length !=
                Math.Min(count * 262144, manifest.Length - (page * 262144)))
                throw new InvalidDataException("Chưa tải đủ các trang báo cáo.");
            bytes.Write(chunk.Data);
            progress?.Report((page + count, manifest.PageCount));
        }

        var contents = bytes.ToArray();
        // Convert.ToHexString yields uppercase hex and the comparison is ordinal, so a fingerprint
        // in lowercase hex fails.
        if (Convert.ToHexString(SHA256.HashData(contents)) != manifest.Fingerprint)
            throw new InvalidDataException("Nội dung báo cáo không khớp checksum.");
        // Expiry is checked after the download, so a bundle whose OfflineUntil passed during
        // transfer is refused.
        if (manifest.OfflineUntil <= _time.GetUtcNow())
            throw new CymeLio.Core.Rules.PermissionException("Phiên tải báo cáo đã hết hạn.");
        return (manifest, contents);
    }

    /// <summary>
    /// Turns a cache into a snapshot after checking it again, since on-disk data may have been
    /// altered since download.
    /// </summary>
    PayrollSnapshot Map(Cache cache)
    {
        var manifest = cache.Manifest ?? throw new InvalidDataException("Gói chưa hoàn tất.");
        if (!ReportFactoryScope.Current(manifest.Scope, Session, Device))
            throw new InvalidDataException("Cache thuộc xưởng hoặc cơ sở dữ liệu khác.");
        if (cache.Payload is null || cache.Payload.Length != manifest.Length ||
            Convert.ToHexString(SHA256.HashData(cache.Payload)) != manifest.Fingerprint)
            throw new InvalidDataException("Dữ liệu lưu trên máy bị thiếu hoặc thay đổi.");
        // A compressed payload is accepted only when the stored request asked for one.
        if (!cache.Request.AcceptCompressedPayroll && WpfPayrollPayload.IsCompressed(cache.Payload))
            throw new InvalidDataException("Máy chủ trả gói lương nén khi chưa được yêu cầu.");
        // Below format version 2 the payload is plain JSON; later versions are decoded and read as
        // a payment package for that version.
        var data = cache.Request.FormatVersion < 2
            ? JsonSerializer.Deserialize<WpfPayrollData>(cache.Payload, Json) ?? throw new InvalidDataException("Thiếu nội dung lương.")
            : ReadPaymentPackage(WpfPayrollPayload.Decode(cache.Payload), cache.Request.FormatVersion);
        // The decoded month must match the month that was requested.
        if (data.Year != cache.Request.Year || data.Month != cache.Request.Month)
            throw new InvalidDataException("Gói dữ liệu không đúng tháng.");
        return new PayrollSnapshot(manifest.BundleId.ToString("D"), manifest.Scope, new PayrollMonth(data.Year, data.Month),
            data.LoadedAt, [.. data.Workers.Select(w => new ReportWorker(w.Id, w.Code, w.Name, w.Active, w.PartIds) { FactoryIds = w.FactoryIds })],
            [.. data.Parts.Select(p => new ReportPart(p.Id, p.Name))],
            [.. data.Receipts.Select(r => new PayrollReceipt(r.Id, r.WorkerId, r.PartId, r.Department, r.RecordedAt, r.Amount, r.Status, r.GroupQuantity,
                [.. r.Lines.Select(l => new PayrollLine(l.Id, l.ProductCode, l.ProductName, l.Quantity, l.UnitPrice, l.Amount))])
            { FactoryId = r.FactoryId })],
            manifest.Fingerprint, manifest.SessionId, manifest.OfflineUntil, manifest.CanPrint)
        {
            // Adjustment lists missing from the payload become empty arrays, not nulls.
            FormatVersion = cache.Request.FormatVersion,
            FactoryId = manifest.FactoryId,
            DatabaseId = manifest.DatabaseId,
            WorkUniforms = [.. (data.WorkUniforms ?? []).Select(u => new PayrollUniform(u.Id, u.WorkerId, u.FactoryId, u.Date, u.Price, u.Note, u.IsDone))],
            WorkPunishments = [.. (data.WorkPunishments ?? []).Select(p => new PayrollPunishment(p.Id, p.WorkerId, p.FactoryId, p.Date, p.Price, p.Note, p.IsDone))],
            WorkAdvances = [.. (data.WorkAdvances ?? []).Select(a => new PayrollAdvance(a.Id, a.WorkerId, a.FactoryId, a.Date, a.Price, a.Note, a.IsDone))],
            WorkTaxes = [.. (data.WorkTaxes ?? []).Select(t => new PayrollTax(t.Id, t.WorkerId, t.FactoryId, t.Date, t.Price, t.Note, t.IsDone))],
            WorkSupports = [.. (data.WorkSupports ?? []).Select(s => new PayrollSupport(s.Id, s.WorkerId, s.FactoryId, s.Date, s.Price, s.Note, s.IsDone))],
            WorkBonuses = [.. (data.WorkBonuses ?? []).Select(b => new PayrollBonus(b.Id, b.WorkerId, b.FactoryId, b.Date, b.Price, b.Note, b.IsDone))],
            WorkRewards = [.. (data.WorkRewards ?? []).Select(r => new PayrollReward(r.Id, r.WorkerId, r.FactoryId, r.Date, r.Price, r.Note, r.IsDone))],
            WorkContributions = [.. (data.WorkContributions ?? []).Select(c => new PayrollContribution(c.Id, c.WorkerId, c.FactoryId, c.Date, c.Price, c.Kind, c.IsDone))]
        };
    }

    /// <summary>
    /// A cached manifest is usable only in the current scope and server session, before
    /// OfflineUntil, with no account lock message, and while the user may still view the active
    /// factory.
    /// </summary>
    bool CanUse(WpfReportManifest manifest) => ReportFactoryScope.Current(manifest.Scope, Session, Device) &&
        Session.AccountLockMessage is null && manifest.SessionId == Session.ServerSessionId &&
        _time.GetUtcNow() < manifest.OfflineUntil && PayrollAccess.CanView(Session.User, Session.ActiveFactoryId, Session.DatabaseId == Guid.Empty);
}
