/*
 * Backs the screen that adds or edits one worker. LoadAsync fetches app state for all factories,
 * checks the signed-in user's rights, fills the editable Draft and its department pickers, and
 * registers a snapshot so edits can be tracked and reverted. An ordinary save merges Draft with
 * the separately held status, sex, birthday and contribution fields, then sends the result with
 * the version captured at load. When another assignment factory is picked, or the service reports
 * a pending transfer, SaveCommand runs SaveTransferAsync instead. That path rechecks the owning
 * session after every await, previews the move and then asks the service to transfer.
 * _transferPending disables ordinary editing until such a transfer is confirmed.
 */
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;

namespace CymeLio.Presentation.Modules;

public sealed class WorkerEditViewModel : ViewModelBase
{
    /// <summary>
    /// Zero means a new worker; a positive id selects an existing one. The id decides titles, which
    /// permission is checked and whether delete and transfer are offered.
    /// </summary>
    private readonly long _id;
    private readonly WorkerService _service;
    private AppState? _initialState;
    /// <summary>
    /// User resolved by Access.Require during LoadAsync. It is null until then, and every
    /// permission property reads it.
    /// </summary>
    private AppUser? _principal;
    /// <summary>
    /// Worker as found in the loaded state. SaveTransferAsync compares it with the current input to
    /// refuse a transfer while profile edits are unsaved.
    /// </summary>
    private Worker? _storedWorker;
    /// <summary>
    /// Session, device and factory context captured by the latest completed load. Each transfer
    /// step compares it with the current session and aborts on a mismatch.
    /// </summary>
    private ClientDiagnosticContext? _transferOwner;
    /// <summary>
    /// Changed only through SetTransferPending, so every binding that depends on it is notified.
    /// </summary>
    private bool _transferPending;
    /// <summary>
    /// Destination chosen for a transfer; null means the worker stays in FactoryId. When set,
    /// MainDepartmentId and the department lists switch to the destination factory.
    /// </summary>
    private PickerOption? _targetFactory;
    /// <summary>
    /// Main department at the destination. Zero means not chosen yet, which SaveTransferAsync
    /// rejects.
    /// </summary>
    private long _targetMainDepartment;
    /// <summary>
    /// False while a load runs, so CanViewHistory stays false until state and permissions are in
    /// place.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Last loaded state. A reload that keeps a destination reuses it, and BuildDepartmentChoices
    /// reads its parts.
    /// </summary>
    private AppState? _state;
    private Worker _draft;
    private bool _active;
    private bool _hasBirthday;
    private DateTime _birthday;
    private int _sex;
    /// <summary>
    /// Contributions are kept as raw text and parsed by Contribution only when a save input is
    /// built, so bad text surfaces as a validation error on that field.
    /// </summary>
    private string _socialInsuranceAmount;
    private string _tradeUnionAmount;
    private bool _more;
    /// <summary>
    /// Version from WorkerService.VersionOf at load, null for a new worker. Saves send it, and the
    /// transfer preview must report the same value.
    /// </summary>
    private string? _expectedVersion;

