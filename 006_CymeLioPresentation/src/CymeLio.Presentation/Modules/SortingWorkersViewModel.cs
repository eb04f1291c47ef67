/*
 * Loads the app state for the Sorting menu and lists the workers of the first active part whose
 * department code is "LB". RefreshAsync picks that part, keeps the active workers of the part's
 * factory who work in it, and caches them sorted. Filter then turns the cache into numbered rows
 * that match Search. Each row opens that worker's sorting attendance page. A receipt set through
 * ShowReceipt stays visible until ConfirmReceiptCommand clears it.
 */
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;

namespace CymeLio.Presentation.Modules;

public sealed class SortingWorkersViewModel(AttendanceService service, PresentationContext ui) : ViewModelBase(ui)
{
    /// <summary>
    /// Sorted cache from the last refresh, so a change to Search only re-filters and never reloads.
    /// </summary>
    private Worker[] _workers = [];
    private string _search = "";
    private SortingReceipt? _receipt;

    public IReadOnlyList<SortingWorkerRow> Rows { get; private set; } = [];

    public string Search
    {
        get => _search;
        set { if (Set(ref _search, value)) Filter(); }
    }

    public string CountText => $"{Rows.Count} công nhân";

    public bool HasReceipt => _receipt is not null;

    public SortingReceipt? Receipt
    {
        get => _receipt;
        // HasReceipt is derived from _receipt, so it is notified only when Set reports an actual
        // change.
        private set { if (Set(ref _receipt, value)) Changed(nameof(HasReceipt)); }
    }

    public void ShowReceipt(SortingReceipt receipt)
    {
        Receipt = receipt;
    }

    public AsyncCommand ConfirmReceiptCommand => ActionCommand(() => Receipt = null);

    public AsyncCommand ReloadCommand => Command(RefreshAsync);

    public override Task LoadAsync() => RunAsync(RefreshAsync);

    private async Task RefreshAsync()
    {
        AppState state = await service.LoadAsync(MenuId.Sorting);
        // The exception comes before _workers is assigned, so the previous worker list and rows
        // stay as they were.
        Part part = state.Parts.FirstOrDefault(item => item.DepartmentCode == "LB" && item.IsActive)
            ?? throw new ValidationException("Bộ phận Lựa bánh không còn sử dụng.");
        _workers = state.Workers.Where(item => item.IsActive
                && item.FactoryId == part.FactoryId
                && item.WorksIn(part.Id))
            .OrderBy(item => item.FullName, StringComparer.Create(Display.Vietnam, true))
            .ThenBy(item => item.Code)
            .ToArray();
        Filter();
    }

    private void Filter()
    {
        List<SortingWorkerRow> rows = [];
        // Search is matched against the full name and the code joined by a space, so either one
        // can be typed.
        foreach (Worker worker in _workers.Where(item => Display.Matches(item.FullName + " " + item.Code, Search)))
        {
            long id = worker.Id;
            // Numbering is 1-based over the filtered rows only; the third match gets Index 3
            // whatever its place in _workers.
            rows.Add(new SortingWorkerRow(rows.Count + 1, id, worker.Code, worker.FullName,
                Command(() => Ui.Navigation.OpenAsync(new PageRequest(PageKind.SortingAttendance, id, MenuId.Sorting)))));
        }
        // Rows is replaced by a new list, so both Rows and the count text are notified.
        Rows = rows;
        Changed(nameof(Rows));
        Changed(nameof(CountText));
    }
}

public sealed record SortingWorkerRow(int Index, long Id, string Code, string Name, AsyncCommand OpenCommand);
