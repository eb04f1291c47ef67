/*
 * Presents one worker's month from a payroll selection and delegates printing and the additions
 * lists to the PayrollViewModel it was opened from. Every displayed figure is computed on each
 * read from the current selection. When a journal snapshot arrives, the selection is replaced with
 * the payroll's current one for the same worker, and the dependent properties are raised so that
 * bindings read them again.
 */
using CymeLio.Presentation;
using CymeLio.Wpf.Reports;

namespace CymeLio.Wpf.ViewModels;

/// <summary>One worker's month from the prepared payroll: the days, the month's additions and deductions,
/// the worker's payslip and the lists of the additions.</summary>
public sealed class MonthlyAttendanceViewModel : ViewModelBase, IPreparedReportAccess
{
    private readonly PayrollViewModel _payroll;
    /// <summary>
    /// The field is not readonly because ApplyPayrollJournalSnapshot replaces it. The command
    /// lambdas read the field when they run, so they always act on the newest selection.
    /// </summary>
    private PayrollSelection _selection;

    public MonthlyAttendanceViewModel(PayrollSelection selection, PresentationContext ui, PayrollViewModel payroll) : base(ui)
    {
        _selection = selection;
        _payroll = payroll;
        // The Detailed and DailySummary layouts print the same selection in two forms. Each
        // command passes its layout to the payroll's print.
        PrintCommand = new(() => _payroll.PrintWorkerAsync(_selection, PayrollPrintLayout.Detailed));
        PrintSummaryCommand = new(() => _payroll.PrintWorkerAsync(_selection, PayrollPrintLayout.DailySummary));
        UniformsCommand = new(() => _payroll.ShowUniformsAsync(_selection));
        PunishmentsCommand = new(() => _payroll.ShowPunishmentsAsync(_selection));
        AdvancesCommand = new(() => _payroll.ShowAdvancesAsync(_selection));
        TaxesCommand = new(() => _payroll.ShowTaxesAsync(_selection));
        SupportsCommand = new(() => _payroll.ShowSupportsAsync(_selection));
        BonusesCommand = new(() => _payroll.ShowBonusesAsync(_selection));
        RewardsCommand = new(() => _payroll.ShowRewardsAsync(_selection));
    }

    public override string Title => Worker + " · " + _selection.Month;
    /// <summary>
    /// Single() throws unless the selection holds exactly one worker, so this view needs a
    /// one-worker selection.
    /// </summary>
    public string Worker => _selection.Workers.Single().Code + " · " + _selection.Workers.Single().Name;
    public string Context => _selection.Month + " · " + _selection.FactoryName + " · " + _selection.Department;
    /// <summary>
    /// Days, Groups and Summary are recomputed through PayrollAmounts on every get, and nothing is
    /// cached here.
    /// </summary>
    public PayrollDay[] Days => PayrollAmounts.Days(_selection);
    public PayrollAmountGroup[] Groups => PayrollAmounts.Groups(_selection);
    public string Summary => PayrollAmounts.Summary(_selection, "\n");
    public string NetText => "Tiền lương: " + Display.Money(_selection.NetTotal);
    /// <summary>
    /// Print availability and captions are asked of the payroll per layout, so they follow its
    /// state and are raised again after a snapshot.
    /// </summary>
    public bool CanPrint => _payroll.CanPrintWorker(_selection, PayrollPrintLayout.Detailed);
    public bool CanPrintSummary => _payroll.CanPrintWorker(_selection, PayrollPrintLayout.DailySummary);
    public string PrintCaption => _payroll.WorkerPrintCaption(_selection, PayrollPrintLayout.Detailed, "phiếu lương");
    public string PrintSummaryCaption => _payroll.WorkerPrintCaption(_selection, PayrollPrintLayout.DailySummary, "lương tổng hợp");
    public bool CanUsePreparedData => PreparedReportAccess.Allows(
        Ui.Session, _selection.SessionId, _selection.OfflineUntil, _selection.FactoryId, _selection.DatabaseId);
    public AsyncCommand PrintCommand { get; }
    public AsyncCommand PrintSummaryCommand { get; }
    public AsyncCommand UniformsCommand { get; }
    public AsyncCommand PunishmentsCommand { get; }
    public AsyncCommand AdvancesCommand { get; }
    public AsyncCommand TaxesCommand { get; }
    public AsyncCommand SupportsCommand { get; }
    public AsyncCommand BonusesCommand { get; }
    public AsyncCommand RewardsCommand { get; }

    /// <summary>Shows the journal's new calculated and pending states of the payroll the detail was opened from.</summary>
    public void ApplyPayrollJournalSnapshot(PayrollSnapshot snapshot)
    {
        // The worker's id and the old selection are passed in to look up the matching current
        // selection from the payroll.
        _selection = _payroll.CurrentWorkerSelection(_selection.Workers.Single().Id, _selection);
        foreach (var name in new[] { nameof(Days), nameof(Groups), nameof(Summary), nameof(NetText), nameof(CanPrint),
                     nameof(CanPrintSummary), nameof(PrintCaption), nameof(PrintSummaryCaption) })
            Changed(name);
    }
}