    /// <summary>
    /// Defaults before loading: an empty Draft, active status, and a birthday 25 years before the
    /// clock's current date. The support list holds only the id-0 'none' option until LoadAsync
    /// rebuilds it.
    /// </summary>
    public WorkerEditViewModel(long id, WorkerService service, PresentationContext ui, AppState? initialState = null)
        : base(ui)
    {
        _id = id;
        _service = service;
        _initialState = initialState;
        AssignmentFactories = [];
        Draft = new Worker();
        _active = true;
        var now = ui.Clock.Now.Date;
        _birthday = now.AddYears(-25);
        _socialInsuranceAmount = string.Empty;
        _tradeUnionAmount = string.Empty;
        Departments = [];
        SupportDepartments = [new PickerOption(0, "Không hỗ trợ")];
    }
    public WorkerSaveResult? SavedResult { get; private set; }
    public bool TransferConfirmed { get; private set; }
    public string IdText => Display.RecordId(_id);
    /// <summary>
    /// Creating checks CreateWorker and editing checks EditWorker, both against the permission
    /// factory. A pending transfer disables ordinary saving.
    /// </summary>
    public bool CanSave => !_transferPending && Access.CanPerform(
        _principal,
        _id == 0 ? ActionPermission.CreateWorker : ActionPermission.EditWorker,
        Ui.Session.Platform,
        PermissionFactoryId);
    public bool CanChangeStatus => Access.CanPerform(_principal, ActionPermission.DeleteWorker, Ui.Session.Platform, PermissionFactoryId);
    public bool CanDelete => _id > 0 && !_transferPending && CanChangeStatus;
    public bool ShowsHistoryAction => _id > 0 && Ui.WorkerAttendanceDialogs is not null;
    /// <summary>
    /// Both the loaded principal and the current session user must hold history rights, and the
    /// worker must be loaded.
    /// </summary>
    public bool CanViewHistory => ShowsHistoryAction && _loaded
        && !Ui.Session.AccountBlocked
        && WorkerAttendanceService.CanViewHistory(_principal, Ui.Session.Platform, PermissionFactoryId)
        && WorkerAttendanceService.CanViewHistory(Ui.Session.User, Ui.Session.Platform, PermissionFactoryId);
    /// <summary>
    /// Requires the desktop platform, service support, an existing worker, a non-empty database id
    /// and rights in both transfer factories.
    /// </summary>
    private bool CanTransfer => Ui.Session.Platform == AppPlatform.Wpf
        && _service.SupportsTransfers
        && _id > 0
        && Ui.Session.DatabaseId != Guid.Empty
        && HasTransferRights(_principal);

    /// <summary>
    /// The user needs Workers menu access and EditWorker in each of factories 1 and 5. Missing
    /// either right in either factory gives false.
    /// </summary>
    private bool HasTransferRights(AppUser? user)
    {
        long[] factories = [1, 5];
        return factories.All(f => user.Can(MenuId.Workers, Ui.Session.Platform, f) &&
            user.CanPerform(ActionPermission.EditWorker, Ui.Session.Platform, f));
    }
    public IReadOnlyList<PickerOption> AssignmentFactories { get; private set; }
    public bool CanChooseAssignmentFactory => CanSave && AssignmentFactories.Count > 1;
    public bool IsChangingFactory => _targetFactory is not null;
    public bool CanChangeSupport => CanSave && !IsChangingFactory;
    /// <summary>
    /// Keeps submit enabled for a pending transfer, even though CanSave is then false, until that
    /// transfer is confirmed.
    /// </summary>
    public bool CanSubmit => CanSave || (_transferPending && CanTransfer && !TransferConfirmed);
    public string SaveCaption => _transferPending ? "Xác minh chuyển xưởng" : "Lưu công nhân";

    public PickerOption? AssignmentFactory
    {
        // Shows the transfer destination when one is chosen, otherwise the page's current factory.
        get => _targetFactory ?? SelectedFactory;
        set
        {
            // Ignores the value before loading finishes, when choosing is not allowed, for null or
            // unlisted options, and for the option already shown.
            if (!IsReady || !CanChooseAssignmentFactory || value is null
                || !AssignmentFactories.Contains(value) || Equals(value, AssignmentFactory)) return;
            // A new worker cannot be transferred, so the choice simply becomes the page's factory.
            if (_id == 0) { SelectedFactory = value; return; }
            // Choosing the current factory again clears the destination and ends transfer mode.
            // The destination department is always reset because department lists differ per
            // factory.
            _targetFactory = value.Id == FactoryId ? null : value;
            _targetMainDepartment = 0;
            RefreshAssignment();
        }
    }

