/*
 * Runs a step-by-step attendance flow for a production part. The steps are product, then machine
 * (cutting only), then serial, then workers, then quantity entry. ReloadChoicesAsync loads the
 * shared attendance state and builds one row list per step. UpdateRows shows the current step's
 * list, filtered by the search text. The Select* handlers move the flow forward only while it is
 * on the matching step. Once the base class reports a save, OnAttendanceSaved builds a receipt,
 * clears the selections and returns to the product step. While the receipt is shown, LoadAsync
 * does nothing and the pickers ignore input until ConfirmReceiptCommand clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;
using CymeLio.Presentation.Modules.Removal;

namespace CymeLio.Presentation.Modules;

/// <summary>
/// The menu argument sets the part code used to filter every choice, and it turns on stamping mode
/// when it is the stamping menu.
/// </summary>
public sealed class CuttingAttendanceViewModel(
    AttendanceService service, PresentationContext ui, MenuId menu = MenuId.Cutting)
    : AttendanceViewModel(menu, service, ui)
{
    ListRow[] _machines = [];
    ListRow[] _products = [];
    ListRow[] _workers = [];
    ListRow[] _serials = [];
    /// <summary>
    /// Holds the ids ticked in the worker step. SelectWorkerAsync caps it at MaximumPeople, and
    /// stamping keeps just the one worker picked. Reloads keep it but drop ids that are no longer
    /// eligible.
    /// </summary>
    readonly HashSet<long> _selectedWorkers = [];
    /// <summary>
    /// Read once at construction. ReloadChoicesAsync looks up the active part whose department code
    /// equals this value.
    /// </summary>
    readonly string _partCode = MenuCatalog.Get(menu).PartCode;
    string _search = "";
    AsyncCommand? _backCommand;
    CuttingReceipt? _receipt;
    protected override bool RequiresConfirmedWorkers => true;
    protected override bool RequiresProductSelection => true;
    public CuttingStep Step { get; private set; } = CuttingStep.Product;
    public bool IsStamping { get; } = menu == MenuId.Stamping;
    /// <summary>
    /// True on every step except Entry, so the machine step counts as picking too.
    /// </summary>
    public bool IsPicking => Step is not CuttingStep.Entry;
    public bool IsPickingWorkers => Step == CuttingStep.Workers;
    public bool IsPickingSerial => Step == CuttingStep.Serial;
    public bool IsEntry => Step == CuttingStep.Entry;
    public bool ShowSearch => Step is CuttingStep.Product
                                  or CuttingStep.Serial or CuttingStep.Workers;
    public bool ShowMachine => HasMachine && ShowSearch;
    public bool ShowSelectedSerial => IsPickingWorkers;
    public bool ShowWorkerConfirmation => !IsStamping && IsPickingWorkers;
    public string EquipmentTitle => HasMachine ? "Máy và Serial" : "Serial";
    public string SearchPlaceholder => Step == CuttingStep.Product ? "Tìm tên hoặc mã sản phẩm"
                                     : IsPickingWorkers ? "Tìm tên hoặc mã công nhân"
                                     : "Tìm tên hoặc mã Serial";
    public string StepTitle => Step switch {
        CuttingStep.Product => "Chọn sản phẩm", CuttingStep.Machine => "Chọn máy",
        CuttingStep.Workers => "Chọn công nhân", CuttingStep.Serial => "Chọn Serial",
        _ => "Nhập số lượng"
    };
    public string EmptyText => Step switch {
        CuttingStep.Product => "Không có sản phẩm chấm công đang sử dụng",
        CuttingStep.Machine => "Không có máy Cắt bánh đang sử dụng",
        CuttingStep.Workers => "Không tìm thấy công nhân",
        _ => "Không tìm thấy Serial",
    };
    public ListRow? SelectedMachineRow => _machines.FirstOrDefault(
        item => item.Id == SelectedMachine?.Id);
    public string MachineText => SelectedMachineRow is { } row
        ? $"{row.Subtitle} · {row.Name}" : SelectedMachine?.Name ?? "";
    public ListRow? SelectedSerialRow => _serials.FirstOrDefault(
        item => item.Id == SelectedSerial?.Id);
    public string ConfirmWorkersText => $"Xác nhận chấm công {_selectedWorkers.Count}/{MaximumPeople}";
    public bool CanConfirmWorkers => _selectedWorkers.Count > 0;
    public IReadOnlyList<ListRow> Rows { get; private set; } = [];
    public IReadOnlyList<ConfirmedRemovalWorker> ConfirmedWorkers { get; private set; } = [];
    public bool HasReceipt => Receipt is not null;
    public CuttingReceipt? Receipt {
        get => _receipt;
        private set { if (Set(ref _receipt, value)) Changed(nameof(HasReceipt)); }
    }
    public string Search {
        get => _search;
        set { if (Set(ref _search, value ?? "")) UpdateRows(); }
    }
    /// <summary>
    /// Created once and kept, unlike the other commands. GoBackAsync checks IsBusy itself before
    /// doing anything.
    /// </summary>
    public AsyncCommand BackCommand => _backCommand ??= new(GoBackAsync);
    public AsyncCommand ReloadCommand => Command(ReloadChoicesAsync);
    public AsyncCommand ConfirmReceiptCommand => Command(async () => {
        if (!HasReceipt) return;
        Receipt = null;
        await ReloadChoicesAsync();
    });
    public AsyncCommand ConfirmWorkersCommand => Command(async () => {
        if (!ShowWorkerConfirmation || !CanConfirmWorkers) return;
        await LoadFormAsync([.. _selectedWorkers]);
        UpdateConfirmedWorkers();
        SetStep(CuttingStep.Entry);
    }, "WorkersCommand");
    /// <summary>
    /// If a receipt is on screen, nothing is reloaded. On the entry step the base form load runs.
    /// On any other step the picker lists are rebuilt.
    /// </summary>
    public override Task LoadAsync() => HasReceipt ? Task.CompletedTask
        : IsEntry ? base.LoadAsync() : RunAsync(ReloadChoicesAsync);
    /// <summary>
    /// Called after a successful save with the saved input and result. It resolves the machine and
    /// serial from the fresh state with First, so both ids must still exist there.
    /// </summary>
    protected override void OnAttendanceSaved(
        AttendanceInput input, AttendanceResult result, AppState state)
    {
        var machine = HasMachine ? state.Machines.First(item => item.Id == input.MachineId) : null;
        var serial = state.Serials.First(item => item.Id == input.SerialId);
        // Pairs the distinct worker ids, sorted ascending, with result.Shares in order. For
        // example, ids [7,3,7] with shares [a,b] give 3→a and 7→b. Zip stops at the shorter
        // sequence.
        Dictionary<long, decimal> wages = input.WorkerIds.Distinct().Order()
            .Zip(result.Shares).ToDictionary(pair => pair.First, pair => pair.Second);
        // Keeps only the workers that got a share and lists them in the same ascending id order
        // used to pair the wages.
        CuttingReceiptWorker[] workers = state.Workers.Where(
            worker => wages.ContainsKey(worker.Id)).OrderBy(worker => worker.Id).Select(
                worker => new CuttingReceiptWorker(
                    PersonName.Initials(worker.FullName), worker.Code, worker.FullName,
                    Display.Money(wages[worker.Id]))).ToArray();
        SortingReceiptLine[] lines = result.Lines.Select(
            (line, index) => new SortingReceiptLine(
                index + 1, line.Code, line.Name, line.Number, line.Price)).ToArray();
        Receipt = new CuttingReceipt(
            machine is null ? null : $"{machine.Code} · {machine.Name}",
            serial.Code, serial.Name, workers, lines, Display.Money(result.Total),
            Display.Quantity(result.Lines.Sum(line => line.Number)));
        // Clears the worker, product and step state so the next entry starts again from product
        // selection while the receipt is displayed.
        ResetIndividualSelection();
        _selectedWorkers.Clear();
        UpdateWorkerSelection();
        UpdateConfirmedWorkers();
        SelectedProductId = null;
        SetStep(CuttingStep.Product);
    }
    /// <summary>
    /// Rebuilds every list from freshly loaded state. It then checks whether the earlier choices
    /// still exist and, if one is gone, steps back to the earliest invalid step with a message.
    /// Throws a ValidationException if the menu's part is missing or inactive.
    /// </summary>
    private async Task ReloadChoicesAsync()
    {
        AppState state = await LoadAttendanceStateAsync();
        Part part = state.Parts.FirstOrDefault(
            item => item.DepartmentCode == _partCode && item.IsActive)
            ?? throw new ValidationException("Bộ phận không còn sử dụng.");
        // Lists active works of the part ordered by OrderNumber, then name, then id. Each row gets
        // a 1-based Index and a command that picks that product.
        _products = state.Works.Where(item => item.PartId == part.Id && item.IsActive)
            .OrderBy(item => item.OrderNumber).ThenBy(item => item.Name).ThenBy(item => item.Id)
            .Select((item, index) => new ListRow {
                Id = item.Id, Index = index + 1, Name = item.Name, Subtitle = item.Code,
                Metadata = item.Unit, Amount = Display.Rate(item.Price),
                OpenCommand = Command(() => SelectProductAsync(item.Id))
            })
            .ToArray();
        if (HasMachine) _machines = CreateEquipmentRows(
            state.Machines.Where(item => item.PartId == part.Id && item.IsActive)
                .Select(item => (item.Id, item.Code, item.Name)), SelectMachineAsync);
        // A serial with no part is offered under every part; one with a part is offered only under
        // this one.
        _serials = CreateEquipmentRows(
            state.Serials.Where(item => (item.PartId is null || item.PartId == part.Id) && item.IsActive)
                .Select(item => (item.Id, item.Code, item.Name)), SelectSerialAsync);
        // Orders workers by full name using the Display.Vietnam culture, ignoring case, with the
        // code breaking ties.
        _workers = EligibleWorkers(state)
            .OrderBy(item => item.FullName, StringComparer.Create(Display.Vietnam, true))
            .ThenBy(item => item.Code).Select((item, index) => new ListRow {
                Id = item.Id, Index = index + 1, Subtitle = item.Code, Name = item.FullName,
                OpenCommand = Command(() => SelectWorkerAsync(item.Id), "WorkersCommand")
            }).ToArray();
        // Drops ticked workers who are no longer eligible, so the confirm count never includes
        // vanished rows.
        _selectedWorkers.IntersectWith(_workers.Select(item => item.Id));
        UpdateWorkerSelection();
        Changed(nameof(SelectedMachineRow));
        Changed(nameof(MachineText));
        Changed(nameof(SelectedSerialRow));
        // Checks run in flow order: product, then machine, then serial. Each return stops at the
        // first stale choice, and Error is set after SetStep so that error is what the user sees.
        if (Step != CuttingStep.Product && _products.All(item => item.Id != SelectedProductId))
        {
            SetStep(CuttingStep.Product);
            Error = "Sản phẩm đã chọn không còn sử dụng. Vui lòng chọn lại sản phẩm.";
            return;
        }
        // The machine only matters once the flow is past the machine step, that is on the serial,
        // workers or entry step.
        if (HasMachine && Step is not CuttingStep.Product and not CuttingStep.Machine
                          && SelectedMachineRow is null)
        {
            SelectedMachine = null;
            SetStep(CuttingStep.Machine);
            Error = "Máy đã chọn không còn sử dụng. Vui lòng chọn lại máy.";
            return;
        }
        // Only checked while picking workers, since that step displays the chosen serial.
        if (ShowSelectedSerial && SelectedSerialRow is null)
        {
            SelectedSerial = null;
            SetStep(CuttingStep.Serial);
            Error = "Serial đã chọn không còn sử dụng. Vui lòng chọn lại Serial.";
            return;
        }
        UpdateRows();
    }
    /// <summary>
    /// Shared by the machine and serial lists. It sorts by code, ignoring case, then by id, and
    /// names each row command after the handler method passed in.
    /// </summary>
    private ListRow[] CreateEquipmentRows(
        IEnumerable<(long Id, string Code, string Name)> items, Func<long, Task> select)
        => items.OrderBy(item => item.Code, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.Id).Select((item, index) => new ListRow {
                Id = item.Id, Index = index + 1, Subtitle = item.Code, Name = item.Name,
                OpenCommand = Command(() => select(item.Id), select.Method.Name)
            }).ToArray();
    private Task SelectMachineAsync(long id)
    {
        if (!HasReceipt && Step == CuttingStep.Machine
            && _machines.FirstOrDefault(item => item.Id == id) is { } machine)
        {
            SelectedMachine = new PickerOption(machine.Id, machine.Name);
            SetStep(CuttingStep.Serial);
        }
        return Task.CompletedTask;
    }
    private async Task SelectProductAsync(long id)
    {
        if (HasReceipt || Step != CuttingStep.Product
            || _products.All(item => item.Id != id)) return;
        // Switching to another product while any quantity is typed asks first. Declining keeps the
        // old product and its numbers, and accepting blanks every line.
        if (SelectedProductId != id && Lines.Any(line => line.NumberText.Length > 0))
        {
            if (!await Ui.Dialogs.ConfirmAsync(
                "Đổi sản phẩm", "Đổi sản phẩm sẽ xóa số lượng đã nhập. Tiếp tục?", "Đổi sản phẩm")) return;
            foreach (var line in Lines) line.NumberText = "";
        }
        SelectedProductId = id;
        // Stamping skips the machine step and goes straight to serial.
        SetStep(IsStamping ? CuttingStep.Serial : CuttingStep.Machine);
    }
    private async Task SelectWorkerAsync(long id)
    {
        if (!IsPickingWorkers || _workers.All(item => item.Id != id)) return;
        // Stamping takes one worker per entry, so a tap loads the form right away and skips the
        // confirm button.
        if (IsStamping)
        {
            await LoadFormAsync(id);
            _selectedWorkers.Clear();
            _selectedWorkers.Add(id);
            UpdateConfirmedWorkers();
            SetStep(CuttingStep.Entry);
            return;
        }
        // A tap toggles the worker. Remove returns false for an unticked id, which is then added
        // only while under MaximumPeople. At the cap, a tap on an unticked worker does nothing.
        if (!_selectedWorkers.Remove(id) && _selectedWorkers.Count < MaximumPeople)
            _selectedWorkers.Add(id);
        UpdateWorkerSelection();
    }
    private Task SelectSerialAsync(long id)
    {
        if (!HasReceipt && IsPickingSerial
            && _serials.FirstOrDefault(item => item.Id == id) is { } serial)
        {
            SelectedSerial = new PickerOption(serial.Id, serial.Name);
            SetStep(CuttingStep.Workers);
        }
        return Task.CompletedTask;
    }
    private async Task GoBackAsync()
    {
        if (IsBusy) return;
        // With a receipt shown, Back acts as confirming it. On the first step it asks to close the
        // screen.
        if (HasReceipt) await ConfirmReceiptCommand.ExecuteAsync();
        else if (Step == CuttingStep.Product) await RequestCloseAsync();
        else
        {
            Error = "";
            Success = "";
            // Steps back one stage. In stamping the serial step returns to product, because there
            // is no machine step.
            SetStep(Step switch {
                CuttingStep.Entry => CuttingStep.Workers,
                CuttingStep.Workers => CuttingStep.Serial,
                CuttingStep.Serial when !IsStamping => CuttingStep.Machine,
                _ => CuttingStep.Product
            });
        }
    }
    private void SetStep(CuttingStep step)
    {
        Step = step;
        // Writes the backing field rather than Search so the setter does not rebuild the rows a
        // second time; the change is announced below.
        _search = "";
        UpdateRows();
        Changed(nameof(Step));
        Changed(nameof(StepTitle));
        Changed(nameof(EmptyText));
        Changed(nameof(IsPicking));
        Changed(nameof(IsPickingWorkers));
        Changed(nameof(IsPickingSerial));
        Changed(nameof(IsEntry));
        Changed(nameof(ShowSearch));
        Changed(nameof(ShowMachine));
        Changed(nameof(ShowSelectedSerial));
        Changed(nameof(ShowWorkerConfirmation));
        Changed(nameof(Search));
        Changed(nameof(SearchPlaceholder));
        Changed(nameof(MachineText));
        Changed(nameof(SelectedMachineRow));
        Changed(nameof(SelectedSerialRow));
    }
    private void UpdateRows()
    {
        ListRow[] source = Step switch {
            CuttingStep.Product => _products, CuttingStep.Machine => _machines,
            CuttingStep.Workers => _workers, CuttingStep.Serial => _serials, _ => []
        };
        // Blank or whitespace search shows the whole list. Otherwise it matches the text against
        // name and code joined by a space.
        Rows = string.IsNullOrWhiteSpace(Search) ? source
            : source.Where(item => Display.Matches(item.Name + " " + item.Subtitle, Search)).ToArray();
        Changed(nameof(Rows));
    }
    private void UpdateWorkerSelection()
    {
        foreach (ListRow worker in _workers)
        {
            worker.IsSelected = _selectedWorkers.Contains(worker.Id);
            // Outside stamping, once the count reaches MaximumPeople only the ticked rows stay
            // enabled. For example, with a limit of 3 and 3 ticked, every other row is disabled
            // until one is unticked.
            worker.IsEnabled = IsStamping || worker.IsSelected || _selectedWorkers.Count < MaximumPeople;
        }
        Changed(nameof(ConfirmWorkersText));
        Changed(nameof(CanConfirmWorkers));
    }
    private void UpdateConfirmedWorkers()
    {
        // Follows the worker list order, which is by name and not by tap order, and renumbers the
        // chosen workers from 1.
        ConfirmedWorkers = _workers.Where(item => _selectedWorkers.Contains(item.Id))
            .Select((item, index) => new ConfirmedRemovalWorker(index + 1, item.Subtitle, item.Name)).ToArray();
        Changed(nameof(ConfirmedWorkers));
    }
}
