/*
 * Shows one attendance receipt and runs its date-edit and delete requests, refusing or dropping
 * results when the signed-in user, server session, database or device changes. Loading reads the
 * receipt, either freshly or from a history snapshot, fills the display fields and then looks up
 * any kept date or delete request. The date and delete commands each re-read or re-check state
 * after the confirmation dialog, send the request, and on failure re-read the kept request so it
 * can be verified later. The `_dateReady` flag, shared by these paths, keeps edit, verify and
 * delete disabled while kept requests are unknown.
 */
using System.Threading;
using System.Threading.Tasks;
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;

namespace CymeLio.Presentation.Modules;

public sealed class AttendanceHistoryDetailViewModel : ViewModelBase
{
    private readonly MenuId _menu;
    public MenuId Menu => _menu;
    private readonly long _id;
    private readonly AttendanceHistoryService _service;
    /// <summary>
    /// Identity captured at construction. After each await it is compared with `GetOwner(Ui)`, and
    /// any result is dropped if any part differs.
    /// </summary>
    private readonly (long? Id, Guid Session, Guid Database, string Device) _owner;
    /// <summary>
    /// Null until a load records the receipt's factory. On WPF, `CanActOnReceipt` and
    /// `CanOpenReceiptInformation` stay false while it is null.
    /// </summary>
    private long? _receiptFactory;
    public AttendanceHistoryDetailViewModel(MenuId menu, long id, AttendanceHistoryService service, PresentationContext ui) : base(ui)
    {
        _menu = menu;
        _id = id;
        _service = service;
        _owner = GetOwner(ui);
    }
    private static (long? Id, Guid Session, Guid Database, string Device) GetOwner(PresentationContext context) =>
        (context.Session.User?.Id, context.Session.ServerSessionId, context.Session.DatabaseId, context.Device.Get().DeviceId);
    public long[] DeletedReceiptIds { get; private set; } = [];
    public AttendanceDateResult SavedDate { get; private set; }
    /// <summary>
    /// Requires a signed-in user at construction: with a null user id this is false even when both
    /// tuples match.
    /// </summary>
    public bool HasCurrentReceiptOwner => _owner.Id is not null && _owner == GetOwner(Ui);
    public DateTime? NewAttendanceDate
    {
        get => _newDate;
        set => Set(ref _newDate, value);
    }
    public DateTime LastEditableDate => Ui.Clock.Now.Date;
    public void RejectInvalidDate()
    {
        NewAttendanceDate = null;
        Error = $"Chọn ngày chấm công từ {FirstEditableDate:dd/MM/yyyy} đến {LastEditableDate:dd/MM/yyyy}.";
    }
    /// <summary>
    /// Start of the WPF edit range, worked out by the service from today's date and returned as
    /// midnight of that day.
    /// </summary>
    public DateTime FirstEditableDate => AttendanceHistoryService
        .FirstEditableWpfDate(DateOnly.FromDateTime(LastEditableDate)).ToDateTime(TimeOnly.MinValue);
    public string AttendanceDateText { get; private set; } = "";
    public string GroupAttendanceDateText { get; private set; } = "";
    /// <summary>
    /// Outside WPF this is always true. On WPF it needs a loaded receipt factory that still passes
    /// `HasReceiptAccess`.
    /// </summary>
    private bool CanActOnReceipt => Ui.Session.Platform != AppPlatform.Wpf || _receiptFactory is { } factory && HasReceiptAccess(factory);
    private bool UsesCurrentFactoryGrants => Ui.Session.Platform == AppPlatform.Wpf && Ui.Session.DatabaseId != Guid.Empty;
    /// <summary>
    /// Both the user record from the loaded state (`_principal`) and, on WPF with a database
    /// chosen, the live session user must allow the edit. The smaller grant wins.
    /// </summary>
    private bool HasEditDatePermission => CanActOnReceipt &&
                                          Access.CanPerform(_principal, ActionPermission.EditAttendanceDate,
                                              Ui.Session.Platform, PermissionFactoryId) &&
                                          (!UsesCurrentFactoryGrants ||
                                           Access.CanPerform(Ui.Session.User, ActionPermission.EditAttendanceDate,
                                               Ui.Session.Platform, PermissionFactoryId));
    public string EditDateLabel => _workGroupDataId > 0 ? "Sửa ngày cả nhóm" : "Sửa ngày phiếu";
    /// <summary>
    /// A grouped receipt also needs its group present in the loaded state, active, and with no
    /// member row locked for payroll. A group id with no matching group gives false.
    /// </summary>
    public bool CanEditDate => _dateReady &&
                               HasEditDatePermission &&
                               !_receiptPayrollLocked &&
                               (_workGroupDataId == 0 || _dateGroup is { IsActive: true } && !_groupPayrollLocked);
    public bool HasPendingDate => _pendingDate is not null;
    public string PendingDateText => _pendingDate?.AttendanceDateChange is { } pending
        ? $"Đang xác minh ngày {pending.Date:dd/MM/yyyy} với CRM. Yêu cầu đã được giữ trên máy."
        : "";
    public bool CanVerifyDate => _dateReady && HasEditDatePermission && HasPendingDate;
    public bool CanStartDateEdit => !HasPendingDate && !HasPendingDelete && CanEditDate;
    public AsyncCommand EditDateCommand => Command(() => SaveDateAsync(_workGroupDataId > 0), nameof(EditDateCommand));
    /// <summary>
    /// A retry edits the whole group only when the kept request's operation is the group update,
    /// whatever the receipt's current grouping is.
    /// </summary>
    public AsyncCommand RetryDateCommand => Command(() => SaveDateAsync(_pendingDate?.Operation == "attendance.group.date.update", true), nameof(RetryDateCommand));
    /// <summary>
    /// Active rows of this receipt and its group as last loaded. Their current dates go into a new
    /// date request.
    /// </summary>
    private WorkData[] _dateRows = [];
    private WorkGroupData? _dateGroup;
    private long _workGroupDataId;
    private bool _receiptPayrollLocked;
    private bool _groupPayrollLocked;
    /// <summary>
    /// Creation times used for the delete window, taken at load.
    /// </summary>
    private DateTime[] _deleteCreated = [];
    private RemoteCall? _pendingDate;
    private RemoteCall? _pendingDelete;
    /// <summary>
    /// False while kept requests are being read or after such a read failed. It gates edit, verify
    /// and delete.
    /// </summary>
    private bool _dateReady;
    private DateTime? _newDate;
    /// <summary>
    /// This user's record from the loaded state, which can differ from the live `Ui.Session.User`.
    /// </summary>
    private AppUser? _principal;
    private async Task SaveDateAsync(bool byGroup, bool retry = false)
    {
        using var factory = Ui.Session.UseFactory(FactoryId); // the receipt's factory, as its kept date request
        // Permission is checked before the lock and pending checks, so a user without rights gets
        // a permission error even on a locked receipt.
        if (!HasEditDatePermission) throw new PermissionException("Bạn không có quyền sửa ngày chấm công.");
        // A retry skips the lock and pending-delete checks because it re-sends a request that is
        // already kept.
        if (!retry && !CanEditDate) throw new ValidationException("Phiếu đã khóa theo trạng thái lương hoặc cần tải lại trước khi sửa ngày.");
        if (!retry && HasPendingDelete) throw new ValidationException("Cần kiểm tra lại yêu cầu xóa trước khi sửa ngày.");
        var owner = GetOwner(Ui);
        var pending = retry ? _pendingDate : null;
        // A retry with nothing kept, or a new edit while a request is still kept, returns without
        // doing anything.
        if (retry && pending is null || !retry && HasPendingDate) return;
        var target = byGroup ? _workGroupDataId : _id;
        if (NewAttendanceDate is null && pending is null) throw new ValidationException("Chọn ngày chấm công mới.");
        // Only new requests get the WPF range check. A retry re-sends the date already stored in
        // the kept request.
        if (pending is null && Ui.Session.Platform == AppPlatform.Wpf)
            AttendanceHistoryService.ValidateWpfDate(DateOnly.FromDateTime(NewAttendanceDate!.Value),
                DateOnly.FromDateTime(LastEditableDate));
        // A new request carries each affected row's current date, plus the group's date when
        // editing by group. For example, with `_dateRows` ids 5 and 6 and `_id` 5, a
        // single-receipt edit sends only row 5.
        var input = pending?.AttendanceDateChange ?? new(DateOnly.FromDateTime(NewAttendanceDate!.Value),
            [.. _dateRows.Where(r => byGroup || r.Id == _id).Select(r => new AttendanceDateRow(r.Id, r.AttendanceDate()))],
            byGroup ? _dateGroup?.AttendanceDate() : null);
        // Only new requests ask for confirmation. A retry goes straight to the service.
        if (pending is null && !await Ui.Dialogs.ConfirmAsync("Sửa ngày chấm công",
            $"{(byGroup ? $"Cả nhóm #{target} · {input.ExpectedReceipts.Length} phiếu" : $"Phiếu #{_id}")}\nNgày mới: {input.Date:dd/MM/yyyy}",
            "Lưu ngày")) return;
        // The dialog can outlast a sign-out or a database switch. If the owner changed, the edit
        // is abandoned silently.
        var current = GetOwner(Ui);
        if (owner != current) return;
        // Checked again because grants may have changed while the dialog was open.
        if (!HasEditDatePermission) throw new PermissionException("Bạn không có quyền sửa ngày chấm công.");
        try
        {
            // A retry reuses the kept menu and request id. A new request gets a fresh id.
            SavedDate = await _service.EditDateAsync(pending?.Menu ?? _menu, target, input,
                pending?.RequestId ?? Guid.NewGuid(), byGroup);
        }
        catch
        {
            // After a failure the kept request is re-read so the screen shows it for verification,
            // then the error still propagates.
            if (HasCurrentReceiptOwner) await ReadPendingDateAsync();
            throw;
        }
        if (HasCurrentReceiptOwner) await CompleteEditAsync();
    }
    private async Task ReadPendingDateAsync()
    {
        // Set to false first so that a failed read leaves edit and verify disabled. The `finally`
        // still notifies the bindings.
        _dateReady = false;
        try
        {
            _pendingDate = await FindPendingDateAsync(_workGroupDataId);
            _dateReady = true;
        }
        finally { NotifyPendingDate(); }
    }
    private async Task<RemoteCall?> FindPendingDateAsync(long groupId)
    {
        // The receipt's own kept request wins. The group's request is looked up only when there is
        // none and the receipt has a group.
        var group = await _service.PendingDateAsync(_id, false);
        return group ?? (groupId > 0 ? await _service.PendingDateAsync(groupId, true) : null);
    }
    private void NotifyPendingDate()
    {
        foreach (var name in new[]
        {
            nameof(EditDateLabel), nameof(CanEditDate), nameof(HasPendingDate), nameof(PendingDateText),
            nameof(CanVerifyDate), nameof(CanStartDateEdit), nameof(CanDelete), nameof(CanVerifyDelete)
        }) Changed(name);
    }
    private async Task ReadPendingDeleteAsync()
    {
        _pendingDelete = await FindPendingDeleteAsync(_principal);
        NotifyPendingDelete();
    }
    /// <summary>
    /// A user with no delete days never queries for a kept delete request.
    /// </summary>
    private Task<RemoteCall?> FindPendingDeleteAsync(AppUser? principal) =>
        AttendanceDeletion.AllowedDays(principal, Ui.Session.Platform, PermissionFactoryId) <= 0
            ? Task.FromResult<RemoteCall?>(null) : _service.PendingDeleteAsync(_menu);
    private void NotifyPendingDelete()
    {
        Changed(nameof(HasPendingDelete));
        Changed(nameof(PendingDeleteText));
        Changed(nameof(CanVerifyDelete));
        Changed(nameof(CanDelete));
        Changed(nameof(CanStartDateEdit));
    }
    public bool HasPendingDelete => _pendingDelete is not null;
    /// <summary>
    /// Verifying a kept delete also needs delete days, so a user who lost the grant cannot resend
    /// it.
    /// </summary>
    public bool CanVerifyDelete => _dateReady && HasPendingDelete && DeleteDays > 0;
    public string PendingDeleteText => _pendingDelete is { } pending
        ? "Đang xác minh xóa " + AttendanceHistoryViewModel.DeleteTarget(pending) + " với CRM. Yêu cầu đã được giữ trên máy."
        : "";
    /// <summary>
    /// Re-sends the kept delete. The `finally` re-reads the kept request whether or not the send
    /// failed, but only for the same owner and an unblocked account.
    /// </summary>
    private async Task ConfirmPendingDeleteAsync()
    {
        using var factory = Ui.Session.UseFactory(FactoryId);
        if (_pendingDelete is not { } pending) return;
        if (!CanVerifyDelete) throw new PermissionException("Bạn không có quyền xác minh yêu cầu xóa chấm công.");
        try { DeletedReceiptIds = await _service.RetryDeleteAsync(pending); }
        finally
        {
            var owner = _owner;
            var current = GetOwner(Ui);
            if (owner == current && !Ui.Session.AccountBlocked)
                await ReadPendingDeleteAsync();
        }
        // The owner is checked after the re-read, so a result that arrives for another session
        // does not update the screen.
        if (_owner != GetOwner(Ui))
            return;
        // If this receipt was deleted, the edit is completed. Otherwise only the number of deleted
        // receipts is reported.
        if (DeletedReceiptIds.Contains(_id)) await CompleteEditAsync();
        else Success = $"Đã xác nhận xóa {DeletedReceiptIds.Length} phiếu.";
    }
    public AsyncCommand RetryDeleteCommand => Command(ConfirmPendingDeleteAsync, nameof(RetryDeleteCommand));
    public string ReceiptIdText => Display.Identifier(_id);
    public string IdText => "ID phiếu: " + ReceiptIdText;
    public string WorkerIdText { get; private set; } = "";
    public string PartIdText { get; private set; } = "";
    public string CreatorIdText { get; private set; } = "";
    public string EquipmentIdsText { get; private set; } = "";
    public string GroupIdText { get; private set; } = "";
    /// <summary>
    /// Only `DeleteCommand` runs under its own session scope, with a fresh 32-hex-digit id and the
    /// current time. Other commands get none.
    /// </summary>
    protected override IDisposable? BeginTrackingScope(string command) =>
        command == nameof(DeleteCommand) ? Ui.Session.UseSession(Guid.NewGuid().ToString("N"), Ui.Clock.Now) : null;
    public string TraceSummary { get; private set; } = "";
    private AttendanceTrace[] _traces = [];
    public bool HasTrace => _traces.Length > 0;
    private bool _receiptInformationAuthorized;
    /// <summary>
    /// Requires both the admin flag read from the loaded state and the live session user being
    /// admin, besides receipt access.
    /// </summary>
    public bool CanOpenReceiptInformation =>
        _receiptInformationAuthorized &&
        Ui.Session.User?.IsAdmin == true &&
        _receiptFactory is { } factory &&
        HasReceiptAccess(factory);
    /// <summary>
    /// The factory must match the loaded receipt's factory (when one is loaded), match `FactoryId`
    /// when that is positive, and be readable for this menu.
    /// </summary>
    private bool HasReceiptAccess(long factory)
    {
        if (!HasCurrentReceiptOwner || Ui.Session.AccountBlocked) return false;
        return (_receiptFactory == null || _receiptFactory == factory) &&
               (FactoryId <= 0 || FactoryId == factory) &&
               _service.CanReadProduction(_menu, factory);
    }
    private void RequireReceiptAccess(long factory)
    {
        if (!HasReceiptAccess(factory)) throw new PermissionException("Phạm vi xem hồ sơ chấm công đã thay đổi. Hãy mở lại phiếu.");
    }
    private void UpdateReceiptInformationAccess(AppState state)
    {
        // Admin status comes from the loaded user list for the captured owner id. Losing it also
        // clears any traces already shown.
        _receiptInformationAuthorized = state.Users.Any(user => user.Id == _owner.Id && user.IsAdmin);
        if (!_receiptInformationAuthorized && _traces.Length > 0) SetTraces([]);
        Changed(nameof(CanOpenReceiptInformation));
    }
    private void RequireTraceAccess(long factory)
    {
        RequireReceiptAccess(factory);
        if (!CanOpenReceiptInformation) throw new PermissionException("Chỉ Admin được xem thông tin phiếu và truy vết.");
    }
    /// <summary>
    /// Rejects a record that is not this receipt or is inactive. It also rejects any trace naming
    /// this receipt whose positive factory id or non-empty source database differs from the
    /// receipt's factory or the owner's database.
    /// </summary>
    private void CheckTraces(WorkData record, AttendanceTrace[] traces)
    {
        RequireReceiptAccess(record.FactoryId);
        if (record.Id != _id || !record.IsActive || traces.Any(trace =>
                trace.Receipts.Any(receipt => receipt.Id == _id) &&
                ((trace.FactoryId is > 0 && trace.FactoryId != record.FactoryId) ||
                 (trace.SourceDatabaseId is { } db && db != Guid.Empty && db != _owner.Database))))
            throw new ValidationException("Dữ liệu truy vết không khớp với phiếu chấm công.");
    }
    /// <summary>
    /// Re-reads the receipt and its traces instead of trusting what is shown. It returns true only
    /// when the run completed its checks and access still holds afterwards.
    /// </summary>
    public async Task<bool> VerifyReceiptInformationAsync()
    {
        if (!IsReady || !CanOpenReceiptInformation) return false;
        var authorized = false;
        await RunAsync(async () =>
        {
            using var factory = Ui.Session.UseFactory(FactoryId);
            try
            {
                var (state, record, traces) = await _service.DetailWithTracesAsync(_menu, _id, default, ReadObservations);
                CheckTraces(record, traces);
                // Access is updated from the fresh state before `RequireTraceAccess`, so that
                // check uses the new admin flag.
                UpdateReceiptInformationAccess(state);
                RequireTraceAccess(record.FactoryId);
                SetTraces(traces);
                authorized = true;
            }
            catch (PermissionException)
            {
                // On a permission failure, access and traces are cleared before rethrowing, so
                // nothing stale stays visible.
                _receiptInformationAuthorized = false;
                SetTraces([]);
                Changed(nameof(CanOpenReceiptInformation));
                throw;
            }
        }, nameof(VerifyReceiptInformationAsync), nameof(VerifyReceiptInformationAsync), blocking: true);
        return authorized && CanOpenReceiptInformation;
    }
    private void SetTraces(AttendanceTrace[] traces)
    {
        _traces = traces;
        TraceSummary = ReceiptTracePresentation.Summary(traces, _id);
        Changed(nameof(TraceSummary));
        Changed(nameof(HasTrace));
    }
    /// <summary>
    /// The smaller of the two grants applies. For example, with 7 days for the loaded user and 3
    /// for the session user, the result is 3. Outside WPF the second term is `int.MaxValue`, so 7
    /// applies.
    /// </summary>
    private int DeleteDays => !CanActOnReceipt ? 0 :
        Math.Min(AttendanceDeletion.AllowedDays(_principal, Ui.Session.Platform, PermissionFactoryId),
            UsesCurrentFactoryGrants ? AttendanceDeletion.AllowedDays(Ui.Session.User, Ui.Session.Platform, PermissionFactoryId) : int.MaxValue);
    public bool CanDelete => _dateReady && !HasPendingDate && !HasPendingDelete && !_receiptPayrollLocked && !_groupPayrollLocked &&
                             AttendanceDeletion.IsWithinWindow(_deleteCreated, Ui.Clock.Now, DeleteDays);
    public AsyncCommand DeleteCommand => Command(async () =>
    {
        // Deletes are refused while kept requests are unknown or still waiting.
        if (!_dateReady || HasPendingDate || HasPendingDelete)
            throw new ValidationException("Cần kiểm tra lại yêu cầu đang chờ hoặc tải lại phiếu trước khi xóa.");
        if (DeleteDays == 0) throw new PermissionException("Bạn không có quyền xóa chấm công.");
        using var factory = Ui.Session.UseFactory(FactoryId); // the receipt's factory: its read and the kept delete request
        // Unlike `_owner`, this tuple leaves out the device. It guards only this command.
        var owner = (Ui.Session.User?.Id, Ui.Session.ServerSessionId, Ui.Session.DatabaseId);
        // The receipt is read again so that lock status, group members and creation times are
        // current.
        var (state, record) = await _service.DetailAsync(_menu, _id);
        var principal = state.Users.FirstOrDefault(user => user.Id == owner.Id);
        if (owner != ((Ui.Session.User?.Id), Ui.Session.ServerSessionId, Ui.Session.DatabaseId))
            return;
        var days = AttendanceDeletion.RequireDays(principal, Ui.Session.Platform, PermissionFactoryId);
        var created = AttendanceDeletion.CreationTimes(state, record);
        if (record.IsLockedForPayroll() || record.WorkGroupDataId > 0 &&
            state.WorkData.Any(r => r.WorkGroupDataId == record.WorkGroupDataId && r.IsLockedForPayroll()))
            throw new ValidationException("Phiếu đã khóa theo trạng thái lương. Không thể xóa.");
        // The window uses the smaller of the fresh grant and the cached one.
        AttendanceDeletion.RequireWindow(created, Ui.Clock.Now, Math.Min(days, DeleteDays));
        if (!await Ui.Dialogs.ConfirmAsync("Xóa chấm công",
            AttendanceDeletionDescription.Describe(state, record), "Xóa")) return;
        // The dialog can outlast a session change. The grant and the window are checked again
        // after it, because time and rights can move while the dialog is open.
        if (owner != ((Ui.Session.User?.Id), Ui.Session.ServerSessionId, Ui.Session.DatabaseId))
            return;
        if (DeleteDays == 0) throw new PermissionException("Bạn không có quyền xóa chấm công.");
        AttendanceDeletion.RequireWindow(created, Ui.Clock.Now, Math.Min(days, DeleteDays));
        var group = record.WorkGroupDataId;
        // A grouped receipt deletes every row of its group in the fresh state, sorted by id, and
        // the request is addressed to the group id.
        var receipts = group == 0 ? [_id]
            : state.WorkData.Where(row => row.WorkGroupDataId == group).Select(row => row.Id).Order().ToArray();
        try { DeletedReceiptIds = await _service.DeleteWithResultAsync(_menu, group > 0 ? group : _id, group > 0, receipts); }
        catch
        {
            var failed = _owner;
            // After a failure the kept delete request is re-read for the same owner, then the
            // error propagates.
            if (failed == GetOwner(Ui) && !Ui.Session.AccountBlocked) await ReadPendingDeleteAsync();
            throw;
        }
        if (_owner != GetOwner(Ui))
            return;
        await CompleteEditAsync();
    }, nameof(DeleteCommand));
    public string Reference => $"Phiếu #{_id:D6}";
    public string WorkerName { get; private set; } = "";
    public string WorkerCode { get; private set; } = "";
    public string Initials { get; private set; } = "";
    public string Department => MenuCatalog.Get(_menu).Title;
    public string Creator { get; private set; } = "";
    public string Created { get; private set; } = "";
    public string Equipment { get; private set; } = "";
    public string Status { get; private set; } = "";
    public string Total { get; private set; } = "";
    public decimal RoundingAdjustment { get; private set; }
    public bool HasRoundingAdjustment => RoundingAdjustment != 0;
    public string RoundingAdjustmentText => Display.Money(RoundingAdjustment);
    public string Note { get; private set; } = "";
    public string Description { get; private set; } = "";
    public string Group { get; private set; } = "";
    public int GroupMemberCount => _dateGroup?.WorkerIds.Length ?? 0;
    public bool IsPending { get; private set; }
    public bool HasEquipment => !string.IsNullOrWhiteSpace(Equipment);
    public bool HasGroup => !string.IsNullOrWhiteSpace(Group);
    public string NoteText => string.IsNullOrWhiteSpace(Note) ? "Không có ghi chú" : Note;
    public string DescriptionText => string.IsNullOrWhiteSpace(Description) ? "Không có mô tả" : Description;
    public System.Collections.ObjectModel.ObservableCollection<AttendanceDetailLine> Lines { get; private set; } = [];
    public bool IsOpeningReceipt { get; private set; }
    public bool HasLoadedReceipt { get; private set; }

