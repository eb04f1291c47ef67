/*
 * Shows the production of each product for a chosen day and factory, and exports it to Excel.
 * Opening, changing the selection and Export all go through Load. Load increments a generation
 * counter so that only the newest call updates the screen, and closing the window increments it
 * too. The session owner captured at construction is compared before and after the read, and a
 * change aborts with a message. Export first reloads the report and writes the file only if it
 * matches the report already displayed. Otherwise the user is asked to review the table first.
 */
namespace CymeLio.Wpf.Views;

using System.IO;
using System.Windows;
using CymeLio.Core.Navigation;
using CymeLio.Presentation;
using CymeLio.Presentation.Modules;
using CymeLio.Wpf.Controls;
using CymeLio.Wpf.Services;

/// <summary>Xem và xuất bảng sản lượng trong ngày.</summary>
public partial class DailyProductionWindow : DialogWindow
{
    private readonly AttendanceHistoryViewModel _model;
    /// <summary>
    /// Snapshot of the model's session identity when the window opened.
    /// </summary>
    private readonly (long? Key, Guid Department, Guid User, string Role) _owner;
    /// <summary>
    /// Report currently displayed. It is null while loading or after a failure, and it decides
    /// whether Export is enabled.
    /// </summary>
    private CymeLio.Application.Reporting.DailyProduction? _report;
    /// <summary>
    /// Incremented by each Load and by Closed. An awaited call whose captured revision no longer
    /// matches is stale.
    /// </summary>
    private int _generation;

    public DailyProductionWindow(AttendanceHistoryViewModel model, Window owner)
    {
        _model = model;
        _owner = model.ProductionOwner;
        InitializeComponent();
        Owner = owner;
        Title += " · " + MenuCatalog.Get(model.Menu).Title;
        DesktopDialogLayout.Prepare(this, 1_111, 665);
        Day.SelectedDate = model.BusinessToday;
        var factories = model.ProductionFactories();
        Factory.ItemsSource = factories;
        // Prefers the model's current factory when its id is positive and present, otherwise the
        // first option, and null when the list is empty.
        Factory.SelectedItem = factories.FirstOrDefault(f => f.Id > 0 && f.Id == model.FactoryId)
                               ?? factories.FirstOrDefault();
        Closed += (_, _) => _generation++;
    }

    private async void OnLoad(object sender, RoutedEventArgs e) => await Load(false);

    /// <summary>
    /// The IsLoaded guard ignores selection changes raised while the constructor sets the date and
    /// factory. OnLoad performs the first load.
    /// </summary>
    private async void OnSelection(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (IsLoaded)
        {
            await Load(false);
        }
    }

    private async void OnExport(object sender, RoutedEventArgs e) => await Load(true);

    private async Task Load(bool exporting)
    {
        var revision = ++_generation;
        // Kept so an export can compare the fresh report against what the user last saw.
        var previous = _report;
        Export.IsEnabled = false;
        // The old table is cleared before validating, so it is never shown beside a new selection.
        _report = null;
        Products.ItemsSource = null;
        ReportTotals.Visibility = Visibility.Collapsed;
        Summary.ToolTip = null;
        Loading.Visibility = Visibility.Collapsed;
        if (Day.SelectedDate is not { } date || Factory.SelectedItem is not PickerOption factory)
        {
            Summary.Text = "Chọn ngày và xưởng.";
            return;
        }

        Summary.Text = "";
        Loading.Visibility = Visibility.Visible;
        try
        {
            if (_owner != _model.ProductionOwner)
            {
                throw new InvalidOperationException("Phiên làm việc đã thay đổi.");
            }
            var report = await _model.ReadProductionAsync(factory.Id, DateOnly.FromDateTime(date));
            // A newer load or a closed window owns the screen now, so this result is discarded
            // silently.
            if (revision != _generation || !IsVisible)
            {
                return;
            }
            Loading.Visibility = Visibility.Collapsed;
            // The session may have changed during the await, so it is checked again before
            // anything is shown.
            if (_owner != _model.ProductionOwner)
            {
                throw new InvalidOperationException("Phiên làm việc đã thay đổi.");
            }
            // Row numbers are 1-based, for example the third product gets No 3.
            Products.ItemsSource = report.Products.Select((p, i) => new
            {
                No = i + 1,
                p.Code,
                Product = report.ProductName(p),
                Output = (Display.Quantity(p.Quantity) + " " + p.Unit).Trim(),
                Amount = Display.Money(p.Amount)
            }).ToArray();
            _report = report;
            ReportTotals.DataContext = report;
            TotalAmount.Text = Display.Money(report.Total);
            ReportTotals.Visibility = Visibility.Visible;
            Summary.Text = report.Products.Length == 0 ? "Chưa có sản phẩm được chấm trong ngày." : "";
            // An ordinary load, or an export with no earlier report, ends after displaying the
            // data.
            if (!exporting || previous is null)
            {
                return;
            }
            // The worker and operator values and every product element are compared. Any
            // difference blocks the export, so the file never contains figures the user has not
            // seen.
            if (previous.Workers != report.Workers || previous.Operators != report.Operators
                || !previous.Products.AsSpan().SequenceEqual(report.Products))
            {
                Summary.Text = "Sản lượng đã thay đổi. Kiểm tra bảng rồi bấm Xuất Excel.";
                return;
            }
            var path = await _model.ExportProductionAsync(report);
            // The same staleness and session checks repeat after the export await, before the
            // saved path is reported.
            if (revision != _generation || !IsVisible || _owner != _model.ProductionOwner)
            {
                return;
            }
            Summary.Text = "Đã xuất Excel: " + Path.GetFileName(path);
            Summary.ToolTip = path;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Only the newest load may show its error. Messages from stale loads are dropped.
            if (revision == _generation)
            {
                Summary.Text = exception.Message;
            }
        }
        finally
        {
            // Only the newest load restores the spinner and the Export button, which is enabled
            // just when a report is displayed.
            if (revision == _generation)
            {
                Loading.Visibility = Visibility.Collapsed;
                Export.IsEnabled = _report is not null;
            }
        }
    }
}
