/*
 * Drives one worker's sorting-attendance entry. Loading refreshes state from the attendance
 * service, checks that the worker still belongs to the active part with department code "LB", and
 * pre-fills product lines from the worker's saved recent-product list. Users pick products through
 * the injected picker and type quantities per line, and totals recalculate on every edit. Saving
 * re-validates against fresh data, asks for confirmation, stores the quantities, and passes a
 * receipt to the showReceipt callback. The shared AttendanceWorkflow records each step and is
 * flushed around every command.
 */
using System.Collections.ObjectModel;
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;

namespace CymeLio.Presentation.Modules;

/// <summary>
/// pickProducts returns false when the picker is dismissed. showReceipt receives the receipt after
/// a successful save.
/// </summary>
public sealed class SortingAttendanceViewModel(
    long workerId, AttendanceService service, PresentationContext ui,
    Func<StandardSortingProductPickerViewModel, Task<bool>> pickProducts,
    Action<SortingReceipt> showReceipt) : ViewModelBase(ui)
{
    private long _workerId = workerId;
    private AttendanceService _service = service;
    private Func<StandardSortingProductPickerViewModel, Task<bool>> _pickProducts = pickProducts;
    private Action<SortingReceipt> _showReceipt = showReceipt;
    private readonly AttendanceWorkflow _workflow = new(ui.Session, ui.Audit, ui.Clock, ui.Device, MenuId.Sorting);
    /// <summary>
    /// Holds the active works of the part, ordered by OrderNumber, then Name, then Id. Every
    /// RefreshAsync replaces this array, and SetProducts looks ids up in it.
    /// </summary>
    private Work[] _works = [];
    /// <summary>
    /// Work ids ordered most recent first. Edits and new picks go to the front, and the list is
    /// sent with the save as SortingWorkIds.
    /// </summary>
    private readonly List<long> _recentEdits = [];
    /// <summary>
    /// _loaded makes LoadAsync run once; _receiptDelivered blocks any further save once the receipt
    /// has been handed over.
    /// </summary>
    private bool _loaded, _receiptDelivered;
    /// <summary>
    /// Non-null after a successful save, so later clicks can only re-deliver this receipt and never
    /// save again.
    /// </summary>
    private SortingReceipt? _savedReceipt;
    private string _workerName = "";
    private string _workerCode = "";
    private string _total = "0 đ";
    private string _quantity = "0,00";
    private bool _canCreate;

    protected override AttendanceWorkflow OwnedAttendance => _workflow;

    public string WorkerName { get => _workerName; private set => Set(ref _workerName, value); }
    public string WorkerCode { get => _workerCode; private set => Set(ref _workerCode, value); }
    public string Today => Ui.Clock.Now.ToString("dd/MM/yyyy", Display.Vietnam);
    public string Total { get => _total; private set => Set(ref _total, value); }
    public string Quantity { get => _quantity; private set => Set(ref _quantity, value); }
    public bool CanCreate { get => _canCreate; private set => Set(ref _canCreate, value); }
    public bool HasNoProducts => Lines.Count == 0;
    public ObservableCollection<SortingLine> Lines { get; } = [];

    public override async Task LoadAsync()
    {
        await RunAsync(async () =>
        {
            if (_loaded) return;
            var current = await RefreshAsync();
            var availableIds = _works.Select(work => work.Id).ToHashSet();
            // Keeps only remembered ids that are still active works, up to RecentLimit, and passes
            // no values, so every quantity starts blank.
            SetProducts(SortingPreferences.Read(current.Note3).Where(availableIds.Contains).Take(SortingPreferences.RecentLimit), new Dictionary<long, string>());
            TrackEdits(() => string.Join("\n", Lines.Select(line => $"{line.WorkId}:{line.NumberText}")),
                _ =>
                {
                    foreach (var line in Lines) line.PropertyChanged -= OnLineChanged;
                    Lines.Clear(); Changed(nameof(HasNoProducts)); Recalculate();
                });
            // Records the selected worker and flushes before the view counts as loaded.
            _workflow.WorkersSelected([_workerId]);
            await _workflow.FlushAsync();
            _loaded = true;
        });
    }

    private async Task<Worker> RefreshAsync()
    {
        var state = await _service.LoadAsync(MenuId.Sorting);
        var part = state.Parts.FirstOrDefault(item => item.DepartmentCode == "LB" && item.IsActive)
            ?? throw new ValidationException("Bộ phận Lựa bánh không còn sử dụng.");
        var worker = state.Workers.FirstOrDefault(item => item.Id == _workerId && item.IsActive);
        // The worker must be active, work in the part and belong to the same factory as the part,
        // or loading and saving stop.
        if (worker is null || !worker.WorksIn(part.Id) || worker.FactoryId != part.FactoryId) throw new ValidationException("Công nhân không còn thuộc bộ phận Lựa bánh.");
        WorkerName = worker.FullName; WorkerCode = worker.Code;
        var user = state.Users.FirstOrDefault(item => item.Id == Ui.Session.User?.Id);
        // Permission is re-evaluated on every refresh against the current user record.
        CanCreate = Access.CanPerform(user, PermissionCatalog.AttendanceCreate(Ui.Session.Platform), Ui.Session.Platform);
        _works = state.Works.Where(item => item.PartId == part.Id && item.IsActive)
            .OrderBy(item => item.OrderNumber).ThenBy(item => item.Name).ThenBy(item => item.Id).ToArray();
        return worker;
    }

    public AsyncCommand ProductsCommand => Command(async () =>
    {
        if (_savedReceipt is not null || !_loaded) return;
        // Refreshes first so the picker lists only currently active works with current prices.
        await RefreshAsync();
        var selected = Lines.Select(item => item.WorkId).ToHashSet();
        var picker = new StandardSortingProductPickerViewModel(_works.Select(item =>
            new StandardSortingProductChoice(item.Id, item.Name, item.Code, item.Price, selected.Contains(item.Id))));
        if (!await _pickProducts(picker)) return;
        var ids = picker.SelectedIds;
        // Asks for confirmation only when a deselected line already holds non-blank text.
        if (Lines.Any(line => !ids.Contains(line.WorkId) && !string.IsNullOrWhiteSpace(line.NumberText)) &&
            !await Ui.Dialogs.ConfirmAsync("Bỏ sản phẩm đã nhập", "Số lượng đã nhập của sản phẩm bỏ chọn sẽ bị xóa. Bạn có muốn tiếp tục?", "Bỏ sản phẩm")) return;
        // Keeps the existing order for kept lines and appends new picks; for example, lines
        // [5,7,9] and picked ids 9,3,5 give 5,9,9,3,5, which SetProducts reduces to 5,9,3.
        var preservedOrder = Lines.Select(line => line.WorkId).Intersect(ids);
        SetProducts(preservedOrder.Concat(ids), Lines.ToDictionary(item => item.WorkId, item => item.NumberText));
        _recentEdits.RemoveAll(id => !ids.Contains(id));
        // Only works not selected before this pick go to the front of the recent list.
        _recentEdits.InsertRange(0, picker.NewestSelections.Where(id => !selected.Contains(id)));
        _workflow.InputStarted(); Changed(nameof(HasChanges));
    }, nameof(ProductsCommand));

    public AsyncCommand SaveCommand => Command(async () =>
    {
        if (!_loaded || _receiptDelivered) return;
        if (_savedReceipt is { } saved) { await ReturnToWorkersAsync(saved); return; }
        _workflow.SaveClicked();
        // Texts are captured before the refresh so the lines can be rebuilt with current prices
        // while keeping what was typed.
        var values = Lines.ToDictionary(item => item.WorkId, item => item.NumberText);
        await RefreshAsync();
        if (!CanCreate) throw new PermissionException("Bạn không có quyền tạo chấm công.");
        // This check must come before SetProducts, whose dictionary lookup throws for ids no
        // longer in _works.
        if (Lines.Any(line => !_works.Any(work => work.Id == line.WorkId))) throw new ValidationException("Có sản phẩm đã ngừng sử dụng. Vui lòng chọn lại sản phẩm.");
        SetProducts(values.Keys, values);
        // Only positive quantities count. Invalid text makes Number throw ValidationException,
        // which aborts the save.
        var calculation = AttendanceCalculator.Calculate(
            Lines.Select(line => new QuantityLine(line.WorkId, line.Number, line.Price)).Where(line => line.Number > 0).ToArray(), 1);
        var confirmText = WorkerName + " · " + WorkerCode + "\nLựa bánh\nTổng số lượng: " + Display.Quantity(calculation.Quantity) + "\nTổng tiền: " + Display.Money(calculation.Total);
        if (!await Ui.Dialogs.ConfirmAsync("Xác nhận lưu chấm công", confirmText, "Lưu dữ liệu")) { _workflow.SaveCancelled(); return; }
        var quantities = Lines.Where(line => line.Number > 0).Select(line => new AttendanceQuantity(line.WorkId, line.Number)).ToArray();
        // Union keeps the recent-edit order first, then adds saved work ids that are not already
        // listed, without duplicates.
        var input = new AttendanceInput(MenuId.Sorting, [_workerId], 0, 0, 0, quantities, "", "") { SortingWorkIds = [.. _recentEdits.Union(quantities.Select(line => line.WorkId))] };
        _workflow.SaveStarted();
        var result = await _service.SaveAsync(input);
        _workflow.Completed(result);
        var receiptLines = result.Lines.Select((line, index) => new SortingReceiptLine(index + 1, line.Code, line.Name, line.Number, line.Price)).ToArray();
        // The Id reads "Phiếu #" followed by each saved record id through Display.Identifier,
        // joined with ", #".
        _savedReceipt = new(WorkerName, WorkerCode, Today, "Phiếu #" + string.Join(", #", result.WorkDataIds.Select(Display.Identifier)),
            receiptLines, Display.Money(result.Total), Display.Quantity(result.Lines.Sum(line => line.Number)));
        await ReturnToWorkersAsync(_savedReceipt);
    }, nameof(SaveCommand));

    private async Task ReturnToWorkersAsync(SortingReceipt receipt)
    {
        // The delivered flag is set only after CompleteEditAsync succeeds. If it throws, the
        // stored receipt stays and the next save click retries delivery.
        await CompleteEditAsync();
        _receiptDelivered = true;
        _showReceipt(receipt);
    }
    protected override IDisposable? BeginTrackingScope(string? command) => _workflow.Enter();
    protected override Task BeforeActionAsync(string command) => _workflow.FlushAsync();
    protected override async Task AfterActionAsync(string command, string outcome)
    {
        // A failure is logged only for a save that produced no receipt and whose outcome was not
        // "Success".
        if (command == nameof(SaveCommand) && _savedReceipt is null && outcome != "Success") _workflow.Failed(outcome);
        await _workflow.FlushAsync();
    }
    private void SetProducts(IEnumerable<long> ids, IReadOnlyDictionary<long, string> values)
    {
        var worksById = _works.ToDictionary(work => work.Id);
        // Duplicate ids collapse to their first position. Every id must exist in the current
        // _works, so callers filter ids first.
        var works = ids.Distinct().Select(id => worksById[id]).ToArray();
        foreach (var oldLine in Lines) oldLine.PropertyChanged -= OnLineChanged;
        Lines.Clear();
        foreach (var work in works)
        {
            // Index is the 1-based display position, and the typed text is restored by work id or
            // left blank.
            var line = new SortingLine(Lines.Count + 1, work.Id, work.Code, work.Name, work.Price)
            { NumberText = values.GetValueOrDefault(work.Id, "") };
            line.PropertyChanged += OnLineChanged; Lines.Add(line);
        }
        Changed(nameof(HasNoProducts)); Recalculate();
    }

    private void OnLineChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (args.PropertyName != nameof(SortingLine.NumberText)) return;
        // Moves the edited work to the front; for example, [3,7,9] with an edit on 9 becomes
        // [9,3,7].
        if (sender is SortingLine line) { _recentEdits.Remove(line.WorkId); _recentEdits.Insert(0, line.WorkId); }
        _workflow.InputStarted(); Changed(nameof(HasChanges)); Recalculate();
    }
    private void Recalculate()
    {
        try
        {
            var lines = Lines.Select(line => new QuantityLine(line.WorkId, line.Number, line.Price)).Where(line => line.Number > 0).ToArray();
            Quantity = Display.Quantity(lines.Sum(line => line.Number));
            // With no positive lines the total is Display.Money(0m), and the calculator is
            // skipped.
            Total = lines.Length == 0 ? Display.Money(0m) : Display.Money(AttendanceCalculator.Calculate(lines, 1).Total);
        }
        catch (Exception exception) when (exception is ValidationException or OverflowException) { Total = "—"; Quantity = "—"; }
    }
}
public sealed class SortingLine(int index, long workId, string code, string name, decimal price) : ObservableObject
{
    public int Index => index;
    public long WorkId => workId;
    public string Code => code;
    public string DisplayCode => StandardSortingProductChoice.FormatCode(Code);
    public string Name => name;
    public decimal Price => price;
    public string PriceText => Display.Rate(price);
    private string _numberText = "";
    /// <summary>
    /// Error and HasError are re-announced only when the text actually changes.
    /// </summary>
    public string NumberText { get => _numberText; set { if (Set(ref _numberText, value)) { Changed(nameof(Error)); Changed(nameof(HasError)); } } }
    /// <summary>
    /// Accepts digits with an optional "." or "," and up to two decimals; "12,5" and "" pass, while
    /// "1.234" and "-1" fail. Null counts as empty.
    /// </summary>
    public static bool FitsInput(string text) => System.Text.RegularExpressions.Regex.IsMatch(text ?? "", @"\A[0-9]*([.,][0-9]{0,2})?\z");
    public decimal Number
    {
        get
        {
            if (!FitsInput(NumberText)) throw new ValidationException("Nhập số lượng không âm, tối đa 2 chữ số thập phân.");
            return Quantities.Parse(NumberText);
        }
    }
    /// <summary>
    /// Only ValidationException becomes a message; any other exception from Number propagates.
    /// </summary>
    public string Error { get { try { _ = Number; return ""; } catch (ValidationException exception) { return exception.Message; } } }
    public bool HasError => Error.Length > 0;
}
/// <summary>
/// All values are already formatted text, ready to display on the receipt.
/// </summary>
public sealed record SortingReceipt(string WorkerName, string WorkerCode, string Date, string Id,
    IReadOnlyList<SortingReceiptLine> Products, string Total, string Quantity);
