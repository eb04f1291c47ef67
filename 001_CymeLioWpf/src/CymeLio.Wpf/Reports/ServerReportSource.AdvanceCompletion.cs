using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using CymeLio.Application;
using CymeLio.Core;
using CymeLio.Core.Rules;

namespace CymeLio.Wpf.Reports;

public sealed partial class ServerReportSource : IReportSource, IPreparedPayrollCache, IWorkUniformSource, IWorkPunishmentSource, IWorkAdvanceSource, IWorkTaxSource, IWorkSupportSource, IWorkBonusSource, IWorkRewardSource
{
    /// <summary>
    /// Sends the advance request saved in the cache and records the outcome. Every failure before
    /// the write below leaves AdvanceMutation in the cache, so Reload can verify the result instead
    /// of sending it again.
    /// </summary>
    private async Task<Cache> CompletePendingAdvanceAsync(
        Cache saved,
        ReportOwner? expectedOwner,
        CancellationToken ct,
        string path)
    {
        var mutation = saved.AdvanceMutation
            ?? throw new InvalidDataException("Thiếu yêu cầu tạm ứng đang chờ. Giữ dữ liệu để phục hồi.");
        RequireAdvanceAccess(mutation.FactoryId, mutation.Id);
        var owner = expectedOwner ?? CurrentReportOwner;
        if (mutation.DatabaseId != Session.DatabaseId ||
            !ReportFactoryScope.Current(mutation.Scope, Session, Device) ||
            saved.Manifest?.BundleId.ToString("D") != mutation.BundleId)
            throw new PermissionException("Yêu cầu tạm ứng thuộc phiên dữ liệu khác. Giữ yêu cầu để xác minh đúng tài khoản và thiết bị.");

        // The reply must echo this hash, which ties it to these exact request fields and not only
        // to the same RequestId.
        var requestHash = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(mutation, Json)));
        ct.ThrowIfCancellationRequested();
        RequireReportOwner(owner);

        WpfWorkAdvanceResult result;
        try
        {
            // Cancellation by our own token passes through unchanged. Any other failure becomes
            // "result unknown", because the server may already have applied the change.
            result = await Transport.SendAsync<WpfWorkAdvanceResult>("advances/change", mutation, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            throw new InvalidOperationException(
                "Chưa xác định kết quả tạm ứng. Yêu cầu đã được giữ; bấm Tải lại để xác minh, chưa nhập lại khoản này. " + ex.Message,
                ex);
        }

        // The session can switch while the request is in flight; stop here rather than write a
        // cache belonging to another owner.
        if (owner != CurrentReportOwner)
            throw new OperationCanceledException("Phiên đã thay đổi. Yêu cầu tạm ứng được giữ để xác minh lại.");
        RequireAdvanceAccess(mutation.FactoryId, mutation.Id);

        // A create (Id 0) must come back with a new positive Id and the current user as creator. A
        // delete must return the same Id with IsDeleted set. A rejection must carry no row, no
        // bundle and no delete flag.
        var matches = result.RequestId == mutation.RequestId &&
            result.RequestHash == requestHash &&
            result.DatabaseId == mutation.DatabaseId &&
            result.Scope == mutation.Scope &&
            (result.Accepted
                ? result.Advance is { } advance &&
                    advance.WorkerId == mutation.WorkerId &&
                    advance.FactoryId == mutation.FactoryId &&
                    advance.Date == mutation.Date &&
                    advance.Price == mutation.Price &&
                    advance.Note == mutation.Note &&
                    advance.IsDone == 0 &&
                    advance.Id > 0L &&
                    (mutation.Id != 0L || advance.CreatedByUserId == Session.User?.Id) &&
                    (mutation.Id <= 0L || advance.Id == mutation.Id) &&
                    result.IsDeleted == (mutation.Id > 0L) &&
                    result.ReleasedBundleId?.ToString("D") == mutation.BundleId
                : result.Advance is null && result.ReleasedBundleId is null && !result.IsDeleted);
        if (!matches)
            throw new InvalidDataException("Phản hồi tạm ứng chưa khớp yêu cầu. Giữ yêu cầu để xác minh lại.");

        var next = saved with
        {
            Phase = result.Accepted ? "Released" : "Complete",
            Payload = result.Accepted ? null : saved.Payload,
            AdvanceMutation = null
        };
        // Saved before the rejection is thrown, so a refused request is cleared from the cache as
        // well.
        await WriteAsync(path, next, ct, owner);
        if (!result.Accepted)
            throw new ValidationException(result.Message, null);
        return next;
    }
}
