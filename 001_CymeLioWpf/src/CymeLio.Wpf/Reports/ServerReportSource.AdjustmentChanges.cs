/*
 * Handles requests to create or delete five kinds of per-worker payroll adjustments (bonus,
 * punishment, reward, support and tax) against the month's cached payroll state. Each Change
 * method follows the same steps while holding `_gate`: it enters a factory scope, checks
 * permission, reads the cached state and refuses if any adjustment is still pending. It also
 * refuses if the cache is not a complete snapshot of the selected bundle, or if a print run exists
 * for that bundle. After rechecking the session owner and permission, it validates the input
 * against the mapped snapshot. It then saves a pending phase carrying a new mutation, and only
 * after that calls the matching Resume method. The Require*Access helpers differ only in which
 * create or delete permission they ask for.
 */
using CymeLio.Application;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;
using System.IO;
using System.Text.Json;

namespace CymeLio.Wpf.Reports;

public sealed partial class ServerReportSource : IReportSource, IPreparedPayrollCache, IWorkUniformSource,
    IWorkPunishmentSource, IWorkAdvanceSource, IWorkTaxSource, IWorkSupportSource, IWorkBonusSource, IWorkRewardSource
{
    /// <summary>
    /// An `id` of 0 requests a new bonus and a positive `id` requests deletion of that existing
    /// entry; a negative `id` is rejected by the validation below.
    /// </summary>
    public async Task ChangeBonusAsync(PayrollSelection selected, long workerId, long factoryId, DateOnly date,
        long price, string note, long id, CancellationToken cancellationToken)
    {
        // The gate is held across the whole read-check-write-resume sequence. Without it, two
        // concurrent changes could both see a Complete phase and overwrite each other's pending
        // state. The `finally` releases it on every exit, including thrown exceptions.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // The `using` disposes the factory scope at the end of the `try`, which is before the
            // gate is released in `finally`.
            using var factoryScope = ReportFactoryScope.Enter(selected.Scope, Session, Device);
            // Permission is checked before the cache file is touched, so a caller without rights
            // gets a `PermissionException` rather than a cache or phase error.
            RequireBonusAccess(factoryId, id);
            // `owner` is captured before any await so that a session switch during the journal
            // lookup can be detected. It is also passed to `WriteAsync` and `ResumeBonusAsync`.
            var owner = CurrentReportOwner; var path = CachePath(selected.Month);
            // A null from `Read` means there is no cached state for this month, which is reported
            // as an `InvalidDataException`.
            var saved = Read(path) ?? throw new InvalidDataException("Tải lại tháng lương trước khi thay đổi tiền bonus.");
            // All seven pending phases block this change, not just BonusPending. The cached state
            // holds one `Phase`, so setting a new phase would replace an earlier pending phase
            // before its outcome is checked.
            if (saved.Phase is "UniformPending" or "AdvancePending" or "SupportPending" or "PunishmentPending" or "TaxPending" or "BonusPending" or "RewardPending")
                throw new InvalidOperationException("Còn yêu cầu khoản điều chỉnh lương chưa xác minh. Bấm Tải lại để kiểm tra kết quả trước khi nhập thêm.");
            // The cache must be Complete, carry a request of at least format version 8 (the
            // minimum differs per kind) and match the selection's bundle, scope and fingerprint.
            // The bundle Guid is formatted with "D" (hyphen-separated groups) because the
            // selection holds it as a string.
            if (saved.Phase != "Complete" || saved.Request is not { FormatVersion: >= 8 } ||
                saved.Manifest is not { } cachedManifest || cachedManifest.BundleId.ToString("D") != selected.BundleId ||
                cachedManifest.Scope != selected.Scope || cachedManifest.Fingerprint != selected.Fingerprint)
                throw new InvalidOperationException("Bộ lương đã thay đổi hoặc dùng định dạng cũ. Hoàn tất đợt cũ và tải lại trước khi nhập tiền bonus.");
            // Any journal entry for this bundle within the scope blocks the change, since that
            // payroll has already been sent to print.
            if ((await Journal.RecoverAsync(selected.Scope, cancellationToken)).Any(j => j.Calculation.BundleId == selected.BundleId))
                throw new InvalidOperationException("Bộ lương đã có đợt in. Hoàn tất đợt và tải lại tháng trước khi thay đổi tiền bonus.");
            // The journal await may have let another session become the report owner. The change
            // is then cancelled instead of being written under the wrong owner.
            if (owner != CurrentReportOwner) throw new OperationCanceledException("Phiên đã thay đổi trước khi gửi tiền bonus.");
            // Permission is checked again because the session may have changed during the await,
            // which would make the first check stale.
            RequireBonusAccess(factoryId, id);
            // The snapshot is validated before its worker and bonus lists are used for the lookups
            // below.
            var snapshot = Map(saved); snapshot.Validate();
            // The worker must exist in the snapshot and be assigned to `factoryId`. The date must
            // fall in the half-open month range, so a date equal to `EndExclusive` is rejected.
            // The amount must be strictly positive. The 1000-character limit applies to the
            // untrimmed note, so 990 characters plus 20 spaces fails even though the trimmed note
            // would fit.
            if (!snapshot.Workers.Any(w => w.Id == workerId && ((ReadOnlySpan<long>)w.FactoryIds).Contains(factoryId)) ||
                date < selected.Month.Start || date >= selected.Month.EndExclusive || price <= 0 ||
                note.Length > 1000 || id < 0)
                throw new ValidationException("Kiểm tra công nhân, xưởng, ngày bonus và số tiền bonus.");
            // A deletion must match the stored entry on every field, including the raw note, price
            // and date. The entry must also have `IsDone == 0` and no pending calculation. Callers
            // therefore pass the full entry, not just its id.
            if (id > 0 && !snapshot.WorkBonuses.Any(u => u.Id == id && u.WorkerId == workerId && u.FactoryId == factoryId &&
                u.Date == date && u.Price == price && u.Note == note && u.IsDone == 0 && !u.PendingCalculation))
                throw new ValidationException("Chỉ xóa được khoản mới chưa tính lương trong bộ dữ liệu đang mở.");
            // A fresh Guid is created for each call and identifies this mutation. The mutation
            // carries the trimmed note, while the checks above used the raw note.
            var mutation = new WpfWorkBonusMutation(Guid.NewGuid(), selected.DatabaseId, selected.BundleId, selected.Scope,
                workerId, factoryId, date, price, note.Trim(), id);
            // The with-expression keeps the rest of the cached snapshot and replaces only the
            // phase and the bonus mutation.
            saved = saved with { Phase = "BonusPending", BonusMutation = mutation };
            // The pending state is written before resuming, so if resuming fails the file still
            // shows BonusPending. The phase check above then refuses further adjustments until
            // that phase is resolved.
            await WriteAsync(path, saved, cancellationToken, owner);
            // Resume receives the same in-memory state that was just written, together with the
            // captured owner.
            await ResumeBonusAsync(path, saved, cancellationToken, owner);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The helper first requires the Reports menu. It then rejects blocked or unverified accounts
    /// and an empty `DatabaseId`, and asks `CanPerform` for the create permission when `id` is 0 or
    /// the delete permission otherwise, for that factory on the WPF platform.
    /// </summary>
    private void RequireBonusAccess(long factoryId, long id)
    {
        // The menu check runs first, so a user without Reports access fails there before any
        // account or factory checks.
        Require(MenuId.Reports);
        if (Session.AccountBlocked || Session.AccountUnverified || Session.DatabaseId == Guid.Empty ||
            !CymeLio.Application.Services.Access.CanPerform(Session.User, id == 0 ? ActionPermission.CreateWorkBonus : ActionPermission.DeleteWorkBonus, AppPlatform.Wpf, factoryId))
            throw new PermissionException("Cần kết nối và quyền " + (id == 0 ? "tạo" : "xóa") + " tiền bonus tại xưởng đã chọn.");
    }

    /// <summary>
    /// Behaves like the bonus change, but for punishments; `id` 0 creates and a positive `id`
    /// deletes.
    /// </summary>
    public async Task ChangePunishmentAsync(PayrollSelection selected, long workerId, long factoryId, DateOnly date,
        long price, string note, long id, CancellationToken cancellationToken)
    {
        // The same `_gate` serialises punishment changes with every other adjustment kind in this
        // class.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            using var factoryScope = ReportFactoryScope.Enter(selected.Scope, Session, Device);
            RequirePunishmentAccess(factoryId, id);
            var owner = CurrentReportOwner; var path = CachePath(selected.Month);
            var saved = Read(path) ?? throw new InvalidDataException("Tải lại tháng lương trước khi thay đổi phạt vi phạm.");
            if (saved.Phase is "UniformPending" or "AdvancePending" or "SupportPending" or "PunishmentPending" or "TaxPending" or "BonusPending" or "RewardPending")
                throw new InvalidOperationException("Còn yêu cầu khoản điều chỉnh lương chưa xác minh. Bấm Tải lại để kiểm tra kết quả trước khi nhập thêm.");
            // Punishments accept cached requests from format version 4 upward, which is a lower
            // minimum than the other kinds here.
            if (saved.Phase != "Complete" || saved.Request is not { FormatVersion: >= 4 } ||
                saved.Manifest is not { } cachedManifest || cachedManifest.BundleId.ToString("D") != selected.BundleId ||
                cachedManifest.Scope != selected.Scope || cachedManifest.Fingerprint != selected.Fingerprint)
                throw new InvalidOperationException("Bộ lương đã thay đổi hoặc dùng định dạng cũ. Hoàn tất đợt cũ và tải lại trước khi nhập phạt vi phạm.");
            if ((await Journal.RecoverAsync(selected.Scope, cancellationToken)).Any(j => j.Calculation.BundleId == selected.BundleId))
                throw new InvalidOperationException("Bộ lương đã có đợt in. Hoàn tất đợt và tải lại tháng trước khi thay đổi phạt vi phạm.");
            // The owner is compared again after the journal await, for the same reason as in the
            // bonus path.
            if (owner != CurrentReportOwner) throw new OperationCanceledException("Phiên đã thay đổi trước khi gửi phạt vi phạm.");
            RequirePunishmentAccess(factoryId, id);
            var snapshot = Map(saved); snapshot.Validate();
            // The input bounds match the other kinds: a positive amount, a date inside the
            // selected month and a raw note of at most 1000 characters.
            if (!snapshot.Workers.Any(w => w.Id == workerId && ((ReadOnlySpan<long>)w.FactoryIds).Contains(factoryId)) ||
                date < selected.Month.Start || date >= selected.Month.EndExclusive || price <= 0 ||
                note.Length > 1000 || id < 0)
                throw new ValidationException("Kiểm tra công nhân, xưởng, ngày phạt và số tiền phạt vi phạm.");
            // Deletion needs an exact match against an entry that is neither done nor pending
            // calculation.
            if (id > 0 && !snapshot.WorkPunishments.Any(u => u.Id == id && u.WorkerId == workerId && u.FactoryId == factoryId &&
                u.Date == date && u.Price == price && u.Note == note && u.IsDone == 0 && !u.PendingCalculation))
                throw new ValidationException("Chỉ xóa được khoản mới chưa trừ lương trong bộ dữ liệu đang mở.");
            var mutation = new WpfWorkPunishmentMutation(Guid.NewGuid(), selected.DatabaseId, selected.BundleId, selected.Scope,
                workerId, factoryId, date, price, note.Trim(), id);
            // Only `PunishmentMutation` is set; any other mutation fields are copied unchanged
            // from the cached state.
            saved = saved with { Phase = "PunishmentPending", PunishmentMutation = mutation };
            // The pending punishment is saved before `ResumePunishmentAsync` runs.
            await WriteAsync(path, saved, cancellationToken, owner);
            await ResumePunishmentAsync(path, saved, cancellationToken, owner);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The same checks as for bonuses, using the create or delete punishment permission.
    /// </summary>
    private void RequirePunishmentAccess(long factoryId, long id)
    {
        Require(MenuId.Reports);
        if (Session.AccountBlocked || Session.AccountUnverified || Session.DatabaseId == Guid.Empty ||
            !CymeLio.Application.Services.Access.CanPerform(Session.User, id == 0 ? ActionPermission.CreateWorkPunishment : ActionPermission.DeleteWorkPunishment, AppPlatform.Wpf, factoryId))
            throw new PermissionException("Cần kết nối và quyền " + (id == 0 ? "tạo" : "xóa") + " phạt vi phạm tại xưởng đã chọn.");
    }

    /// <summary>
    /// Behaves like the bonus change, but for rewards.
    /// </summary>
    public async Task ChangeRewardAsync(PayrollSelection selected, long workerId, long factoryId, DateOnly date,
        long price, string note, long id, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            using var factoryScope = ReportFactoryScope.Enter(selected.Scope, Session, Device);
            RequireRewardAccess(factoryId, id);
            var owner = CurrentReportOwner; var path = CachePath(selected.Month);
            var saved = Read(path) ?? throw new InvalidDataException("Tải lại tháng lương trước khi thay đổi tiền thưởng.");
            if (saved.Phase is "UniformPending" or "AdvancePending" or "SupportPending" or "PunishmentPending" or "TaxPending" or "BonusPending" or "RewardPending")
                throw new InvalidOperationException("Còn yêu cầu khoản điều chỉnh lương chưa xác minh. Bấm Tải lại để kiểm tra kết quả trước khi nhập thêm.");
            // Rewards require format version 9 or later, which is the highest minimum among these
            // five kinds.
            if (saved.Phase != "Complete" || saved.Request is not { FormatVersion: >= 9 } ||
                saved.Manifest is not { } cachedManifest || cachedManifest.BundleId.ToString("D") != selected.BundleId ||
                cachedManifest.Scope != selected.Scope || cachedManifest.Fingerprint != selected.Fingerprint)
                throw new InvalidOperationException("Bộ lương đã thay đổi hoặc dùng định dạng cũ. Hoàn tất đợt cũ và tải lại trước khi nhập tiền thưởng.");
            // An existing print run for the bundle blocks reward changes as well.
            if ((await Journal.RecoverAsync(selected.Scope, cancellationToken)).Any(j => j.Calculation.BundleId == selected.BundleId))
                throw new InvalidOperationException("Bộ lương đã có đợt in. Hoàn tất đợt và tải lại tháng trước khi thay đổi tiền thưởng.");
            if (owner != CurrentReportOwner) throw new OperationCanceledException("Phiên đã thay đổi trước khi gửi tiền thưởng.");
            RequireRewardAccess(factoryId, id);
            var snapshot = Map(saved); snapshot.Validate();
            // The worker and factory membership, month range, amount and note limits are all
            // checked against the mapped snapshot.
            if (!snapshot.Workers.Any(w => w.Id == workerId && ((ReadOnlySpan<long>)w.FactoryIds).Contains(factoryId)) ||
                date < selected.Month.Start || date >= selected.Month.EndExclusive || price <= 0 ||
                note.Length > 1000 || id < 0)
                throw new ValidationException("Kiểm tra công nhân, xưởng, ngày thưởng và số tiền thưởng.");
            // Only a reward entry matching every field and not yet calculated can be deleted.
            if (id > 0 && !snapshot.WorkRewards.Any(u => u.Id == id && u.WorkerId == workerId && u.FactoryId == factoryId &&
                u.Date == date && u.Price == price && u.Note == note && u.IsDone == 0 && !u.PendingCalculation))
                throw new ValidationException("Chỉ xóa được khoản mới chưa tính lương trong bộ dữ liệu đang mở.");
            var mutation = new WpfWorkRewardMutation(Guid.NewGuid(), selected.DatabaseId, selected.BundleId, selected.Scope,
                workerId, factoryId, date, price, note.Trim(), id);
            // RewardPending marks the state so that all five Change methods in this class refuse
            // further adjustments.
            saved = saved with { Phase = "RewardPending", RewardMutation = mutation };
            await WriteAsync(path, saved, cancellationToken, owner);
            await ResumeRewardAsync(path, saved, cancellationToken, owner);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Grants the create reward permission when `id` is 0 and the delete reward permission for any
    /// other value.
    /// </summary>
    private void RequireRewardAccess(long factoryId, long id)
    {
        Require(MenuId.Reports);
        if (Session.AccountBlocked || Session.AccountUnverified || Session.DatabaseId == Guid.Empty ||
            !CymeLio.Application.Services.Access.CanPerform(Session.User, id == 0 ? ActionPermission.CreateWorkReward : ActionPermission.DeleteWorkReward, AppPlatform.Wpf, factoryId))
            throw new PermissionException("Cần kết nối và quyền " + (id == 0 ? "tạo" : "xóa") + " tiền thưởng tại xưởng đã chọn.");
    }

    /// <summary>
    /// Behaves like the bonus change, but for support payments.
    /// </summary>
    public async Task ChangeSupportAsync(PayrollSelection selected, long workerId, long factoryId, DateOnly date,
        long price, string note, long id, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            using var factoryScope = ReportFactoryScope.Enter(selected.Scope, Session, Device);
            RequireSupportAccess(factoryId, id);
            var owner = CurrentReportOwner; var path = CachePath(selected.Month);
            var saved = Read(path) ?? throw new InvalidDataException("Tải lại tháng lương trước khi thay đổi tiền hỗ trợ.");
            if (saved.Phase is "UniformPending" or "AdvancePending" or "SupportPending" or "PunishmentPending" or "TaxPending" or "BonusPending" or "RewardPending")
                throw new InvalidOperationException("Còn yêu cầu khoản điều chỉnh lương chưa xác minh. Bấm Tải lại để kiểm tra kết quả trước khi nhập thêm.");
            // Support payments require format version 7 or later.
            if (saved.Phase != "Complete" || saved.Request is not { FormatVersion: >= 7 } ||
                saved.Manifest is not { } cachedManifest || cachedManifest.BundleId.ToString("D") != selected.BundleId ||
                cachedManifest.Scope != selected.Scope || cachedManifest.Fingerprint != selected.Fingerprint)
                throw new InvalidOperationException("Bộ lương đã thay đổi hoặc dùng định dạng cũ. Hoàn tất đợt cũ và tải lại trước khi nhập tiền hỗ trợ.");
            if ((await Journal.RecoverAsync(selected.Scope, cancellationToken)).Any(j => j.Calculation.BundleId == selected.BundleId))
                throw new InvalidOperationException("Bộ lương đã có đợt in. Hoàn tất đợt và tải lại tháng trước khi thay đổi tiền hỗ trợ.");
            // The session ownership is rechecked after the await.
            if (owner != CurrentReportOwner) throw new OperationCanceledException("Phiên đã thay đổi trước khi gửi tiền hỗ trợ.");
            RequireSupportAccess(factoryId, id);
            var snapshot = Map(saved); snapshot.Validate();
            // The same input bounds apply here as for the other adjustment kinds.
            if (!snapshot.Workers.Any(w => w.Id == workerId && ((ReadOnlySpan<long>)w.FactoryIds).Contains(factoryId)) ||
                date < selected.Month.Start || date >= selected.Month.EndExclusive || price <= 0 ||
                note.Length > 1000 || id < 0)
                throw new ValidationException("Kiểm tra công nhân, xưởng, ngày hỗ trợ và số tiền hỗ trợ.");
            // Deletion is limited to an exactly matching support entry that is neither done nor
            // pending calculation.
            if (id > 0 && !snapshot.WorkSupports.Any(u => u.Id == id && u.WorkerId == workerId && u.FactoryId == factoryId &&
                u.Date == date && u.Price == price && u.Note == note && u.IsDone == 0 && !u.PendingCalculation))
                throw new ValidationException("Chỉ xóa được khoản mới chưa tính lương trong bộ dữ liệu đang mở.");
            var mutation = new WpfWorkSupportMutation(Guid.NewGuid(), selected.DatabaseId, selected.BundleId, selected.Scope,
                workerId, factoryId, date, price, note.Trim(), id);
            // The state moves to SupportPending with the new mutation before anything is sent.
            saved = saved with { Phase = "SupportPending", SupportMutation = mutation };
            await WriteAsync(path, saved, cancellationToken, owner);
            await ResumeSupportAsync(path, saved, cancellationToken, owner);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Chooses the create or delete support permission from `id`, checked at the given factory.
    /// </summary>
    private void RequireSupportAccess(long factoryId, long id)
    {
        Require(MenuId.Reports);
        if (Session.AccountBlocked || Session.AccountUnverified || Session.DatabaseId == Guid.Empty ||
            !CymeLio.Application.Services.Access.CanPerform(Session.User, id == 0 ? ActionPermission.CreateWorkSupport : ActionPermission.DeleteWorkSupport, AppPlatform.Wpf, factoryId))
            throw new PermissionException("Cần kết nối và quyền " + (id == 0 ? "tạo" : "xóa") + " tiền hỗ trợ tại xưởng đã chọn.");
    }

    /// <summary>
    /// Behaves like the bonus change, but for personal income tax entries.
    /// </summary>
    public async Task ChangeTaxAsync(PayrollSelection selected, long workerId, long factoryId, DateOnly date,
        long price, string note, long id, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            using var factoryScope = ReportFactoryScope.Enter(selected.Scope, Session, Device);
            RequireTaxAccess(factoryId, id);
            // The owner is captured before the journal await, as in the other methods.
            var owner = CurrentReportOwner;
            var path = CachePath(selected.Month);
            var saved = Read(path) ?? throw new InvalidDataException("Tải lại tháng lương trước khi thay đổi thuế TNCN.");
            if (saved.Phase is "UniformPending" or "AdvancePending" or "SupportPending" or "PunishmentPending" or "TaxPending" or "BonusPending" or "RewardPending")
                throw new InvalidOperationException("Còn yêu cầu khoản điều chỉnh lương chưa xác minh. Bấm Tải lại để kiểm tra kết quả trước khi nhập thêm.");
            // Tax entries require format version 6 or later.
            if (saved.Phase != "Complete" || saved.Request is not { FormatVersion: >= 6 } ||
                saved.Manifest is not { } cachedManifest || cachedManifest.BundleId.ToString("D") != selected.BundleId ||
                cachedManifest.Scope != selected.Scope || cachedManifest.Fingerprint != selected.Fingerprint)
                throw new InvalidOperationException("Bộ lương đã thay đổi hoặc dùng định dạng cũ. Hoàn tất đợt cũ và tải lại trước khi nhập thuế TNCN.");
            if ((await Journal.RecoverAsync(selected.Scope, cancellationToken)).Any(j => j.Calculation.BundleId == selected.BundleId))
                throw new InvalidOperationException("Bộ lương đã có đợt in. Hoàn tất đợt và tải lại tháng trước khi thay đổi thuế TNCN.");
            // A change of owner during the journal lookup cancels the tax change.
            if (owner != CurrentReportOwner) throw new OperationCanceledException("Phiên đã thay đổi trước khi gửi thuế TNCN.");
            RequireTaxAccess(factoryId, id);
            var snapshot = Map(saved); snapshot.Validate();
            // The date must fall between `Month.Start` and `Month.EndExclusive` (excluded); the
            // amount must be positive and the raw note at most 1000 characters.
            if (!snapshot.Workers.Any(w => w.Id == workerId && ((ReadOnlySpan<long>)w.FactoryIds).Contains(factoryId)) ||
                date < selected.Month.Start || date >= selected.Month.EndExclusive || price <= 0 || note.Length > 1000 || id < 0)
                throw new ValidationException("Kiểm tra công nhân, xưởng, ngày đóng thuế và số tiền thuế TNCN.");
            // Only an exactly matching, not-yet-calculated tax entry can be deleted.
            if (id > 0 && !snapshot.WorkTaxes.Any(u => u.Id == id && u.WorkerId == workerId && u.FactoryId == factoryId &&
                u.Date == date && u.Price == price && u.Note == note && u.IsDone == 0 && !u.PendingCalculation))
                throw new ValidationException("Chỉ xóa được khoản mới chưa trừ lương trong bộ dữ liệu đang mở.");
            var mutation = new WpfWorkTaxMutation(Guid.NewGuid(), selected.DatabaseId, selected.BundleId, selected.Scope,
                workerId, factoryId, date, price, note.Trim(), id);
            // TaxPending is saved first, and `ResumeTaxAsync` then continues from that same state.
            saved = saved with { Phase = "TaxPending", TaxMutation = mutation };
            await WriteAsync(path, saved, cancellationToken, owner);
            await ResumeTaxAsync(path, saved, cancellationToken, owner);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Chooses the create or delete tax permission based on whether `id` is 0.
    /// </summary>
    private void RequireTaxAccess(long factoryId, long id)
    {
        Require(MenuId.Reports);
        if (Session.AccountBlocked || Session.AccountUnverified || Session.DatabaseId == Guid.Empty ||
            !CymeLio.Application.Services.Access.CanPerform(Session.User, id == 0 ? ActionPermission.CreateWorkTax : ActionPermission.DeleteWorkTax, AppPlatform.Wpf, factoryId))
            throw new PermissionException("Cần kết nối và quyền " + (id == 0 ? "tạo" : "xóa") + " thuế TNCN tại xưởng đã chọn.");
    }
}
