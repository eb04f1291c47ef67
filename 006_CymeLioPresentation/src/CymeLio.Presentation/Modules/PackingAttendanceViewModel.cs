/*
 * Drives a three-step packing attendance screen: pick a machine, then a serial, then enter product
 * quantities for a worker group and save. It loads an AppState snapshot from AttendanceService,
 * narrows machines, serials and groups to the active packing part, and rebuilds Rows whenever the
 * step or search text changes. Group and quantity edits pass through DraftChanged, which drops the
 * pending save request id and recomputes the total and per-worker share preview. A successful save
 * becomes a receipt that must be confirmed before equipment can be picked again. An
 * AttendanceWorkflow records input, save and abandon events and is flushed around each command.
 */
using System.Collections.ObjectModel;
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;

namespace CymeLio.Presentation.Modules;

public sealed class PackingAttendanceViewModel : ViewModelBase
{
    private readonly AttendanceService _service;
    /// <summary>
    /// Shows the product picker supplied by the host; a false result leaves the lines unchanged.
    /// </summary>
    private readonly Func<StandardSortingProductPickerViewModel, Task<bool>> _pickProducts;
    private readonly AttendanceWorkflow _workflow;
    /// <summary>
    /// Stays null until the first catalog load, which is how LoadAsync loads only once.
    /// </summary>
    private AppState? _state;
    private ListRow[] _machines = [];
    private ListRow[] _serials = [];
    private ListRow? _machine, _serial;
    private PickerOption? _selectedGroup;
    private GroupWorkState? _group;
    private PackingReceipt? _receipt;
    /// <summary>
    /// Passed to SaveAsync and kept after a failed attempt so a retry of the same draft reuses it;
    /// DraftChanged and SelectEquipment clear it so a changed draft gets a new id.
    /// </summary>
    private Guid? _saveRequestId;
    /// <summary>
    /// _hasValidQuantities is set only by Recalculate, when at least one positive quantity
    /// calculates without error.
    /// </summary>
    private bool _canCreate, _hasValidQuantities;
    private string _search = "", _quantity = "0,00", _total = "0 đ", _share = "Chọn nhóm để tính tiền công";
    public IReadOnlyList<ListRow> Rows { get; private set; } = [];
    public IReadOnlyList<PickerOption> Groups { get; private set; } = [];
    public ObservableCollection<AttendanceLine> Lines { get; } = [];
    public PackingAttendanceViewModel(AttendanceService service, PresentationContext ui, Func<StandardSortingProductPickerViewModel, Task<bool>> pickProducts) : base(ui)
    {
        _service = service; _pickProducts = pickProducts;
        _workflow = new AttendanceWorkflow(ui.Session, ui.Audit, ui.Clock, ui.Device, MenuId.Packing);
        // The tracked snapshot combines the selected group id with each line's work id and
        // quantity text; ClearDraft is the callback passed alongside it.
        TrackEdits(() => (SelectedGroup?.Id, string.Join("\n", Lines.Select(line => $"{line.WorkId}:{line.NumberText}"))), _ => ClearDraft());
        BackCommand = new AsyncCommand(BackAsync);
    }
    public PackingStep Step { get; private set; }
    public bool IsEntry => Step == PackingStep.Entry;
    public bool IsPicking => !IsEntry;
    public bool IsPickingSerial => Step == PackingStep.Serial;
    public string Title => Step switch { PackingStep.Machine => "Chọn máy", PackingStep.Serial => "Chọn serial", _ => "Đóng gói" };
    public string SearchPlaceholder => IsPickingSerial ? "Tìm serial đóng gói" : "Tìm máy đóng gói";
    public string EmptyText => IsPickingSerial ? "Không tìm thấy serial đóng gói" : "Không tìm thấy máy đóng gói";
    public string Today => Ui.Clock.Now.ToString("dd/MM/yyyy", Display.Vietnam);
    public string MachineName => _machine?.Name ?? "";
    public string SerialCode => _serial?.Subtitle ?? "";
    public string Quantity { get => _quantity; private set => Set(ref _quantity, value); }
    public string Total { get => _total; private set => Set(ref _total, value); }
    public string Share { get => _share; private set => Set(ref _share, value); }
    public string GroupSummary => _group?.Metadata ?? "Chọn nhóm Đóng gói đang sử dụng";
    public bool HasNoProducts => Lines.Count == 0;
    /// <summary>
    /// Needs the entry step, create permission, a group with at least one working member and valid
    /// quantities; Recalculate and SetStep raise its change notification.
    /// </summary>
    public bool CanSave => IsEntry && _canCreate && _group is { ActiveCount: > 0 } && _hasValidQuantities;
    public bool HasReceipt => Receipt is not null;
    public PackingReceipt? Receipt { get => _receipt; private set { if (Set(ref _receipt, value)) Changed(nameof(HasReceipt)); } }
    public string Search { get => _search; set { if (Set(ref _search, value ?? "")) UpdateRows(); } }
    /// <summary>
    /// Without a loaded snapshot or with a null group, _group becomes null; otherwise the working
    /// member ids are reported to the workflow before DraftChanged recomputes the share.
    /// </summary>
    public PickerOption? SelectedGroup { get => _selectedGroup; set { if (!Set(ref _selectedGroup, value)) return; _group = value is null || _state is null ? null : GroupService.DescribeWorkState(_state, value.Id); if (_group is not null) _workflow.WorkersSelected(ActiveWorkerIds(_group)); Changed(nameof(GroupSummary)); DraftChanged(); } }
    public AsyncCommand BackCommand { get; }
    /// <summary>
    /// Reloading the catalog after the receipt is dismissed gives the next entry fresh machines,
    /// serials and groups.
    /// </summary>
    public AsyncCommand ConfirmReceiptCommand => Command(async () => { if (!HasReceipt) return; Receipt = null; await LoadCatalogAsync(); });
    public override Task LoadAsync() => _state is null ? RunAsync(LoadCatalogAsync) : Task.CompletedTask;
    private async Task LoadCatalogAsync()
    {
        var state = await _service.LoadAsync(MenuId.Packing);
        var part = PackingPart(state);
        _state = state;
        _canCreate = Access.CanPerform(state.Users.FirstOrDefault(user => user.Id == Ui.Session.User?.Id), PermissionCatalog.AttendanceCreate(Ui.Session.Platform), Ui.Session.Platform);
        // Machines must belong to the packing part, while serials with no part at all are also
        // accepted.
        _machines = EquipmentRows(state.Machines.Where(item => item.IsActive && item.PartId == part.Id).Select(item => (item.Id, item.Code, item.Name)), PackingStep.Machine);
        _serials = EquipmentRows(state.Serials.Where(item => item.IsActive && (item.PartId is null || item.PartId == part.Id)).Select(item => (item.Id, item.Code, item.Name)), PackingStep.Serial);
        // Groups are ordered by code ignoring case, with id breaking ties.
        Groups = [.. state.WorkerGroups.Where(group => group.IsActive && group.PartId == part.Id).OrderBy(group => group.Code, StringComparer.OrdinalIgnoreCase).ThenBy(group => group.Id).Select(group => new PickerOption(group.Id, group.Name))];
        Changed(nameof(Groups));
        UpdateRows();
    }
    /// <summary>
    /// Throws when no active part has department code "DG", which stops both catalog loading and
    /// product picking.
    /// </summary>
    private static Part PackingPart(AppState state) => state.Parts.FirstOrDefault(part => part.DepartmentCode == "DG" && part.IsActive) ?? throw new ValidationException("Bộ phận Đóng gói không còn sử dụng.");
    /// <summary>
    /// Index is the 1-based position after sorting by code then id; each row's command captures its
    /// step, so SelectEquipment ignores a row opened after the step has moved on.
    /// </summary>
    private ListRow[] EquipmentRows(IEnumerable<(long Id, string Code, string Name)> equipment, PackingStep step) => [.. equipment.OrderBy(item => item.Code, StringComparer.OrdinalIgnoreCase).ThenBy(item => item.Id).Select((item, index) => new ListRow { Id = item.Id, Index = index + 1, Name = item.Name, Subtitle = item.Code, OpenCommand = ActionCommand(() => SelectEquipment(step, item.Id), step == PackingStep.Machine ? "SelectMachine" : "SelectSerial") })];
    private void SelectEquipment(PackingStep step, long id)
    {
        if (Step != step || HasReceipt) return;
        if (step == PackingStep.Machine)
        {
            // Picking a different machine drops the serial, while reselecting the same machine
            // keeps it.
            if (_machine?.Id != id) _serial = null;
            // Single throws if the id is not among the currently built machine rows.
            _machine = _machines.Single(row => row.Id == id);
            _workflow.InputStarted();
            SetStep(PackingStep.Serial);
        }
        else
        {
            _serial = _serials.Single(row => row.Id == id);
            SetStep(PackingStep.Entry);
        }
        _saveRequestId = null;
    }
    private async Task BackAsync()
    {
        if (IsBusy) return;
        // While a receipt is shown, Back behaves exactly like confirming it.
        if (HasReceipt) { await ConfirmReceiptCommand.ExecuteAsync(); return; }
        if (Step == PackingStep.Machine)
        {
            await RequestCloseAsync();
            // Abandonment is recorded only when no unsaved changes remain after the close request.
            if (!HasChanges) { _workflow.Abandon("Rời màn hình Đóng gói"); await _workflow.FlushAsync(); }
            return;
        }
        // Entry goes back to serial selection and serial goes back to machine selection.
        Error = ""; SetStep(IsEntry ? PackingStep.Serial : PackingStep.Machine);
    }
    private void SetStep(PackingStep step)
    {
        // The search field is reset directly rather than through its setter, so the Search
        // notification below is what updates the view.
        Step = step; _search = ""; UpdateRows(); Changed(nameof(Step)); Changed(nameof(IsEntry)); Changed(nameof(IsPicking)); Changed(nameof(IsPickingSerial)); Changed(nameof(Title));
        Changed(nameof(Search)); Changed(nameof(SearchPlaceholder)); Changed(nameof(EmptyText)); Changed(nameof(MachineName)); Changed(nameof(SerialCode)); Changed(nameof(CanSave));
    }
    private void UpdateRows()
    {
        var source = IsPickingSerial ? _serials : _machines;
        // Subtitle holds the equipment code, so a search matches either name or code.
        Rows = string.IsNullOrWhiteSpace(Search) ? source : source.Where(row => Display.Matches(row.Name, Search) || Display.Matches(row.Subtitle, Search)).ToArray();
        Changed(nameof(Rows));
    }
    public AsyncCommand ProductsCommand => Command(async () =>
    {
        if (!IsEntry) return;
        // Existing quantity texts are kept by work id so they survive reselection.
        var values = Lines.ToDictionary(line => line.WorkId, line => line.NumberText);
        var state = await _service.LoadAsync(MenuId.Packing);
        var part = PackingPart(state);
        // Works sort by OrderNumber, then name ignoring case under the Vietnam culture, then id.
        var works = state.Works.Where(item => item.IsActive && item.PartId == part.Id).OrderBy(item => item.OrderNumber).ThenBy(item => item.Name, StringComparer.Create(Display.Vietnam, true)).ThenBy(item => item.Id).ToArray();
        var picker = new StandardSortingProductPickerViewModel(works.Select(work => new StandardSortingProductChoice(work.Id, work.Name, work.Code, work.Price, values.ContainsKey(work.Id))));
        if (!await _pickProducts(picker)) return;
        var ids = picker.SelectedIds;
        // Confirmation is asked only when a deselected line still has non-blank quantity text;
        // declining keeps the lines as they were.
        if (Lines.Any(line => !ids.Contains(line.WorkId) && !string.IsNullOrWhiteSpace(line.NumberText)) && !await Ui.Dialogs.ConfirmAsync("Bỏ sản phẩm đã nhập", "Số lượng đã nhập của sản phẩm bỏ chọn sẽ bị xóa. Bạn có muốn tiếp tục?", "Bỏ sản phẩm")) return;
        var worksById = works.ToDictionary(work => work.Id);
        ReplaceLines([.. values.Keys.Intersect(ids).Union(ids).Select(id => worksById[id])], values);
        DraftChanged();
    });
    public AsyncCommand SaveCommand => Command(async () =>
    {
        // Returns silently unless machine, serial and group are all chosen.
        if (!IsEntry || _machine is not { } machine || _serial is not { } serial || _group is not { } group) return;
        if (!_canCreate) throw new PermissionException("Bạn không có quyền tạo chấm công.");
        _workflow.SaveClicked();
        var workerIds = ActiveWorkerIds(group);
        var lines = EnteredQuantities();
        // Runs the calculation for validation before SaveStarted; its result is discarded and any
        // exception ends the command.
        AttendanceCalculator.Calculate(lines, workerIds.Length);
        var input = new AttendanceInput(MenuId.Packing, [], group.GroupId, machine.Id, serial.Id,
            [.. lines.Select(line => new AttendanceQuantity(line.WorkId, line.Number))], "", "", ExpectedWorkerIds: workerIds);
        _workflow.SaveStarted();
        AttendanceResult result;
        try
        {
            // A new request id is generated only when none is pending.
            result = await _service.SaveAsync(input, _saveRequestId ??= Guid.NewGuid());
        }
        catch (ValidationException exception) when (exception.Message == "Thành viên đang làm của nhóm đã thay đổi. Vui lòng kiểm tra và xác nhận lại.")
        {
            // On a membership-change rejection, the snapshot and group are refreshed and the
            // preview recomputed, which also clears the request id, before rethrowing so the
            // message still reaches the user.
            var state = await _service.LoadAsync(MenuId.Packing);
            _state = state; _group = GroupService.DescribeWorkState(state, group.GroupId);
            _workflow.WorkersSelected(ActiveWorkerIds(_group));
            Changed(nameof(GroupSummary)); DraftChanged();
            throw;
        }
        _workflow.Completed(result);
        // When the result carries no packing details, the receipt uses the locally selected group,
        // machine name and serial code.
        Receipt = CreateReceipt(result, result.Packing ?? new(group, machine.Name, serial.Subtitle));
        ClearDraft(); AcceptChanges(); SetStep(PackingStep.Machine);
    });
    /// <summary>
    /// Sorted, distinct ids of working members; CreateReceipt depends on this order to pair ids
    /// with shares.
    /// </summary>
    private static long[] ActiveWorkerIds(GroupWorkState group) => [.. group.Members.Where(member => member.IsWorking).Select(member => member.Id).Distinct().Order()];
    private static PackingReceipt CreateReceipt(AttendanceResult result, PackingAttendanceDetails details)
    {
        var group = details.Group;
        // Pairs ids and shares by position, dropping extras on either side; ids [3,8] with shares
        // [50,49] map 3 to 50 and 8 to 49.
        var paid = ActiveWorkerIds(group).Zip(result.Shares).ToDictionary(pair => pair.First, pair => pair.Second);
        var workers = group.Members.OrderBy(member => member.Id).Select(member =>
        {
            var isPaid = paid.TryGetValue(member.Id, out var amount);
            // Unpaid eligible members get the fixed paused label, and other unpaid members get
            // their own unavailable reason.
            var reason = isPaid ? Display.Money(amount) : member.IsEligible ? "Tạm nghỉ" : member.UnavailableReason;
            return new PackingReceiptWorker(PersonName.Initials(member.Name), member.Code, member.Name, reason, isPaid);
        }).ToArray();
        var lines = result.Lines.Select((line, index) => new SortingReceiptLine(index + 1, line.Code, line.Name, line.Number, line.Price)).ToArray();
        // Summary counts the paid workers and the group's paused members.
        return new(group.Name, group.Code, details.MachineName, details.SerialCode, $"{paid.Count} đã chấm · {group.PausedCount} tạm nghỉ", workers, lines, Display.Money(result.Total), Display.Quantity(result.Lines.Sum(line => line.Number)));
    }
    private void ReplaceLines(IEnumerable<Work> works, IReadOnlyDictionary<long, string> values)
    {
        // Unsubscribing first stops discarded lines from raising edits after removal.
        foreach (var line in Lines) line.PropertyChanged -= OnLineChanged;
        Lines.Clear();
        foreach (var work in works)
        {
            // Index is 1-based in insertion order, and works without a kept value start with empty
            // text.
            var line = new AttendanceLine { Index = Lines.Count + 1, WorkId = work.Id, Name = work.Name, Code = work.Code, Price = work.Price, NumberText = values.GetValueOrDefault(work.Id, "") };
            line.PropertyChanged += OnLineChanged; Lines.Add(line);
        }
        Changed(nameof(HasNoProducts));
    }
    private void ClearDraft()
    {
        // Setting SelectedGroup to null runs its setter, which itself calls DraftChanged when a
        // group was selected.
        _machine = _serial = null; SelectedGroup = null; ReplaceLines([], new Dictionary<long, string>()); DraftChanged();
    }
    private void OnLineChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // Only quantity text edits count as input.
        if (args.PropertyName != nameof(AttendanceLine.NumberText)) return;
        _workflow.InputStarted(); DraftChanged();
    }
    private void DraftChanged() { _saveRequestId = null; Changed(nameof(HasChanges)); Recalculate(); }
    /// <summary>
    /// Lines whose number is zero or below are left out of calculation and saving.
    /// </summary>
    private QuantityLine[] EnteredQuantities() => [.. Lines.Select(line => new QuantityLine(line.WorkId, line.Number, line.Price)).Where(line => line.Number > 0)];
    private void Recalculate()
    {
        // Resetting first ensures a thrown exception leaves saving disabled.
        _hasValidQuantities = false;
        Share = _group is null ? "Chọn nhóm để tính tiền công" : _group.ActiveCount == 0 ? "Nhóm chưa có công nhân đang làm" : "";
        try
        {
            var lines = EnteredQuantities();
            Quantity = Display.Quantity(lines.Sum(line => line.Number)); Total = Display.Money(0);
            if (lines.Length > 0)
            {
                var people = _group?.ActiveCount ?? 0;
                // At least one person is passed so a total shows even when the group has no active
                // workers; the share line is then skipped.
                var result = AttendanceCalculator.Calculate(lines, Math.Max(1, people));
                Total = Display.Money(result.Total); _hasValidQuantities = true;
                if (people > 0)
                {
                    // A total of 100,000 over 3 people gives 33,333 each with a remainder of 1
                    // shown as going to the first person.
                    var share = decimal.Floor(result.Total / people);
                    var remainder = result.Total - share * people;
                    Share = Display.Money(share) + " / công nhân" + (remainder > 0 ? " · Dư " + Display.Money(remainder) + " cho người đầu" : "");
                }
            }
        }
        catch (Exception exception) when (exception is ValidationException or OverflowException)
        {
            // Validation or overflow errors replace both figures with a dash and show the message
            // in place of the share.
            Quantity = Total = "—"; Share = exception.Message;
        }
        Changed(nameof(CanSave));
    }
    protected override AttendanceWorkflow? OwnedAttendance => _workflow;
    /// <summary>
    /// Each command runs inside a workflow scope, with pending events flushed before it starts.
    /// </summary>
    protected override IDisposable? BeginTrackingScope(string command) => _workflow.Enter();
    protected override Task BeforeActionAsync(string command) => _workflow.FlushAsync();
    protected override async Task AfterActionAsync(string command, string outcome)
    {
        // Any non-success outcome of SaveCommand is recorded as a failure before the workflow is
        // flushed.
        if (command == nameof(SaveCommand) && outcome != "Success") _workflow.Failed(outcome);
        await _workflow.FlushAsync();
    }
}
