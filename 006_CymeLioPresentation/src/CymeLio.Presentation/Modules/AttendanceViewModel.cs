/*
 * Base view model for one individual attendance screen, tied to the menu it is given.
 * LoadFormAsync loads state, checks that the chosen workers still belong to the menu's department,
 * and builds one AttendanceLine per product while keeping typed quantities by work id. Editing a
 * line recomputes Total and Quantity and drops the pending save request id. SaveCommand validates,
 * confirms and saves, reusing its request id on retries. An AttendanceWorkflow receives the step
 * events and is flushed around each action through the ViewModelBase hooks.
 */
using System.Collections.ObjectModel;
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;

namespace CymeLio.Presentation.Modules;

/// <summary>
/// Individual attendance (Cutting, Stamping, Removal): the chosen workers, machine, Serial and product,
/// the quantity lines and the save of the receipt. Subclasses drive the picking steps.
/// </summary>
public abstract class AttendanceViewModel : ViewModelBase
{
    private readonly MenuId _menu;
    private readonly AttendanceService _service;
    private readonly AttendanceWorkflow _workflow;
    /// <summary>
    /// Holds the last state from LoadAttendanceStateAsync. SaveCommand hands it to
    /// OnAttendanceSaved with a null-forgiving operator, so a load must come before a save.
    /// </summary>
    private AppState? _state;
    private RemovalRates? _rates;
    private long[] _workerIds = [];
    /// <summary>
    /// This id survives a failed save so a retry sends the same id. It is cleared after a success
    /// and whenever a quantity text changes.
    /// </summary>
    private Guid? _saveRequestId;

    protected AttendanceViewModel(MenuId menu, AttendanceService service, PresentationContext ui) : base(ui)
    {
        _menu = menu;
        _service = service;
        _workflow = new AttendanceWorkflow(ui.Session, ui.Audit, ui.Clock, ui.Device, menu);
        // The edit fingerprint is each line's work id and raw text. For example, two lines give
        // "12:5\n13:" when only the first has a value. The second delegate empties every quantity.
        TrackEdits(() => string.Join("\n", Lines.Select(line => $"{line.WorkId}:{line.NumberText}")),
            _ => { foreach (var line in Lines) line.NumberText = ""; });
    }

    protected virtual bool RequiresConfirmedWorkers => false;
    protected virtual bool RequiresProductSelection => false;
    protected virtual void OnAttendanceSaved(AttendanceInput input, AttendanceResult result, AppState state) { }
    public override string Title => MenuCatalog.Get(_menu).Title;
    public bool HasMachine => _menu == MenuId.Cutting;
    /// <summary>
    /// One person for Sorting, DryingAttendance and Stamping, and two for every other menu.
    /// </summary>
    public int MaximumPeople => _menu is MenuId.Sorting or MenuId.DryingAttendance or MenuId.Stamping ? 1 : 2;
    public PickerOption? SelectedMachine { get; set; }
    public PickerOption? SelectedSerial { get; set; }
    public long? SelectedProductId { get; set; }
    public ObservableCollection<AttendanceLine> Lines { get; } = [];
    /// <summary>
    /// With no worker confirmed, Math.Max passes 1 to the calculator. With no positive line, the
    /// total is 0.
    /// </summary>
    public string Total => Amount(lines => Display.Money(lines.Length == 0 ? 0m
        : AttendanceCalculator.Calculate(lines, Math.Max(1, _workerIds.Length)).Total));
    public string Quantity => Amount(lines => Display.Quantity(lines.Sum(line => line.Number)));

    public AsyncCommand SaveCommand => Command(async () =>
    {
        // These checks run before SaveClicked, so failing them records no click. The quantity
        // check below runs after it.
        if (RequiresConfirmedWorkers && _workerIds.Length == 0) throw new ValidationException("Chọn và xác nhận công nhân trước khi lưu.");
        if (RequiresProductSelection && SelectedProductId is null) throw new ValidationException("Chọn sản phẩm chấm công.");
        if (HasMachine && SelectedMachine is null) throw new ValidationException("Chọn máy.");
        _workflow.SaveClicked();
        var quantities = Lines.Where(line => line.Number > 0).Select(line => new AttendanceQuantity(line.WorkId, line.Number)).ToArray();
        if (quantities.Length == 0) throw new ValidationException("Cần nhập ít nhất một số lượng lớn hơn 0.");
        if (!await Ui.Dialogs.ConfirmAsync("Xác nhận lưu chấm công",
            $"{Title}\n{_workerIds.Length} công nhân\nTổng số lượng: {Quantity}\nTổng tiền: {Total}", "Lưu dữ liệu"))
        {
            _workflow.SaveCancelled();
            return;
        }
        // With no machine or Serial chosen, 0 is sent. The expected support flag is set only for
        // the matching removal menu, and it stays null there too when no rates were built.
        var input = new AttendanceInput(_menu, _workerIds, 0, SelectedMachine?.Id ?? 0, SelectedSerial?.Id ?? 0, quantities, "", "")
        {
            ExpectedDayRemovalSupport = _menu == MenuId.DayRemoval ? _rates?.HasSupport : null,
            ExpectedNightRemovalSupport = _menu == MenuId.NightRemoval ? _rates?.HasSupport : null
        };
        _workflow.SaveStarted();
        // If SaveAsync throws, the id assigned here remains, so the next attempt sends it again.
        var result = await _service.SaveAsync(input, _saveRequestId ??= Guid.NewGuid());
        _workflow.Completed(result);
        _saveRequestId = null;
        OnAttendanceSaved(input, result, _state!);
        AcceptChanges();
    }, nameof(SaveCommand));