    /// <summary>
    /// Either reuses the transfer the service reports as pending, or validates the draft and a
    /// fresh preview before building a new transfer call. It then asks for confirmation and runs
    /// the transfer. Ownership is rechecked after every await, because the session can change while
    /// a call is in flight.
    /// </summary>
    private async Task SaveTransferAsync()
    {
        var owner = _transferOwner
            ?? throw new PermissionException("Hãy mở lại hồ sơ để đổi xưởng.");
        EnsureTransferOwner(owner);
        var pending = await _service.PendingTransferAsync(_id);
        EnsureTransferOwner(owner);
        RemoteCall call;
        // A server-side pending request takes priority over any local destination; the user only
        // verifies it.
        if (pending is not null)
        {
            call = pending;
        }
        else
        {
            // The page believed a request was pending but the server has none. The flag is cleared
            // and a reload is demanded rather than starting a new transfer from stale data.
            if (_transferPending)
            {
                SetTransferPending(false);
                throw new ValidationException("Đã kiểm tra yêu cầu đang chờ. Hãy mở lại hồ sơ để lấy dữ liệu mới nhất.");
            }
            var destination = _targetFactory;
            if (destination is null || _storedWorker is not { IsActive: true } current)
                throw new ValidationException("Chọn xưởng đến cho công nhân đang làm.", nameof(AssignmentFactory));
            // Uses record equality: any field changed since load makes the input differ from the
            // stored worker. A bad contribution text throws here first.
            if (CreateSaveInput() != current)
                throw new ValidationException("Chọn lại xưởng hiện tại để lưu các thay đổi hồ sơ trước khi đổi xưởng.", nameof(AssignmentFactory));
            if (_targetMainDepartment <= 0)
                throw new ValidationException("Chọn bộ phận chính tại xưởng đến.", nameof(MainDepartmentId));
            var preview = await _service.PreviewTransferAsync(_id, destination.Id);
            EnsureTransferOwner(owner);
            // Worker id, source factory, destination and version must all match what the page
            // loaded, or the worker changed in the meantime.
            if (preview.WorkerId != _id || preview.FromFactoryId != FactoryId
                || preview.ToFactoryId != destination.Id || preview.ExpectedVersion != _expectedVersion)
                throw new ValidationException("Hồ sơ đã thay đổi. Hãy tải lại trước khi chuyển xưởng.", nameof(AssignmentFactory));
            // The chosen main department must still be listed by the preview, belong to the
            // destination factory and be active.
            if (!preview.Departments.Any(part => part.Id == _targetMainDepartment
                && part.FactoryId == destination.Id && part.IsActive))
                throw new ValidationException("Bộ phận chính ở xưởng đến đã thay đổi. Hãy tải lại danh sách.", nameof(MainDepartmentId));
            call = new RemoteCall("workers.transfer")
            {
                Id = _id,
                TargetFactoryId = destination.Id,
                ExpectedWorkerVersion = preview.ExpectedVersion,
                Ids = [_targetMainDepartment]
            };
        }
        // Marking the request pending before the dialog switches the caption to verification. If
        // the user then cancels, the flag stays set.
        if (pending is not null) SetTransferPending(true);
        if (!await Ui.Dialogs.ConfirmAsync(
            pending is null ? "Chuyển xưởng" : "Xác minh chuyển xưởng",
            $"{Draft.Code} · {Draft.FullName}\n" +
            $"Xưởng {pending?.FactoryId ?? FactoryId} → Xưởng {call.TargetFactoryId}\n" +
            "Có hiệu lực ngay khi lưu. Công nhân rời bộ phận hỗ trợ và nhóm cũ. Công và lương đã ghi vẫn được giữ.",
            pending is null ? "Chuyển xưởng" : "Xác minh"))
            return;
        EnsureTransferOwner(owner);
        SetTransferPending(true);
        // After a failure, the pending state is re-queried only while the same owner still holds
        // the session. ExceptionDispatchInfo rethrows the original error with its stack trace.
        try { await _service.TransferAsync(call); }
        catch (Exception error)
        {
            if (owner.MatchesOwner(Ui.Session, Ui.Device))
            {
                var afterError = await _service.PendingTransferAsync(_id);
                SetTransferPending(afterError is not null);
            }
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        }
        EnsureTransferOwner(owner);
        // Once set, SaveCommand returns immediately and CanSubmit turns false, so the transfer
        // cannot be sent twice.
        TransferConfirmed = true;
        Changed(nameof(CanSubmit));
        await CompleteEditAsync();
    }