    /// <summary>
    /// A plain load reads the receipt freshly, with traces, without blocking the screen.
    /// </summary>
    public override Task LoadAsync() => RunAsync(() => LoadReceiptAsync(null), null, nameof(LoadAsync), blocking: false);

    public Task LoadFromHistoryAsync(AppState snapshot)
        => RunAsync(() => LoadReceiptAsync(snapshot), null, nameof(LoadAsync), blocking: false);

    /// <summary>
    /// `IsOpeningReceipt` is true for the whole run, including `prepare`. `isCurrent` lets the
    /// caller abort the load once the dialog no longer applies.
    /// </summary>
    public async Task LoadForDialogAsync(Func<Task<AppState>> prepare, Func<bool> isCurrent, CancellationToken cancellation)
    {
        IsOpeningReceipt = true;
        try
        {
            await RunAsync(async () =>
            {
                cancellation.ThrowIfCancellationRequested();
                var snapshot = await prepare();
                await LoadReceiptAsync(snapshot, cancellation, isCurrent);
            }, null, nameof(LoadAsync), blocking: true);
        }
        finally { IsOpeningReceipt = false; }
    }

    private async Task LoadReceiptAsync(AppState? snapshot, CancellationToken cancellation = default, Func<bool>? isCurrent = null)
    {
        using var factory = Ui.Session.UseFactory(FactoryId); // the receipt's factory (set by the shell): its read and the kept date/delete requests
        // Throws on cancellation, or when the caller reports that this dialog is no longer
        // current.
        void Check()
        {
            cancellation.ThrowIfCancellationRequested();
            if (isCurrent is not null && !isCurrent()) throw new PermissionException("Phạm vi xem phiếu chấm công đã thay đổi.");
        }
        Check();
        // On WPF, trace access and traces are cleared before any read, so nothing from an earlier
        // load shows during this one. The owner, account and menu access are checked up front.
        if (Ui.Session.Platform == AppPlatform.Wpf)
        {
            _receiptInformationAuthorized = false;
            Changed(nameof(CanOpenReceiptInformation));
            _traces = [];
            TraceSummary = "";
            Changed(nameof(TraceSummary));
            Changed(nameof(HasTrace));
            var owner = _owner;
            var current = GetOwner(Ui);
            if (owner != current || Ui.Session.AccountBlocked ||
                !Access.Can(Ui.Session.User, _menu, Ui.Session.Platform, PermissionFactoryId))
                throw new PermissionException("Phạm vi xem phiếu chấm công đã thay đổi.");
        }
        // Read observations are queued only for dialog loads.
        Action<Func<Task>>? subscription = isCurrent is null ? null : Ui.QueueReadObservation;
        AppState state;
        WorkData record;
        AttendanceTrace[] traces;
        // A fresh read also returns traces. A history snapshot supplies the state but no traces.
        if (snapshot is null)
        {
            (state, record, traces) = await _service.DetailWithTracesAsync(_menu, _id, cancellation, subscription);
        }
        else
        {
            record = await _service.DetailFromHistoryAsync(_menu, snapshot, _id, cancellation, subscription);
            traces = [];
            state = snapshot;
        }
        // Checked again after the await because the dialog or scope may have changed while
        // reading.
        Check();
        var isWpf = Ui.Session.Platform == AppPlatform.Wpf;
        if (isWpf)
            CheckTraces(record, traces);
        // The receipt's factory is fixed from the record before any access check that compares
        // factories.
        _receiptFactory = record.FactoryId;
        ConfigureFactories(state, _menu, fixedId: record.FactoryId);
        var principal = state.Users.FirstOrDefault(item => item.Id == (Ui.Session.User?.Id));
        // Large receipts are built off the UI thread on WPF: more than 64 detail rows or more than
        // 128 works.
        AttendanceDetailLine[] lines = isWpf && (state.WorkDataDetails.Count > 64 || state.Works.Count > 128)
            ? await Task.Run(() => BuildLines(state, _id), cancellation) : BuildLines(state, _id);
        void CheckReceipt()
        {
            Check();
            if (!isWpf) return;
            RequireReceiptAccess(record.FactoryId);
            // A snapshot load also needs the loaded user to still have history access.
            if (snapshot is not null && !_service.CanUseHistory(principal)) throw new PermissionException("Quyền xem chấm công đã thay đổi. Hãy làm mới danh sách.");
        }
        CheckReceipt();
        // Edit and delete stay disabled from here until the kept requests have been read.
        _dateReady = false;
        _principal = principal;
        var worker = state.Workers.FirstOrDefault(item => item.Id == record.WorkerId);
        WorkerName = worker?.FullName ?? $"Công nhân #{record.WorkerId}";
        WorkerCode = worker?.Code ?? "";
        WorkerIdText = $"ID công nhân: {Display.Identifier(record.WorkerId)}";
        PartIdText = $"ID bộ phận: {Display.Identifier(record.PartId)}";
        CreatorIdText = $"ID người tạo: {Display.Identifier(record.CreatedByUserId)}";
        EquipmentIdsText = string.Join(" · ", new[] { record.MachineId > 0 ? $"ID máy: {Display.Identifier(record.MachineId)}" : null, record.SerialId > 0 ? $"ID Serial: {Display.Identifier(record.SerialId)}" : null }.Where(value => value is not null));
        GroupIdText = record.WorkGroupDataId > 0 ? $"ID phiếu nhóm: {Display.Identifier(record.WorkGroupDataId)}" : "";
        Initials = worker?.Initials ?? "?";
        Creator = state.Users.FirstOrDefault(item => item.Id == record.CreatedByUserId)?.FullName ?? "";
        Created = Display.Time(record.CreatedDateTime);
        Equipment = AttendanceHistoryViewModel.EquipmentText(state, record);
        Status = Display.AttendanceStatus(record.Status);
        IsPending = record.Status != 1;
        Total = Display.Money(record.TotalPrice);
        Note = record.Note;
        Description = record.Description;
        var group = state.WorkGroupData.FirstOrDefault(item => item.Id == record.WorkGroupDataId);
        AttendanceDateText = record.AttendanceDate().ToString("dd/MM/yyyy", Display.Vietnam);
        GroupAttendanceDateText = group?.AttendanceDate().ToString("dd/MM/yyyy", Display.Vietnam) ?? "";
        var dateValue = group?.AttendanceDate() ?? record.AttendanceDate();
        var originalInputDate = dateValue.ToDateTime(TimeOnly.MinValue);
        // The group's date is preferred over the receipt's. On WPF a date outside the editable
        // range starts empty. For example, if today is 10/06 and the first editable day is 01/06,
        // a group date of 20/05 gives null.
        NewAttendanceDate = Ui.Session.Platform == AppPlatform.Wpf && (originalInputDate < FirstEditableDate || originalInputDate > LastEditableDate) ? null : originalInputDate;
        _workGroupDataId = record.WorkGroupDataId;
        _dateGroup = group;
        _receiptPayrollLocked = record.IsLockedForPayroll();
        // A grouped receipt counts as group-locked when any row in the group is locked for
        // payroll.
        _groupPayrollLocked = record.WorkGroupDataId > 0 &&
                               state.WorkData.Any(r => r.WorkGroupDataId == record.WorkGroupDataId && r.IsLockedForPayroll());
        _deleteCreated = AttendanceDeletion.CreationTimes(state, record);
        _dateRows = state.WorkData.Where(r => r.IsActive && (r.Id == _id || group is not null && r.WorkGroupDataId == group.Id)).ToArray();
        Group = group is null ? "" : string.Join(" · ", group.WorkerIds.Select(workerId =>
            $"{state.Workers.FirstOrDefault(item => item.Id == workerId)?.FullName ?? "Công nhân"} (ID: {Display.Identifier(workerId)})"));
        Lines = new(lines);
        Changed(nameof(Lines));
        // The rounded receipt total minus the sum of the line amounts. For example, a rounded
        // total of 150000 and lines summing to 149999 give an adjustment of 1.
        RoundingAdjustment = WageAmounts.WholeDong(record.TotalPrice) - lines.Sum(line => line.Amount);
        Changed(nameof(RoundingAdjustment));
        Changed(nameof(HasRoundingAdjustment));
        Changed(nameof(RoundingAdjustmentText));
        foreach (var name in new[] { nameof(WorkerName), nameof(WorkerCode), nameof(WorkerIdText), nameof(PartIdText), nameof(CreatorIdText),
            nameof(EquipmentIdsText), nameof(GroupIdText), nameof(Initials), nameof(Creator), nameof(Created), nameof(AttendanceDateText),
            nameof(GroupAttendanceDateText), nameof(Equipment), nameof(Status), nameof(Total), nameof(Note), nameof(Description), nameof(Group),
            nameof(IsPending), nameof(HasEquipment), nameof(HasGroup), nameof(GroupMemberCount), nameof(NoteText),
            nameof(DescriptionText) }) Changed(name);
        NotifyPendingDate();
        NotifyPendingDelete();
        if (isWpf)
            UpdateReceiptInformationAccess(state);
        SetTraces(traces);
        // The receipt is shown as loaded before kept requests are read. Edit and delete still wait
        // on `_dateReady`.
        HasLoadedReceipt = true;
        Changed(nameof(HasLoadedReceipt));
        // Both lookups finish and the scope is re-checked after each await before either result is
        // stored. `_dateReady` becomes true only after both are stored.
        var pendingDate = await FindPendingDateAsync(record.WorkGroupDataId);
        CheckReceipt();
        var pendingDelete = await FindPendingDeleteAsync(principal);
        CheckReceipt();
        _pendingDate = pendingDate;
        _pendingDelete = pendingDelete;
        _dateReady = true;
        NotifyPendingDate();
        NotifyPendingDelete();
    }
    /// <summary>
    /// Takes the active detail rows of the receipt and numbers them from 1 in their order. Each
    /// line's name uses the first work with a matching id, and its amount is `WholeDong(Number *
    /// Price)`.
    /// </summary>
    private static AttendanceDetailLine[] BuildLines(AppState state, long receiptId)
    {
        var products = state.Works.ToLookup(work => work.Id);
        return [.. state.WorkDataDetails.Where(item => item.IsActive && item.WorkDataId == receiptId).Select((line, index) =>
            new AttendanceDetailLine(index + 1, line.ProductName(products[line.WorkId].FirstOrDefault()), line.Number,
            line.Price, WageAmounts.WholeDong(line.Number * line.Price)) { Id = line.Id, WorkId = line.WorkId })];
    }
}
