/*
 * Runs a two-phase attendance flow: pick workers from a searchable list, confirm them, then show a
 * receipt once the attendance is saved. ReloadWorkersAsync builds the rows from the base class's
 * attendance state. Toggling a row edits the shared _selected id set and confirms automatically
 * when the selection cap is reached. Confirmation loads the base form and ends picking.
 * OnAttendanceSaved builds the receipt and resets everything for the next round, and LoadAsync
 * chooses which phase to resume.
 */
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Navigation;
using CymeLio.Core.Models;

namespace CymeLio.Presentation.Modules.Removal;

/// <summary>
/// Index is the 1-based position in the sorted worker list, not in the filtered view. IsSelected is
/// only written by the owning view model from its id set.
/// </summary>
public sealed class RemovalWorkerRow(int index, long id, string code, string name, AsyncCommand toggleCommand) : ObservableObject
{
    private bool _isSelected;
    public int Index { get; } = index;
    public long Id { get; } = id;
    public string Code { get; } = code;
    public string Name { get; } = name;
    public AsyncCommand ToggleCommand { get; } = toggleCommand;
    public bool IsSelected { get => _isSelected; internal set => Set(ref _isSelected, value); }
}
public sealed record ConfirmedRemovalWorker(int Index, string Code, string Name);
public sealed record RemovalReceipt(IReadOnlyList<ConfirmedRemovalWorker> Workers, IReadOnlyList<SortingReceiptLine> Products, string Total, string Quantity);

public class RemovalAttendanceViewModel : AttendanceViewModel
{
    private RemovalReceipt? _receipt;

    /// <summary>
    /// Full eligible list in display order; Rows is the filtered subset of these same row objects.
    /// </summary>
    private RemovalWorkerRow[] _workers = [];
    /// <summary>
    /// Holds selected worker ids, so a selection survives filtering and reloads.
    /// </summary>
    private readonly HashSet<long> _selected = [];
    private bool _isPickingWorkers = true;
    public IReadOnlyList<RemovalWorkerRow> Rows { get; private set; } = [];
    public IReadOnlyList<ConfirmedRemovalWorker> ConfirmedWorkers { get; private set; } = [];
    public RemovalAttendanceViewModel(CymeLio.Core.Navigation.MenuId menu, AttendanceService service,
    PresentationContext ui) : base(menu, service, ui)
    {
    }
    protected override bool RequiresConfirmedWorkers => true;
    public bool IsPickingWorkers { get => _isPickingWorkers; private set => Set(ref _isPickingWorkers, value); }
    private string _search = "";
    /// <summary>
    /// Re-filters only when the value actually changes.
    /// </summary>
    public string Search { get => _search; set { if (Set(ref _search, value)) Filter(); } }
    public string CountText => $"{Rows.Count} công nhân";
    public string SelectionText => $"Đã chọn {_selected.Count}/{MaximumPeople} công nhân";
    public bool CanConfirm => _selected.Count > 0;
    public AsyncCommand ConfirmWorkersCommand => Command(ConfirmWorkersAsync);
    public AsyncCommand ReloadCommand => Command(ReloadWorkersAsync);
    public bool HasReceipt => Receipt is not null;