    /// <summary>
    /// Raises change notifications for every property that reads the flag.
    /// </summary>
    private void SetTransferPending(bool value)
    {
        _transferPending = value;
        Changed(nameof(CanSave));
        Changed(nameof(CanDelete));
        Changed(nameof(CanChooseAssignmentFactory));
        Changed(nameof(CanChangeSupport));
        Changed(nameof(CanSubmit));
        Changed(nameof(SaveCaption));
    }

    /// <summary>
    /// Rights are checked again at run time, not only through the button state. The session is
    /// scoped to the page's factory while the dialog is open.
    /// </summary>
    public AsyncCommand HistoryCommand => ReadCommand(async () =>
    {
        var dialogs = Ui.WorkerAttendanceDialogs;
        if (dialogs is null || !CanViewHistory) throw new PermissionException("Bạn không có quyền xem lịch sử chấm công tại xưởng này.");
        using var scope = Ui.Session.UseFactory(FactoryId);
        await dialogs.ShowAsync(_id);
    });

    public AsyncCommand DeleteCommand => Command(async () =>
    {
        // Deleting is refused while a transfer awaits verification.
        if (_transferPending) throw new ValidationException("Còn yêu cầu chuyển xưởng cần xác minh trước khi sửa hồ sơ.");
        if (!await Ui.Dialogs.ConfirmAsync("Xóa công nhân", "Xóa công nhân khỏi danh sách đang làm? Lịch sử chấm công vẫn được giữ.", "Xóa")) return;
        SavedResult = await _service.DeleteWithResultAsync(_id);
        await CompleteEditAsync();
    });

    public string Gender
    {
        // Explicit Gender text wins. Otherwise it is derived from Sex: 1 and 2 map to labels, and
        // any other value gives an empty string.
        get => Draft.Gender ?? Draft.Sex switch { 1 => "Nam", 2 => "Nữ", _ => "" };
        // Compares against the derived getter, so setting the text already derived from Sex stores
        // nothing.
        set { if (Gender != value) { Draft.Gender = value; Changed(nameof(Gender)); Changed(nameof(HasChanges)); } }
    }

    public string SocialInsuranceAmount
    {
        get => _socialInsuranceAmount;
        set { if (Set(ref _socialInsuranceAmount, value)) Changed(nameof(HasChanges)); }
    }

    public string TradeUnionAmount
    {
        get => _tradeUnionAmount;
        set { if (Set(ref _tradeUnionAmount, value)) Changed(nameof(HasChanges)); }
    }

    public DateTime? IdentityCardIssueDate
    {
        get => Draft.IdentityCardIssueDate;
        set
        {
            if (!Nullable.Equals(Draft.IdentityCardIssueDate, value))
            {
                Draft.IdentityCardIssueDate = value;
                Changed(nameof(IdentityCardIssueDate));
                Changed(nameof(HasChanges));
            }
        }
    }