    /// <summary>Reloads the entry form of the confirmed workers, keeping the entered quantities.</summary>
    public override Task LoadAsync() => RunAsync(() => LoadFormAsync(_workerIds));

    protected async Task<AppState> LoadAttendanceStateAsync() => _state = await _service.LoadAsync(_menu);

    protected IEnumerable<Worker> EligibleWorkers(AppState state)
    {
        // Workers must be active, in the department's factory and working in that department.
        var part = Department(state);
        return state.Workers.Where(worker => worker.IsActive && worker.FactoryId == part.FactoryId && worker.WorksIn(part.Id));
    }

    /// <summary>Confirms the workers and builds the quantity lines: the chosen product, the Removal X1
    /// tariff product, or every product of the department.</summary>
    protected async Task LoadFormAsync(params long[] workerIds)
    {
        var state = await LoadAttendanceStateAsync();
        var part = Department(state);
        // Ids are made distinct and sorted, so [7, 3, 7] becomes [3, 7]. An id that is not among
        // the eligible workers makes the counts differ and throws.
        long[] ids = [.. workerIds.Distinct().Order()];
        var workers = EligibleWorkers(state).Where(worker => ids.Contains(worker.Id)).ToArray();
        if (workers.Length != ids.Length) throw new ValidationException("Công nhân không còn thuộc bộ phận đang chấm công.");
        var works = state.Works.Where(work => work.PartId == part.Id && work.IsActive)
            .OrderBy(work => work.OrderNumber).ThenBy(work => work.Name).ThenBy(work => work.Id).ToArray();
        // With product selection, only the selected active work is used. Otherwise, rates give the
        // single rates.First product, and without rates every active work of the department is
        // used.
        var rates = RequiresProductSelection ? null : RemovalRates.For(part, workers, works);
        Work[] products = RequiresProductSelection ? [.. works.Where(work => work.Id == SelectedProductId)]
            : rates is not null ? [rates.First] : works;
        // Both throws happen before Lines.Clear, so a failed reload leaves the earlier lines and
        // workers in place.
        if (products.Length == 0) throw new ValidationException("Sản phẩm đã chọn không còn sử dụng. Vui lòng chọn lại sản phẩm.");
        // Texts are saved by work id before the lines are rebuilt. A product that is no longer
        // listed loses its text.
        var values = Lines.ToDictionary(line => line.WorkId, line => line.NumberText);
        // Handlers come off the old lines so discarded lines stop calling OnLineChanged.
        foreach (var line in Lines) line.PropertyChanged -= OnLineChanged;
        Lines.Clear();
        foreach (var work in products)
        {
            var line = new AttendanceLine
            {
                Index = Lines.Count + 1, WorkId = work.Id, Code = work.Code, Name = work.Name, Price = work.Price,
                IsFixedProduct = products.Length == 1, NumberText = values.GetValueOrDefault(work.Id, "")
            };
            line.RemovalTariff = rates;
            line.FirstTierRemaining = RemovalRates.Threshold;
            line.PropertyChanged += OnLineChanged;
            Lines.Add(line);
        }
        // Rates, workers and the workflow change only after every line is built.
        _rates = rates;
        _workerIds = ids;
        _workflow.WorkersSelected(ids);
        AmountsChanged();
    }

    /// <summary>Clears the workers, machine, Serial and quantities after a receipt.</summary>
    protected void ResetIndividualSelection()
    {
        // SelectedProductId is not cleared here.
        foreach (var line in Lines) line.PropertyChanged -= OnLineChanged;
        Lines.Clear();
        _workerIds = [];
        _rates = null;
        SelectedMachine = null;
        SelectedSerial = null;
        AmountsChanged();
    }

    protected override AttendanceWorkflow? OwnedAttendance => _workflow;
    protected override IDisposable? BeginTrackingScope(string command) => _workflow.Enter();
    protected override Task BeforeActionAsync(string command) => _workflow.FlushAsync();
    protected override async Task AfterActionAsync(string command, string outcome)
    {
        // A failed save reports its outcome, which is the exception message or "Cancelled". The
        // workflow is flushed whatever the result.
        if (command == nameof(SaveCommand) && outcome != "Success") _workflow.Failed(outcome);
        await _workflow.FlushAsync();
    }

    /// <summary>
    /// When several active parts share the menu's code, the first in list order is used, and its
    /// factory then limits the eligible workers.
    /// </summary>
    private Part Department(AppState state) => state.Parts.FirstOrDefault(
        part => part.DepartmentCode == MenuCatalog.Get(_menu).PartCode && part.IsActive)
        ?? throw new ValidationException("Bộ phận không còn sử dụng.");

    private string Amount(Func<QuantityLine[], string> format)
    {
        try
        {
            // Lines with zero or negative numbers are left out, and _rates reprices the rest when
            // present. Invalid or overflowing input shows "—" instead of failing.
            var lines = Lines.Select(line => new QuantityLine(line.WorkId, line.Number, line.Price)).Where(line => line.Number > 0);
            return format([.. _rates?.PriceLines(lines) ?? lines]);
        }
        catch (Exception exception) when (exception is ValidationException or OverflowException) { return "—"; }
    }

    private void OnLineChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // Only quantity text edits count. Other property changes on a line neither invalidate the
        // request id nor mark the form changed.
        if (args.PropertyName != nameof(AttendanceLine.NumberText)) return;
        _saveRequestId = null;
        _workflow.InputStarted();
        Changed(nameof(HasChanges));
        AmountsChanged();
    }

    private void AmountsChanged()
    {
        Changed(nameof(Total));
        Changed(nameof(Quantity));
    }
}
