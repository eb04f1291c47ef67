/*
 * Lists per-department totals for a date range from ReportService and formats a grand total. Each
 * department row opens a worker-level report for that department over the same range. The range
 * defaults to today on both ends, and ApplyCommand, TodayCommand and LoadAsync all reload through
 * RefreshAsync.
 */
using System.Collections.ObjectModel;
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Navigation;
namespace CymeLio.Presentation.Modules;

public sealed class ReportsViewModel : ViewModelBase
{
    private readonly ReportService _service;
    private DateTime _from;
    private DateTime _to;
    private string _total = "0 đ";

    public ReportsViewModel(ReportService service, PresentationContext ui) : base(ui)
    {
        _service = service;
        _from = ui.Clock.Now.Date;
        _to = ui.Clock.Now.Date;
        Rows = [];
    }

    public DateTime From { get => _from; set => Set(ref _from, value); }
    public DateTime To { get => _to; set => Set(ref _to, value); }
    public string Total { get => _total; private set => Set(ref _total, value); }
    public ObservableCollection<ListRow> Rows { get; }
    public AsyncCommand ApplyCommand => Command(RefreshAsync, nameof(ApplyCommand));
    /// <summary>
    /// Both ends are set to today's date before reloading, so the range covers a single day.
    /// </summary>
    public AsyncCommand TodayCommand => Command(async () => { From = Ui.Clock.Now.Date; To = From; await RefreshAsync(); }, nameof(TodayCommand));

    public override Task LoadAsync() => RunAsync(RefreshAsync);

    private async Task RefreshAsync()
    {
        // Reset first so a failed or slow service call does not leave the previous range's rows or
        // total showing.
        Rows.Clear();
        Total = Display.Money(0);
        // DateOnly.FromDateTime drops the time of day, so only the calendar dates reach the
        // service.
        var from = DateOnly.FromDateTime(From);
        var to = DateOnly.FromDateTime(To);
        var departments = await _service.DepartmentsAsync(from, to);
        // Each row's command captures the local from and to, so it opens the range that was loaded
        // even if From or To are changed later.
        foreach (var item in departments)
            Rows.Add(new ListRow
            {
                Id = item.PartId,
                Name = item.PartName,
                Amount = Display.Money(item.Total),
                Subtitle = item.Entries + " lượt chấm · " + item.Workers + " công nhân",
                OpenCommand = Command(() => Ui.Navigation.OpenAsync(new PageRequest(PageKind.ReportWorkers, item.PartId, MenuId.Reports, CatalogKind.Worker, 0, from, to, 0)), nameof(RefreshAsync))
            });
        // The sum is taken over the raw totals and formatted once, not summed from the formatted
        // strings.
        Total = Display.Money(departments.Sum(item => item.Total));
    }
}