    public RemovalReceipt? Receipt { get => _receipt; private set { if (Set(ref _receipt, value)) Changed(nameof(HasReceipt)); } }
    /// <summary>
    /// A pending receipt blocks reloading. After workers are confirmed, the base form loads.
    /// Otherwise the worker list is rebuilt.
    /// </summary>
    public override Task LoadAsync() => HasReceipt ? Task.CompletedTask : !IsPickingWorkers ? base.LoadAsync() : RunAsync(ReloadWorkersAsync);
    /// <summary>
    /// Dropping the receipt returns to picking, since OnAttendanceSaved already set
    /// IsPickingWorkers back to true.
    /// </summary>
    public AsyncCommand ConfirmReceiptCommand => Command(async () =>
    {
        if (!HasReceipt) return;
        Receipt = null;
        await ReloadWorkersAsync();
    });
    protected override void OnAttendanceSaved(AttendanceInput input, AttendanceResult result, AppState _)
    {
        // Receipt lines are numbered from 1 in result order. The quantity is the sum of every
        // line's Number, so lines of 2 and 3 show 5.
        var products = result.Lines
            .Select((line, index) => new SortingReceiptLine(index + 1, line.Code, line.Name, line.Number, line.Price))
            .ToArray();
        // ConfirmedWorkers is captured here, before it is cleared below.
        Receipt = new RemovalReceipt(ConfirmedWorkers, products, Display.Money(result.Total), Display.Quantity(result.Lines.Sum(line => line.Number)));
        ResetIndividualSelection();
        ConfirmedWorkers = [];
        Changed(nameof(ConfirmedWorkers));
        _selected.Clear();
        UpdateSelection();
        // Clearing the search re-filters only if it held text.
        Search = "";
        IsPickingWorkers = true;
    }

    private async Task ReloadWorkersAsync()
    {
        var state = await LoadAttendanceStateAsync();
        // Sorts by name with a case-insensitive comparer for the Vietnam culture, breaking ties by
        // code. The third row after sorting gets Index 3.
        _workers = EligibleWorkers(state)
            .OrderBy(w => w.FullName, StringComparer.Create(Display.Vietnam, true))
            .ThenBy(w => w.Code)
            .Select((w, index) => new RemovalWorkerRow(
                index + 1,
                w.Id,
                w.Code,
                w.FullName,
                Command(() => ToggleAsync(w.Id), "WorkersCommand")))
            .ToArray();
        // Drops selected ids that are no longer eligible after the reload.
        _selected.IntersectWith(_workers.Select(w => w.Id));
        UpdateSelection();
        Filter();
    }

    private void Filter()
    {
        // The search runs against name and code joined by a space, so either one can match.
        Rows = _workers.Where(w => Display.Matches(w.Name + " " + w.Code, Search)).ToArray();
        Changed(nameof(Rows)); Changed(nameof(CountText));
    }

    private async Task ToggleAsync(long id)
    {
        if (!IsPickingWorkers || HasReceipt) return;
        // A failed Remove means the id was not selected, so it is added only while under the cap.
        // A click past the cap is ignored.
        if (!_selected.Remove(id) && _selected.Count < MaximumPeople) _selected.Add(id);
        UpdateSelection();
        // Reaching the cap skips the manual confirm button.
        if (_selected.Count == MaximumPeople)
            await ConfirmWorkersAsync();
    }

    private async Task ConfirmWorkersAsync()
    {
        if (!IsPickingWorkers || HasReceipt || !CanConfirm) return;
        // Workers keep the sorted list order, not the order they were clicked.
        var workers = _workers.Where(w => _selected.Contains(w.Id)).ToArray();
        var names = string.Join("\n", workers.Select(w => $"{w.Name} · {w.Code}"));
        var confirmed = await Ui.Dialogs.ConfirmAttendanceWorkersAsync(
            $"Tạo chấm công {Title} cho {workers.Length} công nhân sau?\n\n{names}");
        if (confirmed)
        {
            await LoadFormAsync([.. workers.Select(w => w.Id)]);
            ConfirmedWorkers = [.. workers.Select((w, i) => new ConfirmedRemovalWorker(i + 1, w.Code, w.Name))];
            Changed(nameof(ConfirmedWorkers));
            IsPickingWorkers = false;
        }
        else OwnedAttendance?.CancelEmptySelection();
        // The selection is cleared whether or not the dialog was accepted.
        _selected.Clear();
        UpdateSelection();
    }

    private void UpdateSelection()
    {
        foreach (var row in _workers) row.IsSelected = _selected.Contains(row.Id);
        Changed(nameof(SelectionText)); Changed(nameof(CanConfirm));
    }
}