    /// <summary>
    /// Blank text gives null. NumberStyles.None accepts digits only after trimming: ' 150000 '
    /// parses to 150000, while '-5', '1,000', '1.5' or a value above long.MaxValue raise a
    /// validation error for the named field.
    /// </summary>
    private static long? Contribution(string? text, string label, string field)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (!long.TryParse(text.Trim(), System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var value))
            throw new ValidationException($"{label}: nhập số đồng nguyên từ 0 đến {long.MaxValue}.", field);
        return value;
    }
    public IReadOnlyList<PickerOption> Departments { get; private set; }
    public IEnumerable<PickerOption> SupportDepartments { get; private set; }

    /// <summary>
    /// In transfer mode this reads and writes the destination department; otherwise it uses
    /// Draft.PartId.
    /// </summary>
    public long MainDepartmentId
    {
        get => IsChangingFactory ? _targetMainDepartment : Draft.PartId;
        set
        {
            // Ignores non-positive ids, the current value and ids that are not in the current
            // Departments list.
            if (value <= 0 || MainDepartmentId == value
                || !Departments.Any(part => part.Id == value)) return;
            if (IsChangingFactory) { _targetMainDepartment = value; Changed(nameof(MainDepartmentId)); Changed(nameof(HasChanges)); return; }
            Draft.PartId = value;
            // A department cannot be both main and support, so a support department equal to the
            // new main is cleared to 0.
            if (value == Draft.SubPartId) Draft.SubPartId = 0;
            BuildSupportDepartmentChoices();
            Changed(nameof(MainDepartmentId));
            Changed(nameof(SupportDepartments));
            Changed(nameof(SupportDepartmentId));
            Changed(nameof(HasChanges));
        }
    }

    public long SupportDepartmentId
    {
        // Support is fixed at 0 during a transfer. The setter also refuses a positive id equal to
        // the main department.
        get => IsChangingFactory ? 0 : Draft.SubPartId;
        set
        {
            if (IsChangingFactory || Draft.SubPartId == value || (value > 0 && value == Draft.PartId)) return;
            Draft.SubPartId = value;
            Changed(nameof(SupportDepartmentId));
            Changed(nameof(HasChanges));
        }
    }
    public string WorkerId => _id <= 0 ? "Tự động" : Display.Identifier(_id);
    public string Subtitle => _id <= 0 ? "Thông tin công nhân" : $"{Draft.Code} · {Draft.FullName}";
    /// <summary>
    /// Draft stores a DateOnly. Reading gives midnight of that day, and writing drops any time
    /// part.
    /// </summary>
    public DateTime? StartDate
    {
        get => Draft.StartDate?.ToDateTime(TimeOnly.MinValue);
        set
        {
            DateOnly? date = value.HasValue ? DateOnly.FromDateTime(value.Value) : null;
            if (Draft.StartDate == date) return;
            Draft.StartDate = date;
            Changed(nameof(StartDate));
            Changed(nameof(HasChanges));
        }
    }
    public Worker Draft { get => _draft; private set => Set(ref _draft, value); }
    public string Title => _id == 0 ? "Thêm công nhân" : "Sửa công nhân";
    /// <summary>
    /// Status, birthday and sex live outside Draft. CreateSaveInput copies them in when a save
    /// input is built.
    /// </summary>
    public bool IsActive
    {
        get => _active;
        set { if (Set(ref _active, value)) Changed(nameof(WorkerStatusText)); }
    }
    public bool HasBirthday
    {
        get => _hasBirthday;
        set { if (Set(ref _hasBirthday, value)) Changed(nameof(WorkerBirthdayText)); }
    }
    public DateTime Birthday
    {
        get => _birthday;
        set { if (Set(ref _birthday, value)) Changed(nameof(WorkerBirthdayText)); }
    }
    public int SexIndex
    {
        get => _sex;
        set { if (Set(ref _sex, value)) Changed(nameof(WorkerSexText)); }
    }
    public string WorkerStatusText => IsActive ? "Đang sử dụng" : "Ngừng sử dụng";
    public string WorkerBirthdayText => HasBirthday ? Birthday.ToString("dd/MM/yyyy", Display.Vietnam) : "Chưa có";
    public string WorkerSexText => SexIndex switch { 1 => "Nam", 2 => "Nữ", _ => "Khác / chưa xác định" };
    public bool More { get => _more; private set => Set(ref _more, value); }
    public AsyncCommand MoreCommand => ActionCommand(() => More = !More);

    /// <summary>
    /// Transfer mode runs instead of a normal save. Both paths end in CompleteEditAsync after
    /// success.
    /// </summary>
    public AsyncCommand SaveCommand => Command(async () =>
    {
        if (TransferConfirmed) return;
        if (_transferPending || IsChangingFactory)
        {
            using (Ui.Session.UseFactory(FactoryId)) await SaveTransferAsync(); // from this page's factory, as the transfer's journal and preview read it
            return;
        }
        var input = CreateSaveInput();
        // Full field validation runs only on desktop, but every platform requires a main
        // department.
        if (Ui.Session.Platform == AppPlatform.Wpf) WorkerService.ValidateFields(input, Ui.Clock.Now);
        if (input.PartId <= 0) throw new ValidationException("Chọn bộ phận chính.", nameof(MainDepartmentId));
        if (!await ConfirmSaveAsync("Lưu thông tin công nhân và bộ phận đã chọn?")) return;
        // On mobile, Name becomes the last word of the full name: 'A B C' gives 'C', and a blank
        // full name gives an empty string.
        if (Ui.Session.Platform == AppPlatform.Mobile) input.Name = input.FullName.Trim().Split(' ',
            StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? string.Empty;
        SavedResult = await _service.SaveWithResultAsync(input, input.DepartmentIds(), _expectedVersion);
        // Draft becomes a copy of the worker the service returned.
        Draft = SavedResult.Worker with { };
        await CompleteEditAsync();
    });

    /// <summary>
    /// Copies Draft with the page factory, IsDeleted set to 0 when active and 1 otherwise, and
    /// parsed contributions. It throws a validation error when a contribution is invalid.
    /// </summary>
    private Worker CreateSaveInput() => Draft with
    {
        FactoryId = FactoryId,
        IsDeleted = IsActive ? 0 : 1,
        Sex = SexIndex,
        SocialInsuranceAmount = Contribution(SocialInsuranceAmount, "Tiền đóng BHXH", nameof(SocialInsuranceAmount)),
        TradeUnionAmount = Contribution(TradeUnionAmount, "Tiền Công Đoàn", nameof(TradeUnionAmount)),
        Birthday = HasBirthday ? DateOnly.FromDateTime(Birthday) : null
    };

    public override Task LoadAsync() => RunAsync(async () =>
    {
        _loaded = false;
        Changed(nameof(CanViewHistory));
        var session = Ui.Session;
        // The owner is captured before any await. Whenever it no longer matches the session and
        // device, the load quietly stops.
        var owner = new ClientDiagnosticContext(session, Ui.Device, FactoryId);
        AppState? state = null;
        // A reload that keeps a chosen destination reuses the cached state. It ensures the
        // destination factory is listed and keeps the destination department only if it is still
        // active there.
        if (_targetFactory is { } retainedDestination)
        {
            if (!owner.MatchesOwner(session, Ui.Device)) return;
            state = _state;
            if (state is not null)
            {
                state.DatabaseId = session.DatabaseId;
                if (!state.Factories.Any(item => item.Id == retainedDestination.Id))
                    state.Factories.Add(new Factory { Id = retainedDestination.Id, Name = retainedDestination.Name, IsActived = true });
                var destinationPart = state.Parts.FirstOrDefault(item => item.Id == _targetMainDepartment
                    && item.FactoryId == retainedDestination.Id && item.IsActive);
                _targetMainDepartment = destinationPart?.Id ?? 0;
            }
        }
        // Factory scope 0 loads every factory, because a transfer must pick a department from
        // another factory.
        using (Ui.Session.UseFactory(0)) state ??= await _service.LoadAsync(); // all factories: a transfer picks a department of the other one
        if (!owner.MatchesOwner(session, Ui.Device)) return;
        _principal = Access.Require(state, Ui.Session);
        var user = _principal;
        Ui.Session.SignIn(user);
        ConfigureFactories(state, MenuId.Workers, allowAll: false);
        // Only desktop admins get assignment choices, limited to the active factories 1 and 5.
        AssignmentFactories = user.IsAdmin && Ui.Session.Platform == AppPlatform.Wpf
            ? [.. state.Factories.Where(factory => factory.IsActived && factory.Id is 1 or 5)
                .Select(factory => new PickerOption(factory.Id, factory.Name))]
            : [];
        // An admin whose current factory is not among those choices still gets an option for it.
        // When no option results, the load stops with a permission error.
        PickerOption? currentFactory = AssignmentFactories
            .FirstOrDefault(factory => factory.Id == FactoryId)
            ?? (user.IsAdmin ? new PickerOption(FactoryId, state.Factories.FirstOrDefault(factory => factory.Id == FactoryId)?.Name ?? FactoryName) : null);
        SelectedFactory = currentFactory ?? throw new PermissionException("Bạn không có quyền sửa công nhân ở xưởng đang chọn.");
        // A retained destination stays selectable even when it is not among the rebuilt choices.
        if (_targetFactory is { } retainedDestinationOption)
        {
            if (!AssignmentFactories.Contains(retainedDestinationOption))
                AssignmentFactories = [.. AssignmentFactories, retainedDestinationOption];
            _targetFactory = retainedDestinationOption;
        }
        if (!user.Can(MenuId.Workers, Ui.Session.Platform, FactoryId))
            throw new PermissionException("Bạn không có quyền sửa công nhân ở xưởng đang chọn.");
        // Transfer mode is dropped when the service cannot transfer or the worker is new.
        if (!_service.SupportsTransfers || _id <= 0) _targetFactory = null;
        var transfer = CanTransfer ? await _service.PendingTransferAsync(_id) : null;
        if (!owner.MatchesOwner(session, Ui.Device)) return;
        if (transfer is not null) SetTransferPending(true);
        _state = state;
        _transferOwner = owner;
        _initialState = state;
        var found = _id > 0 ? state.Workers.FirstOrDefault(w => w.Id == _id) : null;
        // An existing worker must be present and active, and the user must reach the worker's own
        // factory.
        if (_id > 0 && (found is null || !found.IsActive))
            throw new PermissionException("Công nhân này không còn trong danh sách đang làm.");
        if (_id > 0 && !user.Can(MenuId.Workers, Ui.Session.Platform, found!.FactoryId))
            throw new PermissionException("Bạn không có quyền xem công nhân tại xưởng này.");
        if (_id == 0 && !user.Can(MenuId.Workers, Ui.Session.Platform, FactoryId))
            throw new PermissionException("Bạn không có quyền thêm công nhân tại xưởng đang chọn.");
        _storedWorker = found;
        _expectedVersion = found is null ? null : WorkerService.VersionOf(found);
        if (_targetFactory is null)
        {
            Draft = found is null
                ? new Worker { FactoryId = FactoryId }
                : found with { };
            // The copy is moved to the page factory while keeping the stored main and support
            // departments.
            if (found is not null) { ((FactoryEntity)Draft).FactoryId = FactoryId; Draft.PartId = found.PartId; Draft.SubPartId = found.SubPartId; }
        }
        // In transfer mode the destination department is reset and lists are built for the
        // destination. Otherwise desktop sorts the factory's parts by order number, then name;
        // mobile keeps state order.
        if (_targetFactory is not null) { _targetMainDepartment = 0; BuildDepartmentChoices(); }
        else Departments = Ui.Session.Platform == AppPlatform.Wpf
            ? [.. state.Parts.Where(part => part.IsActive && part.FactoryId == FactoryId).OrderBy(part => part.OrderNumber).ThenBy(part => part.Name).Select(part => new PickerOption(part.Id, part.Name))]
            : [.. state.Parts.Where(part => part.IsActive && part.FactoryId == FactoryId).Select(part => new PickerOption(part.Id, part.Name))];
        BuildSupportDepartmentChoices();
        IsActive = found?.IsActive ?? true;
        SexIndex = Draft.Sex;
        HasBirthday = Draft.Birthday.HasValue;
        // Without a stored birthday, Birthday keeps its previous value and only HasBirthday turns
        // false.
        if (Draft.Birthday is { } birthday) Birthday = birthday.ToDateTime(TimeOnly.MinValue);
        SocialInsuranceAmount = Draft.SocialInsuranceAmount?.ToString(System.Globalization.CultureInfo.InvariantCulture)
            ?? string.Empty;
        TradeUnionAmount = Draft.TradeUnionAmount?.ToString(System.Globalization.CultureInfo.InvariantCulture)
            ?? string.Empty;
        Changed(nameof(Gender));
        Changed(nameof(IdentityCardIssueDate));
        Changed(nameof(StartDate));
        Changed(nameof(MainDepartmentId));
        Changed(nameof(Subtitle));
        Changed(nameof(CanSubmit));
        _loaded = true;
        Changed(nameof(CanViewHistory));
        // The first delegate snapshots every editable value, including the shown factory, to
        // detect changes. The second restores that snapshot, and the factory is restored through
        // its guarded setter.
        TrackEdits(() => (Draft: Draft with { }, IsActive, HasBirthday, Birthday, SexIndex, SocialInsuranceAmount, TradeUnionAmount,
                Factory: AssignmentFactory?.Id, MainDepartmentId),
            original =>
            {
                AssignmentFactory = AssignmentFactories.FirstOrDefault(factory => factory.Id == original.Factory);
                Draft = original.Draft with { };
                (IsActive, HasBirthday, Birthday, SexIndex) = (original.IsActive, original.HasBirthday, original.Birthday, original.SexIndex);
                (SocialInsuranceAmount, TradeUnionAmount) = (original.SocialInsuranceAmount, original.TradeUnionAmount);
                BuildSupportDepartmentChoices();
                foreach (var property in new[] { nameof(Gender), nameof(IdentityCardIssueDate), nameof(StartDate),
                             nameof(MainDepartmentId), nameof(SupportDepartments), nameof(SupportDepartmentId) })
                    Changed(property);
            });
    });

    /// <summary>
    /// Only a new worker follows a factory switch after loading. Its departments belonged to the
    /// previous factory, so they are cleared and the lists rebuilt.
    /// </summary>
    protected override void OnFactoryChanged()
    {
        if (_id > 0 || _state is null) return;
        ((FactoryEntity)Draft).FactoryId = FactoryId;
        Draft.PartId = Draft.SubPartId = 0;
        Changed(nameof(CanSave));
        Changed(nameof(CanChangeStatus));
        Changed(nameof(CanSubmit));
        Changed(nameof(CanChooseAssignmentFactory));
        RefreshAssignment();
    }

    private void RefreshAssignment()
    {
        BuildDepartmentChoices();
        Changed(nameof(AssignmentFactory));
        Changed(nameof(IsChangingFactory));
        Changed(nameof(CanChangeSupport));
        Changed(nameof(HasChanges));
    }

    /// <summary>
    /// Lists active parts of the destination, or of the page factory when there is none, ordered by
    /// order number then name. It needs state from a completed load.
    /// </summary>
    private void BuildDepartmentChoices()
    {
        var factory = _targetFactory?.Id ?? FactoryId;
        Departments = [.. _state!.Parts.Where(p => p.IsActive && p.FactoryId == factory).OrderBy(p => p.OrderNumber).ThenBy(p => p.Name).Select(p => new PickerOption(p.Id, p.Name))];
        BuildSupportDepartmentChoices();
        Changed(nameof(Departments));
        Changed(nameof(SupportDepartments));
        Changed(nameof(MainDepartmentId));
        Changed(nameof(SupportDepartmentId));
    }

    /// <summary>
    /// Support choices are 'none' plus every department except the main one; in transfer mode only
    /// 'none' is offered.
    /// </summary>
    private void BuildSupportDepartmentChoices()
    {
        var main = MainDepartmentId;
        SupportDepartments = IsChangingFactory
            ? [new PickerOption(0, "Không hỗ trợ")]
            : [new PickerOption(0, "Không hỗ trợ"), .. Departments.Where(part => part.Id != main)];
    }

    /// <summary>
    /// The owning session must still match and the account must not be blocked. The current session
    /// user, not only the loaded principal, must hold rights in both transfer factories.
    /// </summary>
    private void EnsureTransferOwner(ClientDiagnosticContext owner)
    {
        if (!owner.MatchesOwner(Ui.Session, Ui.Device) || Ui.Session.AccountBlocked)
            throw new PermissionException("Phiên chuyển xưởng đã thay đổi. Hãy mở lại hồ sơ.");
        if (!CanTransfer || !HasTransferRights(Ui.Session.User))
            throw new PermissionException("Cần quyền sửa công nhân ở cả xưởng đi và xưởng đến.");
    }
}
