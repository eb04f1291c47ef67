/*
 * Manages encrypted payroll cache files for one user, used for printing and for entering advances.
 * ReadPreparedAsync rebuilds print data from the cache only when the cache manifest, the journal
 * and the caller's selection all agree. DeleteCompletedAsync removes the cache once the journal
 * holds a finished PDF for the bundle, and leaves a release record behind. ReleaseCompletedAsync
 * later reports each release record to the server and deletes it after acknowledgement.
 * ChangeAdvanceAsync saves an advance change into the cache as a pending phase before resuming it,
 * under the _gate lock. Cache paths come from CacheFolder, so they depend on the session's user,
 * database and active factory.
 */
using System.Collections.Frozen;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;

namespace CymeLio.Wpf.Reports;

public sealed partial class ServerReportSource : IReportSource, IPreparedPayrollCache,
    IWorkUniformSource, IWorkPunishmentSource, IWorkAdvanceSource, IWorkTaxSource, IWorkSupportSource,
    IWorkBonusSource, IWorkRewardSource
{
    /// <summary>
    /// Runs the whole check on the thread pool; the token also cancels the task if it fires before
    /// the work starts. Any mismatch throws InvalidDataException instead of returning partial data,
    /// so the caller gets exactly the data it selected or nothing.
    /// </summary>
    public Task<PayrollSelection> ReadPreparedAsync(PayrollSelection selected, CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            // The scope is held for the whole lambda and disposed when it returns or throws.
            using var factory = ReportFactoryScope.Enter(selected.Scope, Session, Device);
            cancellationToken.ThrowIfCancellationRequested();
            Require(MenuId.Reports);
            // A missing file reads as null and becomes this error, while a file that exists but
            // fails to decrypt or parse throws inside Read instead.
            var cache = Read(CachePath(selected.Month)) ?? throw new InvalidDataException("Cache lương đã bị xóa hoặc chưa chuẩn bị đầy đủ. Tải lại tháng trước khi in.");
            // Only a Complete cache in format versions 2 through 10 is accepted. Its manifest must
            // name the same bundle (compared as a D-format Guid string), scope and fingerprint as
            // the selection, and both the manifest and the current user must still allow printing.
            if (cache is not { Phase: "Complete", Request.FormatVersion: >= 2 and <= 10 } || cache.Manifest is not { } manifest ||
                manifest.BundleId.ToString("D") != selected.BundleId || manifest.Scope != selected.Scope ||
                manifest.Fingerprint != selected.Fingerprint || !manifest.CanPrint ||
                !PayrollAccess.CanPrint(Session.User, Session.ActiveFactoryId, Session.DatabaseId == Guid.Empty) ||
                !CanUse(manifest))
                throw new InvalidDataException("Cache lương không khớp đợt in hoặc đã hết phiên sử dụng.");
            // A ready journal entry that consumes this cache means the bundle was already printed,
            // so printing again from the same cache is refused.
            if (Journal.Read(selected.Scope).Any(j => j.Ready && j.ConsumesCache && j.Calculation.BundleId == selected.BundleId))
                throw new InvalidDataException("Đợt này đã có PDF hoàn tất. Mở lại PDF đã lưu hoặc chuẩn bị đợt mới.");
            // Applies the caller's search, part and worker filters so the result can be compared
            // item by item with what the caller saw.
            var prepared = Map(cache).Select(selected.Search, selected.PartId).ForWorker(selected.WorkerId);
            // Each list is compared with SequenceEqual, so the same items in a different order
            // also fail. Adjustments compare Id, worker, factory, date, price and note,
            // contributions compare Kind in place of note, and both totals must match exactly.
            if (!prepared.Workers.Select(w => w.Id).SequenceEqual(selected.Workers.Select(w => w.Id)) ||
                !prepared.Receipts.Select(r => r.Id).SequenceEqual(selected.Receipts.Select(r => r.Id)) ||
                prepared.Total != selected.Total ||
                !prepared.WorkUniforms.Select(u => (u.Id, u.WorkerId, u.FactoryId, u.Date, u.Price, u.Note)).SequenceEqual(
                    selected.WorkUniforms.Select(u => (u.Id, u.WorkerId, u.FactoryId, u.Date, u.Price, u.Note))) ||
                !prepared.WorkPunishments.Select(u => (u.Id, u.WorkerId, u.FactoryId, u.Date, u.Price, u.Note)).SequenceEqual(
                    selected.WorkPunishments.Select(u => (u.Id, u.WorkerId, u.FactoryId, u.Date, u.Price, u.Note))) ||
                !prepared.WorkAdvances.Select(u => (u.Id, u.WorkerId, u.FactoryId, u.Date, u.Price, u.Note)).SequenceEqual(
                    selected.WorkAdvances.Select(u => (u.Id, u.WorkerId, u.FactoryId, u.Date, u.Price, u.Note))) ||
                !prepared.WorkTaxes.Select(u => (u.Id, u.WorkerId, u.FactoryId, u.Date, u.Price, u.Note)).SequenceEqual(
                    selected.WorkTaxes.Select(u => (u.Id, u.WorkerId, u.FactoryId, u.Date, u.Price, u.Note))) ||
                !prepared.WorkSupports.Select(u => (u.Id, u.WorkerId, u.FactoryId, u.Date, u.Price, u.Note)).SequenceEqual(
                    selected.WorkSupports.Select(u => (u.Id, u.WorkerId, u.FactoryId, u.Date, u.Price, u.Note))) ||
                !prepared.WorkBonuses.Select(u => (u.Id, u.WorkerId, u.FactoryId, u.Date, u.Price, u.Note)).SequenceEqual(
                    selected.WorkBonuses.Select(u => (u.Id, u.WorkerId, u.FactoryId, u.Date, u.Price, u.Note))) ||
                !prepared.WorkRewards.Select(u => (u.Id, u.WorkerId, u.FactoryId, u.Date, u.Price, u.Note)).SequenceEqual(
                    selected.WorkRewards.Select(u => (u.Id, u.WorkerId, u.FactoryId, u.Date, u.Price, u.Note))) ||
                !prepared.WorkContributions.Select(u => (u.Id, u.WorkerId, u.FactoryId, u.Date, u.Price, u.Kind)).SequenceEqual(
                    selected.WorkContributions.Select(u => (u.Id, u.WorkerId, u.FactoryId, u.Date, u.Price, u.Kind))) ||
                prepared.NetTotal != selected.NetTotal)
                throw new InvalidDataException("Bộ lọc in không khớp dữ liệu đã chuẩn bị.");
            // Only the layout is taken from the selection, and only after checking it is a
            // declared member, since any integer can be cast into an enum.
            if (!Enum.IsDefined(selected.PrintLayout)) throw new InvalidDataException("Mẫu in lương không hợp lệ.");
            return prepared with { PrintLayout = selected.PrintLayout };
        }, cancellationToken);

    /// <summary>
    /// Works synchronously and returns a completed task. A cache that is absent, or that belongs to
    /// another bundle or scope, is treated as already gone and nothing happens.
    /// </summary>
    public Task DeleteCompletedAsync(PayrollSelection selected, CancellationToken cancellationToken)
    {
        using var factory = ReportFactoryScope.Enter(selected.Scope, Session, Device);
        cancellationToken.ThrowIfCancellationRequested();
        var path = CachePath(selected.Month);
        var cache = Read(path);
        if (cache is null || cache.Manifest?.BundleId.ToString("D") != selected.BundleId || cache.Manifest.Scope != selected.Scope)
            return Task.CompletedTask;
        // The cache is kept unless a ready, cache-consuming journal entry exists for this bundle,
        // so a print that failed or was not saved can still be retried from it.
        if (!Journal.Read(selected.Scope).Any(j => j.Ready && j.ConsumesCache && j.Calculation.BundleId == selected.BundleId))
            throw new InvalidOperationException("Chưa tạo đủ PDF và lưu yêu cầu tính lương; giữ nguyên cache.");
        // The release record goes to a .tmp file, is flushed to disk, then replaces any earlier
        // record, so a reader sees no record or a complete one. It is committed before any cache
        // file is removed.
        var release = path + ".release.json";
        using (var stream = new FileStream(release + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, new CompletedCache(cache.Manifest.BundleId, selected.Scope), Json);
            stream.Flush(true);
        }
        File.Move(release + ".tmp", release, true);
        File.Delete(path + ".lastgood");
        // A crash between commit and cleanup must not let this older cache arm printing again.
        File.Delete(path + ".tmp");
        File.Delete(path); // Deleted only after a durable saved/fully-recovered print request.
        return Task.CompletedTask;
    }

    /// <summary>
    /// With an empty DatabaseId the folder is keyed by user id alone. Otherwise it is database id
    /// in N format, then user id, then an X-prefixed factory folder; factory 5 gives
    /// .../db/user/X5. Only factory ids 0, 1 and 5 are accepted, and any other id throws.
    /// </summary>
    string CacheFolder()
    {
        var u = (Session.User ?? throw new PermissionException("Phiên đã hết hạn.")).Id.ToString();
        if (Session.DatabaseId == Guid.Empty) return Path.Combine(Directory, u);
        var x = Session.ActiveFactoryId;
        if (x is not (0 or 1 or 5))
            throw new PermissionException("Chọn xưởng trước khi tải hoặc in lương.");
        return Path.Combine(Directory, Session.DatabaseId.ToString("N"), u, "X" + x);
    }

    /// <summary>
    /// One file per payroll month in that folder, named by the month key with a .dat extension.
    /// </summary>
    string CachePath(PayrollMonth month) =>
        Path.Combine(CacheFolder(), month.Key + ".dat");

    /// <summary>
    /// Handles release records one at a time. A record is deleted only after the server
    /// acknowledges the same bundle as released, so any failure throws, stops the loop, and leaves
    /// that record and the rest for the next run.
    /// </summary>
    async Task ReleaseCompletedAsync(string folder, CancellationToken ct)
    {
        foreach (var release in System.IO.Directory.EnumerateFiles(folder, "*.release.json"))
        {
            var request = JsonSerializer.Deserialize<CompletedCache>(File.ReadAllBytes(release), Json)
                ?? throw new InvalidDataException("Thiếu hồ sơ hoàn tất cache.");
            // When a device is bound, a record whose scope is not current for that device is
            // refused instead of being sent.
            if (Device is not null && !ReportFactoryScope.Current(request.Scope, Session, Device))
                throw new PermissionException("Hồ sơ hoàn tất thuộc thiết bị khác.");
            // The journal for the record's scope is synced before the release is sent.
            await Journal.SyncAsync(request.Scope, this, ct);
            var ack = await Transport.SendAsync<WpfReportReleased>("release", new WpfReleaseReport(request.BundleId), ct);
            if (ack.BundleId != request.BundleId || !ack.Released)
                throw new InvalidDataException("Chưa xác nhận giải phóng đợt lương đã hoàn tất.");
            File.Delete(release);
        }
    }

    /// <summary>
    /// Reports uses the payroll view rule with the empty-database flag. Other menus use the general
    /// menu rule, passing the active factory only when it is positive. A lock message blocks every
    /// menu and becomes the exception text.
    /// </summary>
    void Require(MenuId menu)
    {
        if (Session.AccountLockMessage is not null ||
            (menu is not MenuId.Reports
                ? !Access.Can(Session.User, menu, AppPlatform.Wpf, Session.ActiveFactoryId is > 0 ? Session.ActiveFactoryId : null)
                : !PayrollAccess.CanView(Session.User, Session.ActiveFactoryId, Session.DatabaseId == Guid.Empty)))
            throw new PermissionException(Session.AccountLockMessage ?? "Thiếu quyền báo cáo WPF.");
    }

    /// <summary>
    /// Returns null only when the file does not exist. The bytes are DPAPI-protected for the
    /// current Windows user, so a file from another account fails to decrypt and throws, and JSON
    /// that deserializes to null throws too.
    /// </summary>
    static Cache? Read(string path) =>
        File.Exists(path) ? JsonSerializer.Deserialize<Cache>(
            ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser), Json)
            ?? throw new InvalidDataException("Không đọc được dữ liệu báo cáo đã lưu.") : null;

    /// <summary>
    /// Writes the cache, encrypted for the current user, through a .tmp file and
    /// PayrollFile.CommitAsync. The owner is checked before writing, during the commit through the
    /// callback, and again afterwards, so a session change during the write makes the call fail.
    /// </summary>
    async Task WriteAsync(string path, Cache cache, CancellationToken ct,
        ReportOwner? expectedOwner = null)
    {
        // Callers that captured the owner before earlier awaits pass it in, which ties the write
        // to the session that began the operation.
        var owner = expectedOwner ?? CurrentReportOwner;
        RequireReportOwner(owner);
        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var bytes = ProtectedData.Protect(
            JsonSerializer.SerializeToUtf8Bytes(cache, Json), null, DataProtectionScope.CurrentUser);
        using (var stream = new FileStream(path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(bytes);
            stream.Flush(true);
        } // Must close before replacing on Windows, otherwise recovery sees the old file.
        await PayrollFile.CommitAsync(path + ".tmp", path, ct, overwrite: true, checkOwner: () =>
            RequireReportOwner(owner));
        RequireReportOwner(owner);
    }

    /// <summary>
    /// Adds an advance when id is 0 and deletes the advance with that id otherwise. _gate lets only
    /// one read-modify-write of the cache run at a time, and it is released in finally even on
    /// failure.
    /// </summary>
    public async Task ChangeAdvanceAsync(PayrollSelection selected, long workerId, long factoryId,
        DateOnly date, long price, string note, long id, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            using var originalFactory = ReportFactoryScope.Enter(selected.Scope, Session, Device);
            RequireAdvanceAccess(factoryId, id);
            var owner = CurrentReportOwner;
            var path = CachePath(selected.Month);
            var saved = Read(path) ?? throw new InvalidDataException("Tải lại tháng lương trước khi thay đổi tạm ứng.");
            // Any unverified pending adjustment blocks new entries until a reload settles it.
            if (saved.Phase is "UniformPending" or "AdvancePending" or "SupportPending" or "PunishmentPending"
                or "TaxPending" or "BonusPending" or "RewardPending")
                throw new InvalidOperationException("Còn yêu cầu khoản điều chỉnh lương chưa xác minh. Bấm Tải lại để kiểm tra kết quả trước khi nhập thêm.");
            // Advance changes need format version 5 or later, plus the same bundle, scope and
            // fingerprint the caller loaded.
            if (saved is not { Phase: "Complete", Request.FormatVersion: >= 5 } ||
                saved.Manifest is not { } currentManifest ||
                currentManifest.BundleId.ToString("D") != selected.BundleId ||
                currentManifest.Scope != selected.Scope || currentManifest.Fingerprint != selected.Fingerprint)
                throw new InvalidOperationException("Bộ lương đã thay đổi hoặc dùng định dạng cũ. Hoàn tất đợt cũ và tải lại trước khi nhập tạm ứng.");
            // Unlike printing, any journal entry for the bundle blocks the change, whether it is
            // ready or not.
            if ((await Journal.RecoverAsync(selected.Scope, cancellationToken)).Any(j => j.Calculation.BundleId == selected.BundleId))
                throw new InvalidOperationException("Bộ lương đã có đợt in. Hoàn tất đợt và tải lại tháng trước khi thay đổi tạm ứng.");
            // The owner and access are checked again after the journal await, because the session
            // may have changed while it ran.
            if (owner != CurrentReportOwner)
                throw new OperationCanceledException("Phiên đã thay đổi trước khi gửi tạm ứng.");
            RequireAdvanceAccess(factoryId, id);
            var data = Map(saved);
            data.Validate();
            // Dates are checked against a half-open month: a date equal to EndExclusive is
            // rejected. Price must be positive, the note at most 1000 characters before trimming,
            // and id not negative.
            if (!data.Workers.Any(w => w.Id == workerId && w.FactoryIds.Contains(factoryId)) ||
                date < selected.Month.Start || date >= selected.Month.EndExclusive ||
                price <= 0 || note.Length > 1000 || id < 0)
                throw new ValidationException("Kiểm tra công nhân, xưởng, ngày tạm ứng và số tiền tạm ứng.");
            // A delete must match an existing advance exactly, including the untrimmed note. The
            // advance must also be not yet done (IsDone 0) and not pending calculation.
            if (id > 0 && !data.WorkAdvances.Any(u => u.Id == id && u.WorkerId == workerId && u.FactoryId == factoryId &&
                u.Date == date && u.Price == price && u.Note == note && u.IsDone == 0 && !u.PendingCalculation))
                throw new ValidationException("Chỉ xóa được khoản mới chưa trừ lương trong bộ dữ liệu đang mở.");
            // A fresh Guid identifies this mutation, and the note is trimmed only here.
            var mutation = new WpfWorkAdvanceMutation(Guid.NewGuid(), selected.DatabaseId, selected.BundleId,
                selected.Scope, workerId, factoryId, date, price, note.Trim(), id);
            // The pending phase and mutation are saved before resuming. An interrupted attempt
            // therefore leaves AdvancePending in the file, and the phase check above refuses
            // further entries until it is resolved.
            saved = saved with { Phase = "AdvancePending", AdvanceMutation = mutation };
            await WriteAsync(path, saved, cancellationToken, owner);
            await ResumeAdvanceAsync(path, saved, cancellationToken, owner);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Besides report viewing, requires a connected, unblocked, verified account. It also requires
    /// the create permission when id is 0 and the delete permission otherwise, at the given
    /// factory.
    /// </summary>
    void RequireAdvanceAccess(long factoryId, long id)
    {
        Require(MenuId.Reports);
        if (Session.AccountBlocked || Session.AccountUnverified ||
            Session.DatabaseId == Guid.Empty ||
            !Access.CanPerform(Session.User, id == 0 ? ActionPermission.CreateWorkAdvance : ActionPermission.DeleteWorkAdvance, AppPlatform.Wpf, factoryId))
            throw new PermissionException("Cần kết nối và quyền " + (id == 0 ? "tạo" : "xóa") + " tạm ứng tại xưởng đã chọn.");
    }
}
