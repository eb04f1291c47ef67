/*
 * Sends a saved, pending bonus, punishment or reward change to the server and settles the local
 * cache from the reply. Each method reads the mutation stored in the Cache and checks access,
 * session database, factory scope and bundle. It then hashes the request, posts it, re-checks the
 * owner and verifies that the reply echoes the request before writing the next cache to path. A
 * throw before that write skips it, so the stored cache keeps its mutation for a later reload to
 * verify.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using CymeLio.Application;
using CymeLio.Core.Models; using CymeLio.Core.Rules;

namespace CymeLio.Wpf.Reports;

public sealed partial class ServerReportSource : IReportSource, IPreparedPayrollCache, IWorkUniformSource, IWorkPunishmentSource, IWorkAdvanceSource, IWorkTaxSource, IWorkSupportSource, IWorkBonusSource, IWorkRewardSource
{
    /// <summary>
    /// Callers can pass expectedOwner to pin an owner captured earlier; when it is null, the owner
    /// current at entry is used, so a session switch during the await is caught by the comparison
    /// after the send.
    /// </summary>
    private async Task<Cache> EnsureWorkBonusMutationReleasedAsync(Cache saved, string path, CancellationToken ct, ReportOwner? expectedOwner = null)
    {
        WpfWorkBonusMutation request = saved.BonusMutation ?? throw new InvalidDataException("Thiếu yêu cầu tiền bonus đang chờ. Giữ dữ liệu để phục hồi.");
        RequireBonusAccess(request.FactoryId, request.Id);
        ReportOwner owner = expectedOwner ?? CurrentReportOwner;
        // The request must belong to this database, a still-current factory scope and the bundle
        // in the saved manifest, compared as the hyphenated D-format Guid string; a missing
        // manifest yields null and fails the match.
        if (request.DatabaseId != Session.DatabaseId || !ReportFactoryScope.Current(request.Scope, Session, Device) || saved.Manifest?.BundleId.ToString("D") != request.BundleId) throw new PermissionException("Yêu cầu tiền bonus thuộc phiên dữ liệu khác. Giữ yêu cầu để xác minh đúng tài khoản và thiết bị.");
        // Hex SHA-256 of the request's JSON under the shared Json options; the reply must return
        // this exact string, tying it to these request bytes and not only to RequestId.
        string requestHash = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(request, Json)));
        ct.ThrowIfCancellationRequested(); RequireReportOwner(owner);
        // The filter lets an OperationCanceledException pass unchanged only when ct itself was
        // cancelled. Every other failure, including a cancellation not raised by ct, is wrapped,
        // because the server may already have applied the change while the cache still holds the
        // request.
        WpfWorkBonusResult result; try { result = await Transport.SendAsync<WpfWorkBonusResult>("bonuses/change", request, ct); } catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested) { throw new InvalidOperationException("Chưa xác định kết quả tiền bonus. Yêu cầu đã được giữ; bấm Tải lại để xác minh, chưa nhập lại khoản này. " + ex.Message, ex); }
        // Access is checked again because it may have changed while the request was in flight.
        if (owner != CurrentReportOwner) throw new OperationCanceledException("Phiên đã thay đổi. Yêu cầu tiền bonus được giữ để xác minh lại."); RequireBonusAccess(request.FactoryId, request.Id);
        // An accepted reply must return a record matching worker, factory, date, price and note,
        // with IsDone 0 and a positive Id. For a new entry (request.Id 0), the creator must be the
        // session user and IsDeleted false. For an edit, say Id 42, the record Id must be 42 and
        // IsDeleted true. A rejected reply must carry no record, no released bundle and no
        // deletion flag.
        if (result.RequestId != request.RequestId || result.RequestHash != requestHash || result.DatabaseId != request.DatabaseId || result.Scope != request.Scope || (result.Accepted && (result.Bonus is not { } b || b.WorkerId != request.WorkerId || b.FactoryId != request.FactoryId || b.Date != request.Date || b.Price != request.Price || b.Note != request.Note || b.IsDone != 0 || b.Id <= 0 || (request.Id == 0 && b.CreatedByUserId != Session.User?.Id) || (request.Id > 0 && b.Id != request.Id) || result.IsDeleted != request.Id > 0 || result.ReleasedBundleId?.ToString("D") != request.BundleId)) || (!result.Accepted && (result.Bonus is not null || result.ReleasedBundleId is not null || result.IsDeleted))) throw new InvalidDataException("Phản hồi tiền bonus chưa khớp yêu cầu. Giữ yêu cầu để xác minh lại.");
        // Accepted moves the cache to Released and drops the payload; rejected moves it to
        // Complete and keeps the payload. The write comes first, so the cleared mutation is stored
        // before the server's message surfaces as a ValidationException.
        Cache next = saved with { Phase = result.Accepted ? "Released" : "Complete", Payload = result.Accepted ? null : saved.Payload, BonusMutation = null }; await WriteAsync(path, next, ct, owner); if (!result.Accepted) throw new ValidationException(result.Message); return next;
    }

    /// <summary>
    /// Same flow as the bonus method, posting to punishments/change and checking the Punishment
    /// record in the reply.
    /// </summary>
    private async Task<Cache> EnsureWorkPunishmentMutationReleasedAsync(Cache saved, string path, CancellationToken ct, ReportOwner? expectedOwner = null)
    {
        WpfWorkPunishmentMutation request = saved.PunishmentMutation ?? throw new InvalidDataException("Thiếu yêu cầu phạt vi phạm đang chờ. Giữ dữ liệu để phục hồi.");
        RequirePunishmentAccess(request.FactoryId, request.Id);
        ReportOwner owner = expectedOwner ?? CurrentReportOwner;
        if (request.DatabaseId != Session.DatabaseId || !ReportFactoryScope.Current(request.Scope, Session, Device) || saved.Manifest?.BundleId.ToString("D") != request.BundleId) throw new PermissionException("Yêu cầu phạt vi phạm thuộc phiên dữ liệu khác. Giữ yêu cầu để xác minh đúng tài khoản và thiết bị.");
        string requestHash = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(request, Json)));
        ct.ThrowIfCancellationRequested(); RequireReportOwner(owner);
        // The transport error text is appended, so the user sees both the reload advice and the
        // cause.
        WpfWorkPunishmentResult result; try { result = await Transport.SendAsync<WpfWorkPunishmentResult>("punishments/change", request, ct); } catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested) { throw new InvalidOperationException("Chưa xác định kết quả phạt vi phạm. Yêu cầu đã được giữ; bấm Tải lại để xác minh, chưa nhập lại khoản này. " + ex.Message, ex); }
        if (owner != CurrentReportOwner) throw new OperationCanceledException("Phiên đã thay đổi. Yêu cầu phạt vi phạm được giữ để xác minh lại."); RequirePunishmentAccess(request.FactoryId, request.Id);
        if (result.RequestId != request.RequestId || result.RequestHash != requestHash || result.DatabaseId != request.DatabaseId || result.Scope != request.Scope || (result.Accepted && (result.Punishment is not { } p || p.WorkerId != request.WorkerId || p.FactoryId != request.FactoryId || p.Date != request.Date || p.Price != request.Price || p.Note != request.Note || p.IsDone != 0 || p.Id <= 0 || (request.Id == 0 && p.CreatedByUserId != Session.User?.Id) || (request.Id > 0 && p.Id != request.Id) || result.IsDeleted != request.Id > 0 || result.ReleasedBundleId?.ToString("D") != request.BundleId)) || (!result.Accepted && (result.Punishment is not null || result.ReleasedBundleId is not null || result.IsDeleted))) throw new InvalidDataException("Phản hồi phạt vi phạm chưa khớp yêu cầu. Giữ yêu cầu để xác minh lại.");
        // Only PunishmentMutation is cleared; the other fields of saved are carried over by the
        // with copy.
        Cache next = saved with { Phase = result.Accepted ? "Released" : "Complete", Payload = result.Accepted ? null : saved.Payload, PunishmentMutation = null }; await WriteAsync(path, next, ct, owner); if (!result.Accepted) throw new ValidationException(result.Message); return next;
    }

    /// <summary>
    /// Same flow again for rewards, posting to rewards/change and validating the Reward record.
    /// </summary>
    private async Task<Cache> EnsureWorkRewardMutationReleasedAsync(Cache saved, string path, CancellationToken ct, ReportOwner? expectedOwner = null)
    {
        WpfWorkRewardMutation request = saved.RewardMutation ?? throw new InvalidDataException("Thiếu yêu cầu tiền thưởng đang chờ. Giữ dữ liệu để phục hồi.");
        RequireRewardAccess(request.FactoryId, request.Id);
        ReportOwner owner = expectedOwner ?? CurrentReportOwner;
        if (request.DatabaseId != Session.DatabaseId || !ReportFactoryScope.Current(request.Scope, Session, Device) || saved.Manifest?.BundleId.ToString("D") != request.BundleId) throw new PermissionException("Yêu cầu tiền thưởng thuộc phiên dữ liệu khác. Giữ yêu cầu để xác minh đúng tài khoản và thiết bị.");
        string requestHash = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(request, Json)));
        ct.ThrowIfCancellationRequested(); RequireReportOwner(owner);
        WpfWorkRewardResult result; try { result = await Transport.SendAsync<WpfWorkRewardResult>("rewards/change", request, ct); } catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested) { throw new InvalidOperationException("Chưa xác định kết quả tiền thưởng. Yêu cầu đã được giữ; bấm Tải lại để xác minh, chưa nhập lại khoản này. " + ex.Message, ex); }
        // A changed owner is reported as cancellation and nothing is written, so the stored
        // request waits for the matching session.
        if (owner != CurrentReportOwner) throw new OperationCanceledException("Phiên đã thay đổi. Yêu cầu tiền thưởng được giữ để xác minh lại."); RequireRewardAccess(request.FactoryId, request.Id);
        if (result.RequestId != request.RequestId || result.RequestHash != requestHash || result.DatabaseId != request.DatabaseId || result.Scope != request.Scope || (result.Accepted && (result.Reward is not { } reward || reward.WorkerId != request.WorkerId || reward.FactoryId != request.FactoryId || reward.Date != request.Date || reward.Price != request.Price || reward.Note != request.Note || reward.IsDone != 0 || reward.Id <= 0 || (request.Id == 0 && reward.CreatedByUserId != Session.User?.Id) || (request.Id > 0 && reward.Id != request.Id) || result.IsDeleted != request.Id > 0 || result.ReleasedBundleId?.ToString("D") != request.BundleId)) || (!result.Accepted && (result.Reward is not null || result.ReleasedBundleId is not null || result.IsDeleted))) throw new InvalidDataException("Phản hồi tiền thưởng chưa khớp yêu cầu. Giữ yêu cầu để xác minh lại.");
        // As above, a rejection is stored as Complete before ValidationException is thrown with
        // the server message.
        Cache next = saved with { Phase = result.Accepted ? "Released" : "Complete", Payload = result.Accepted ? null : saved.Payload, RewardMutation = null }; await WriteAsync(path, next, ct, owner); if (!result.Accepted) throw new ValidationException(result.Message); return next;
    }
}
