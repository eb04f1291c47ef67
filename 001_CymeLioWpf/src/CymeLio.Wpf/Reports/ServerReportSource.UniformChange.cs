/*
 * Records a worker's uniform purchase, or deletes one, in an opened payroll month. Under the
 * shared gate it checks permission and loads the cached month. It then refuses if any adjustment
 * is still unverified, if the cache no longer matches the selected bundle, or if a print batch for
 * that bundle can still retry. It writes the cache in phase UniformPending with the mutation
 * before resuming it, so an interrupted request stays visible on reload.
 */
using System.Text.Json;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;
using CymeLio.Application;
using CymeLio.Application.Services;

namespace CymeLio.Wpf.Reports;

public sealed partial class ServerReportSource : IReportSource, IPreparedPayrollCache, IWorkUniformSource, IWorkPunishmentSource, IWorkAdvanceSource, IWorkTaxSource, IWorkSupportSource, IWorkBonusSource, IWorkRewardSource
{
    private static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
    public async Task ChangeUniformAsync(PayrollSelection selected,long workerId,long factoryId,DateOnly date,long price,string note,long id,CancellationToken cancellationToken){await _gate.WaitAsync(cancellationToken);try{using var scope=ReportFactoryScope.Enter(selected.Scope,Session,Device);
        // Authorize on the selected connected factory, not the last company-wide selection.
        RequireUniformAccess(factoryId,id);
        // The owner is captured before any await so the later comparison can detect a reconnect
        // that happened in between.
        var owner=CurrentReportOwner;var path=CachePath(selected.Month);var saved=Read(path)??throw new InvalidDataException("Tải lại tháng lương trước khi thay đổi đồng phục.");
        // Only one adjustment may be in flight at a time; the user must reload to settle a pending
        // one before entering another.
        if(saved.Phase is "UniformPending" or "AdvancePending" or "SupportPending" or "PunishmentPending" or "TaxPending" or "BonusPending" or "RewardPending")throw new InvalidOperationException("Còn yêu cầu khoản điều chỉnh lương chưa xác minh. Bấm Tải lại để kiểm tra kết quả trước khi nhập thêm.");
        // The bundle id is compared in "D" text form because the selection keeps it as a string;
        // scope and fingerprint must also match.
        if(saved is not {Phase:"Complete",Request.FormatVersion:>=3,Manifest:{} e}||e.BundleId.ToString("D")!=selected.BundleId||e.Scope!=selected.Scope||e.Fingerprint!=selected.Fingerprint)throw new InvalidOperationException("Bộ lương đã thay đổi hoặc dùng định dạng cũ. Hoàn tất đợt cũ và tải lại trước khi nhập đồng phục.");
        // Never change a payroll snapshot while its interrupted printing/exporting can still retry.
        if((await Journal.RecoverAsync(selected.Scope,cancellationToken)).Any(j=>j.Calculation.BundleId==selected.BundleId))throw new InvalidOperationException("Bộ lương đã có đợt in. Hoàn tất đợt và tải lại tháng trước khi thay đổi đồng phục.");
        // Re-read the same database, session and node immediately before saving; a reconnect rotates the session.
        if(owner!=CurrentReportOwner)throw new OperationCanceledException("Phiên đã thay đổi trước khi gửi mua đồng phục.");RequireUniformAccess(factoryId,id);
        // An id of 0 creates and a positive id deletes; a deletion must match the stored entry
        // field for field, not yet deducted (IsDone 0) and not pending calculation. The date must
        // fall in [Start, EndExclusive) of the month.
        var snap=Map(saved);snap.Validate();if(!snap.Workers.Any(w=>w.Id==workerId&&Array.IndexOf(w.FactoryIds,factoryId)>=0)||date<selected.Month.Start||date>=selected.Month.EndExclusive||price<=0||note.Length>1000||id<0)throw new ValidationException("Kiểm tra công nhân, xưởng, ngày mua và số tiền đồng phục.");if(id>0&&!snap.WorkUniforms.Any(u=>u.Id==id&&u.WorkerId==workerId&&u.FactoryId==factoryId&&u.Date==date&&u.Price==price&&u.Note==note&&u.IsDone==0&&!u.PendingCalculation))throw new ValidationException("Chỉ xóa được khoản mới chưa trừ lương trong bộ dữ liệu đang mở.");
        // A fresh Guid identifies this mutation, and the note is stored trimmed.
        var m=new WpfWorkUniformMutation(Guid.NewGuid(),selected.DatabaseId,selected.BundleId,selected.Scope,workerId,factoryId,date,price,note.Trim(),id);
        // The pending phase is written before resuming, so the request can still be checked after
        // a crash.
        saved=saved with{Phase="UniformPending",UniformMutation=m};await WriteAsync(path,saved,cancellationToken,owner);await ResumeUniformAsync(path,saved,cancellationToken,owner);}finally{_gate.Release();}}
    /// <summary>
    /// The id picks the permission: 0 needs CreateWorkUniform, anything else needs
    /// DeleteWorkUniform, checked for the given factory.
    /// </summary>
    private void RequireUniformAccess(long factoryId,long id){Require(MenuId.Reports);if(Session.AccountBlocked||Session.AccountUnverified||Session.DatabaseId==Guid.Empty||!Access.CanPerform(Session.User,id==0?ActionPermission.CreateWorkUniform:ActionPermission.DeleteWorkUniform,AppPlatform.Wpf,factoryId))throw new PermissionException("Cần kết nối và quyền "+(id==0?"tạo":"xóa")+" mua đồng phục tại xưởng đã chọn.");}
    /// <summary>
    /// As a record struct it compares by value, so a change in any field counts as a different
    /// owner.
    /// </summary>
    private readonly record struct ReportOwner(long? UserId,Guid DatabaseId,Guid SessionId,long FactoryId);
    private sealed record Cache(string Phase,WpfPrepareReport Request,WpfReportManifest Manifest,byte[] Payload)
    {
        public WpfWorkUniformMutation? UniformMutation{get;init;}
        public WpfWorkPunishmentMutation? PunishmentMutation{get;init;}
        public WpfWorkAdvanceMutation? AdvanceMutation{get;init;}
        public WpfWorkTaxMutation? TaxMutation{get;init;}
        public WpfWorkSupportMutation? SupportMutation{get;init;}
        public WpfWorkBonusMutation? BonusMutation{get;init;}
        public WpfWorkRewardMutation? RewardMutation{get;init;}
    }
    private sealed record CompletedCache(Guid BundleId,string Scope);
}
