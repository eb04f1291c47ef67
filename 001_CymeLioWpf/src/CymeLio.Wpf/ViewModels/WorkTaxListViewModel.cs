/*
 * Lists the personal-income-tax entries of the selected worker, one row per entry, each with its
 * own delete command and a precomputed delete eligibility. Refresh re-reads the worker's current
 * selection from PayrollViewModel, rebuilds the rows and raises the dependent properties. It runs
 * on construction, after the create dialog returns, and after each delete attempt. Create checks
 * tax-add permission before opening WorkTaxEditorViewModel in the detail dialog. Delete asks for
 * confirmation, then calls ChangeTaxAsync with the entry's id.
 */
using System.Collections.ObjectModel;
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;
using CymeLio.Presentation;
using CymeLio.Wpf.Reports;
using CymeLio.Wpf.Services;

namespace CymeLio.Wpf.ViewModels;

/// <summary>
/// Index is the 1-based display position; CanDelete is fixed when Refresh builds the row.
/// </summary>
public sealed record WorkTaxRow(int Index, PayrollTax Item, AsyncCommand DeleteCommand, bool CanDelete)
{
    public string Date => ReportText.Day(Item.Date);
    public string Factory => Item.FactoryCode;
    public string Note => string.IsNullOrWhiteSpace(Item.Note) ? "—" : Item.Note;
    public string Amount => Display.Money(Item.Price);
    public string Status => Item.StatusText;
}

public sealed class WorkTaxListViewModel : ViewModelBase, IPreparedReportAccess
{
    /// <summary>
    /// Not readonly because Refresh replaces it with the latest selection for the same worker.
    /// </summary>
    private PayrollSelection _selection;
    private readonly PayrollViewModel _payroll;
    private readonly IDesktopDetailDialogs _details;
    public ObservableCollection<WorkTaxRow> Rows { get; } = [];

    public WorkTaxListViewModel(
        PayrollSelection selection,
        PresentationContext ui,
        IDesktopDetailDialogs details,
        PayrollViewModel payroll)
        : base(ui)
    {
        _selection = selection;
        _payroll = payroll;
        _details = details;
        FactoryId = selection.FactoryId;
        CreateCommand = new AsyncCommand(() => RunAsync(async () =>
        {
            var worker = _selection.Workers.Single();
            if (!_payroll.CanChangeTax(worker, Actions.Payroll.SalaryWorkTaxAdd))
                throw new PermissionException("Chưa thể tạo thuế TNCN. Kiểm tra quyền và tải lại tháng.");
            // Refresh runs only after ShowAsync completes, so the rows pick up whatever the editor
            // saved.
            await _details.ShowAsync(new WorkTaxEditorViewModel(_selection, Ui, _details, _payroll), "Thuế TNCN");
            Refresh();
        }));
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(IsBusy)) Changed(nameof(CanCreate));
        };
        Refresh();
    }

    public string CreateCaption => "Thuế TNCN";
    public string SaveCaption => "Lưu thuế TNCN";
    public string FactoryCaption => "Xưởng đóng thuế *";
    public string DateCaption => "Ngày đóng thuế *";
    public string InputNote => "Khoản thuế TNCN thuộc tháng đang mở. Tiền được trừ khi tính lương Tất cả bộ phận; tiền lương có thể âm.";
    public string Worker => $"{_selection.Workers.Single().Code} · {_selection.Workers.Single().Name}";
    public string Context => $"{_selection.Month} · {_selection.FactoryName}";
    public string TotalCaption => "Tổng tiền thuế TNCN";
    public string EmptyCaption => "Tháng này chưa có khoản thuế TNCN";
    /// <summary>
    /// Summing as decimal avoids long overflow when several large prices are added.
    /// </summary>
    public string TotalText => Display.Money(_selection.WorkTaxes.Sum(item => (decimal)item.Price));

    /// <summary>
    /// The reload warning takes precedence over the filter message, which takes precedence over the
    /// default note.
    /// </summary>
    public string DeductionNote => _payroll.UniformNeedsReload
        ? "Đang giữ danh sách trước thay đổi. Đóng cửa sổ và tải lại tháng để xác minh; chưa thể nhập hoặc in tiếp."
        : !_selection.DeductTaxes
            ? "Đang lọc bộ phận: các khoản dưới đây chưa được trừ vào phần lương này."
            : "Trừ toàn bộ tiền thuế TNCN khi tính lương tháng; tiền lương có thể âm.";

    public bool CanCreate
    {
        get
        {
            var worker = _selection.Workers.Single();
            return IsReady && _payroll.CanChangeTax(worker, Actions.Payroll.SalaryWorkTaxAdd);
        }
    }
    public bool CanUsePreparedData =>
        PreparedReportAccess.Allows(Ui.Session, _selection.SessionId, _selection.OfflineUntil, _selection.FactoryId, _selection.DatabaseId);
    public AsyncCommand CreateCommand { get; }

    private void Refresh()
    {
        // Reloaded first so the rows, total, delete rights and CanCreate all reflect the latest
        // payroll state rather than the selection passed in.
        _selection = _payroll.CurrentWorkerSelection(_selection.Workers.Single().Id, _selection);
        var deleteAllowed = _payroll.CanChangeTax(_selection.Workers.Single(), Actions.Payroll.SalaryWorkTaxDelete);
        Rows.Clear();
        // Rows.Count + 1 is evaluated before Add, so indexes run 1, 2, 3 in the order of
        // WorkTaxes.
        foreach (var item in _selection.WorkTaxes)
            Rows.Add(new WorkTaxRow(
                Rows.Count + 1,
                item,
                new AsyncCommand(() => RunAsync(() => DeleteAsync(item))),
                deleteAllowed && item.IsDone == 0 && !item.PendingCalculation
                    && Access.CanPerform(Ui.Session.User, Actions.Payroll.SalaryWorkTaxDelete,
                        CymeLio.Core.Navigation.AppPlatform.Wpf, item.FactoryId)));
        Changed(nameof(CanCreate));
        Changed(nameof(TotalText));
        Changed(nameof(DeductionNote));
    }

    private async Task DeleteAsync(PayrollTax item)
    {
        // Repeats the row's state test inside the command itself, before any dialog is shown.
        if (item.IsDone != 0 || item.PendingCalculation)
            throw new ValidationException("Khoản đã trừ hoặc đang chờ xác nhận không thể xóa.");
        var confirmed = await Ui.Dialogs.ConfirmAsync(
            "Xóa thuế TNCN",
            $"{Worker}\n{item.FactoryCode} · {ReportText.Day(item.Date)}\n{item.Note}\n{Display.Money(item.Price)}",
            "Xóa khoản thuế TNCN");
        if (!confirmed) return;
        // Refresh sits in finally so the list is rebuilt even when the delete call throws.
        try
        {
            // Sends the entry's own factory, date, price and note, plus its Id.
            await _payroll.ChangeTaxAsync(_selection, item.FactoryId, item.Date, item.Price, item.Note, item.Id);
            Success = "Đã xóa khoản thuế TNCN.";
        }
        finally { Refresh(); }
    }
}
