/*
 * Resumes a payroll change that was saved to the on-disk cache before it was sent, for uniform
 * purchases, personal income tax and support payments. Each method checks that the pending request
 * still belongs to the current database, factory scope and saved bundle. It hashes the request,
 * posts it to its server endpoint, and checks that the response echoes the request exactly. Only
 * then does it rewrite the cache with the mutation cleared. Any failure before that rewrite leaves
 * the saved request on disk, so a later reload can verify it instead of entering the amount again.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using CymeLio.Application;
using CymeLio.Core.Models;
using CymeLio.Core.Rules;

namespace CymeLio.Wpf.Reports;

public sealed partial class ServerReportSource
    : IReportSource, IPreparedPayrollCache, IWorkUniformSource, IWorkPunishmentSource, IWorkAdvanceSource,
        IWorkTaxSource, IWorkSupportSource, IWorkBonusSource, IWorkRewardSource
{
    /// <summary>
    /// Returns the rewritten cache when the server accepts the change. A rejection is persisted
    /// first and then surfaced as a ValidationException.
    /// </summary>
    private async Task<Cache> ResumeUniformAsync(
        string path,
        Cache saved,
        CancellationToken ct,
        ReportOwner? expectedOwner = null)
    {
        // Without a stored mutation there is nothing to replay, and throwing here keeps the cache
        // file untouched.
        var mutation = saved.UniformMutation
            ?? throw new InvalidDataException("Thiếu yêu cầu đồng phục đang chờ. Giữ dữ liệu để phục hồi.");
        RequireUniformAccess(mutation.FactoryId, mutation.Id);
        var owner = expectedOwner ?? CurrentReportOwner;
        // The "D" format gives the hyphenated 36-character GUID form, so it can be compared as a
        // string with the mutation's BundleId; a missing manifest yields null.
        var savedUniformBundleId = saved.Manifest?.BundleId.ToString("D");
        if (mutation.DatabaseId != Session.DatabaseId
            || !ReportFactoryScope.Current(mutation.Scope, Session, Device)
            || savedUniformBundleId != mutation.BundleId)
            throw new PermissionException(
                "Yêu cầu đồng phục thuộc phiên dữ liệu khác. Giữ yêu cầu để xác minh đúng tài khoản và thiết bị.");
        // The hash is uppercase hex of SHA-256 over the mutation serialized with the shared Json
        // options. The server must return the same value, which ties the response to these exact
        // request bytes.
        var requestHash = Convert.ToHexString(
            SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
                mutation,
                Json)));
        // The owner and cancellation are checked just before sending, so a session switch never
        // causes a request to go out under a different owner.
        ct.ThrowIfCancellationRequested();
        RequireReportOwner(owner);
        WpfWorkUniformResult result;
        try
        {
            result = await Transport.SendAsync<WpfWorkUniformResult>(
                "uniforms/change",
                mutation,
                ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            throw new InvalidOperationException(
                "Chưa xác định kết quả mua đồng phục. "
                + "Yêu cầu đã được giữ; bấm Tải lại để xác minh, "
                + "chưa nhập lại khoản này. " + ex.Message, ex);
        }
        // The owner was captured before the await. If the session changed meanwhile, the method
        // stops without writing, so the saved mutation survives for the new session to verify.
        if (owner != CurrentReportOwner)
            throw new OperationCanceledException(
                "Phiên đã thay đổi. Yêu cầu đồng phục được giữ để xác minh lại.");
        // Access is checked again because permissions may have changed while the request was in
        // flight.
        RequireUniformAccess(mutation.FactoryId, mutation.Id);
        // && binds tighter than ||, so each Id rule applies only in its case. For a new entry (Id
        // 0), the returned record must be created by the current user and IsDeleted must be false.
        // For an edit (Id 5), the record Id must be 5 and IsDeleted must be true. A rejection must
        // carry no record, no released bundle and no deletion.
        if (result.RequestId != mutation.RequestId
            || result.RequestHash != requestHash
            || result.DatabaseId != mutation.DatabaseId
            || result.Scope != mutation.Scope
            || result.Accepted && (result.Uniform is null
                || result.Uniform.WorkerId != mutation.WorkerId
                || result.Uniform.FactoryId != mutation.FactoryId
                || result.Uniform.Date != mutation.Date
                || result.Uniform.Price != mutation.Price
                || result.Uniform.Note != mutation.Note
                || result.Uniform.IsDone != 0
                || result.Uniform.Id <= 0
                || mutation.Id == 0 && result.Uniform.CreatedByUserId != Session.User?.Id
                || mutation.Id > 0 && result.Uniform.Id != mutation.Id
                || result.IsDeleted != (mutation.Id > 0)
                || result.ReleasedBundleId?.ToString("D") != mutation.BundleId)
            || !result.Accepted && (result.Uniform is not null
                || result.ReleasedBundleId is not null || result.IsDeleted))
            throw new InvalidDataException(
                "Phản hồi đồng phục chưa khớp yêu cầu. Giữ yêu cầu để xác minh lại.");
        // On acceptance the phase becomes "Released" and the payload is dropped. On rejection the
        // phase becomes "Complete" and the payload is kept. In both cases the mutation is cleared
        // so it is not sent again.
        var released = saved with {
            Phase = result.Accepted ? "Released" : "Complete",
            Payload = result.Accepted ? null : saved.Payload,
            UniformMutation = null
        };
        // The cache is written before a rejection is thrown, so the rejected request is not
        // replayed on the next resume.
        await WriteAsync(path, released, ct, owner).ConfigureAwait(false);
        if (!result.Accepted)
            throw new ValidationException(result.Message);
        return released;
    }

    private async Task<Cache> ResumeTaxAsync(
        string path,
        Cache saved,
        CancellationToken ct,
        ReportOwner? expectedOwner = null)
    {
        // Same flow as the uniform resume, but with the tax mutation, the "taxes/change" endpoint
        // and the Tax record in the response.
        var mutation = saved.TaxMutation
            ?? throw new InvalidDataException("Thiếu yêu cầu thuế TNCN đang chờ. Giữ dữ liệu để phục hồi.");
        RequireTaxAccess(mutation.FactoryId, mutation.Id);
        var owner = expectedOwner ?? CurrentReportOwner;
        if (mutation.DatabaseId != Session.DatabaseId
            || !ReportFactoryScope.Current(mutation.Scope, Session, Device)
            || saved.Manifest?.BundleId.ToString("D") != mutation.BundleId)
            throw new PermissionException(
                "Yêu cầu thuế TNCN thuộc phiên dữ liệu khác. Giữ yêu cầu để xác minh đúng tài khoản và thiết bị.");
        // Must match the hash the server computes, so the Json options must be the same ones used
        // for the uniform request.
        var requestHash = Convert.ToHexString(
            SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(mutation, Json)));
        ct.ThrowIfCancellationRequested();
        RequireReportOwner(owner);
        WpfWorkTaxResult result;
        try
        {
            result = await Transport.SendAsync<WpfWorkTaxResult>(
                "taxes/change", mutation, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            throw new InvalidOperationException(
                "Chưa xác định kết quả thuế TNCN. Yêu cầu đã được giữ; bấm Tải lại để xác minh, chưa nhập lại khoản này. " + ex.Message, ex);
        }
        // A changed owner aborts before any write, keeping the tax mutation for later
        // verification.
        if (owner != CurrentReportOwner)
            throw new OperationCanceledException(
                "Phiên đã thay đổi. Yêu cầu thuế TNCN được giữ để xác minh lại.");
        RequireTaxAccess(mutation.FactoryId, mutation.Id);
        // Applies the same echo rules as the uniform check to the Tax record. New entries must
        // come back undeleted and created by the current user; edits must keep their Id and report
        // IsDeleted.
        if (result.RequestId != mutation.RequestId
            || result.RequestHash != requestHash
            || result.DatabaseId != mutation.DatabaseId
            || result.Scope != mutation.Scope
            || result.Accepted && (result.Tax is null
                || result.Tax.WorkerId != mutation.WorkerId
                || result.Tax.FactoryId != mutation.FactoryId
                || result.Tax.Date != mutation.Date
                || result.Tax.Price != mutation.Price
                || result.Tax.Note != mutation.Note
                || result.Tax.IsDone != 0
                || result.Tax.Id <= 0
                || mutation.Id == 0 && result.Tax.CreatedByUserId != Session.User?.Id
                || mutation.Id > 0 && result.Tax.Id != mutation.Id
                || result.IsDeleted != (mutation.Id > 0)
                || result.ReleasedBundleId?.ToString("D") != mutation.BundleId)
            || !result.Accepted && (result.Tax is not null
                || result.ReleasedBundleId is not null || result.IsDeleted))
            throw new InvalidDataException(
                "Phản hồi thuế TNCN chưa khớp yêu cầu. Giữ yêu cầu để xác minh lại.");
        // Clears only TaxMutation; mutations of other kinds stored in the same cache are carried
        // over unchanged by the with expression.
        var released = saved with {
            Phase = result.Accepted ? "Released" : "Complete",
            Payload = result.Accepted ? null : saved.Payload,
            TaxMutation = null
        };
        await WriteAsync(path, released, ct, owner).ConfigureAwait(false);
        if (!result.Accepted)
            throw new ValidationException(result.Message);
        return released;
    }

    private async Task<Cache> ResumeSupportAsync(
        string path,
        Cache saved,
        CancellationToken ct,
        ReportOwner? expectedOwner = null)
    {
        // Same flow again for support payments, posting to "supports/change" and reading the
        // Support record.
        var mutation = saved.SupportMutation
            ?? throw new InvalidDataException("Thiếu yêu cầu tiền hỗ trợ đang chờ. Giữ dữ liệu để phục hồi.");
        RequireSupportAccess(mutation.FactoryId, mutation.Id);
        var owner = expectedOwner ?? CurrentReportOwner;
        if (mutation.DatabaseId != Session.DatabaseId
            || !ReportFactoryScope.Current(mutation.Scope, Session, Device)
            || saved.Manifest?.BundleId.ToString("D") != mutation.BundleId)
            throw new PermissionException(
                "Yêu cầu tiền hỗ trợ thuộc phiên dữ liệu khác. Giữ yêu cầu để xác minh đúng tài khoản và thiết bị.");
        var requestHash = Convert.ToHexString(
            SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(mutation, Json)));
        ct.ThrowIfCancellationRequested();
        RequireReportOwner(owner);
        WpfWorkSupportResult result;
        try
        {
            result = await Transport.SendAsync<WpfWorkSupportResult>(
                "supports/change", mutation, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            throw new InvalidOperationException(
                "Chưa xác định kết quả tiền hỗ trợ. Yêu cầu đã được giữ; bấm Tải lại để xác minh, chưa nhập lại khoản này. " + ex.Message, ex);
        }
        if (owner != CurrentReportOwner)
            throw new OperationCanceledException(
                "Phiên đã thay đổi. Yêu cầu tiền hỗ trợ được giữ để xác minh lại.");
        RequireSupportAccess(mutation.FactoryId, mutation.Id);
        // Identical matching rules applied to the Support record. Any mismatch keeps the request
        // saved for re-verification.
        if (result.RequestId != mutation.RequestId
            || result.RequestHash != requestHash
            || result.DatabaseId != mutation.DatabaseId
            || result.Scope != mutation.Scope
            || result.Accepted && (result.Support is null
                || result.Support.WorkerId != mutation.WorkerId
                || result.Support.FactoryId != mutation.FactoryId
                || result.Support.Date != mutation.Date
                || result.Support.Price != mutation.Price
                || result.Support.Note != mutation.Note
                || result.Support.IsDone != 0
                || result.Support.Id <= 0
                || mutation.Id == 0 && result.Support.CreatedByUserId != Session.User?.Id
                || mutation.Id > 0 && result.Support.Id != mutation.Id
                || result.IsDeleted != (mutation.Id > 0)
                || result.ReleasedBundleId?.ToString("D") != mutation.BundleId)
            || !result.Accepted && (result.Support is not null
                || result.ReleasedBundleId is not null || result.IsDeleted))
            throw new InvalidDataException(
                "Phản hồi tiền hỗ trợ chưa khớp yêu cầu. Giữ yêu cầu để xác minh lại.");
        // Phase and payload follow the same accepted or rejected split. Only SupportMutation is
        // cleared.
        var released = saved with {
            Phase = result.Accepted ? "Released" : "Complete",
            Payload = result.Accepted ? null : saved.Payload,
            SupportMutation = null
        };
        // Persisting before the ValidationException makes a rejected support request final rather
        // than pending.
        await WriteAsync(path, released, ct, owner).ConfigureAwait(false);
        if (!result.Accepted)
            throw new ValidationException(result.Message);
        return released;
    }
}
