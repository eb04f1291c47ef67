/*
 * Shows one worker's advances for the open payroll month and lets the user create or delete them
 * through PayrollViewModel. The selection must hold exactly one worker, or each Single call
 * throws. Refresh swaps in the payroll's current selection for that worker and rebuilds Rows. It
 * runs on construction, after the editor dialog closes and after every delete attempt. The
 * captions, total and deduction note are read from the selection and from PayrollViewModel state.
 */
using System.Collections.ObjectModel;
using CymeLio.Application.Services;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;
using CymeLio.Presentation;
using CymeLio.Wpf.Reports;
using CymeLio.Wpf.Services;

namespace CymeLio.Wpf.ViewModels;

public sealed class WorkAdvanceListViewModel : ViewModelBase, IPreparedReportAccess
{
    private PayrollSelection _selection;
    private readonly PayrollViewModel _payroll;
    private readonly IDesktopDetailDialogs _details;
    public ObservableCollection<WorkAdvanceRow> Rows { get; } = new();

    public WorkAdvanceListViewModel(PayrollSelection selection, PresentationContext ui,
        IDesktopDetailDialogs details, PayrollViewModel payroll) : base(ui)
    {
        _selection = selection;
        _payroll = payroll;
        _details = details;
        FactoryId = selection.FactoryId;
        CreateCommand = new AsyncCommand(() => RunAsync(async () =>
        {
            // Permission is checked again at run time because CanCreate may be stale when the
            // command fires.
            if (!_payroll.CanChangeAdvance(_selection.Workers.Single(), ActionPermission.CreateWorkAdvance))
                throw new PermissionException("Chưa thể tạo tạm ứng. Kiểm tra quyền và tải lại tháng.");
            await _details.ShowAsync(new WorkAdvanceEditorViewModel(_selection, Ui, _details, _payroll), "Tạm ứng");
            Refresh();
        }));
        // CanCreate is raised again whenever IsBusy changes, so bound create controls refresh.
        PropertyChanged += (_, e) => { if (e.PropertyName == nameof(IsBusy)) Changed(nameof(CanCreate)); };
        Refresh();
    }

    public string CreateCaption => "Tạm ứng";
    public string SaveCaption => "Lưu tạm ứng";
    public string FactoryCaption => "Xưởng tạm ứng *";
    public string DateCaption => "Ngày tạm ứng *";
    public string InputNote => "Khoản tạm ứng thuộc tháng đang mở. Tiền được trừ khi tính lương Tất cả bộ phận; tiền lương có thể âm.";
    public string Worker => _selection.Workers.Single().Code + " · " + _selection.Workers.Single().Name;
    public string Context => _selection.Month + " · " + _selection.FactoryName;
    public string TotalCaption => "Tổng tiền tạm ứng";
    public string EmptyCaption => "Tháng này chưa có khoản tạm ứng";
    /// <summary>
    /// The prices are summed as decimal; an empty list shows zero.
    /// </summary>
    public string TotalText => Display.Money(_selection.WorkAdvances.Sum(u => (decimal)u.Price));
    /// <summary>
    /// The reload warning takes precedence over both deduction messages.
    /// </summary>
    public string DeductionNote => _payroll.UniformNeedsReload
        ? "Đang giữ danh sách trước thay đổi. Đóng cửa sổ và tải lại tháng để xác minh; chưa thể nhập hoặc in tiếp."
        : _selection.DeductAdvances ? "Trừ toàn bộ tiền tạm ứng khi tính lương tháng; tiền lương có thể âm."
        : "Đang lọc bộ phận: các khoản dưới đây chưa được trừ vào phần lương này.";
    public bool CanCreate => IsReady
        && _payroll.CanChangeAdvance(_selection.Workers.Single(), ActionPermission.CreateWorkAdvance);

    public bool CanUsePreparedData => PreparedReportAccess.Allows(Ui.Session, _selection.SessionId,
        _selection.OfflineUntil, _selection.FactoryId, _selection.DatabaseId);

    public AsyncCommand CreateCommand { get; }

    private void Refresh()
    {
        // Replaces the selection with the payroll's latest data for the same worker id, so totals
        // and rows follow changes made elsewhere.
        _selection = _payroll.CurrentWorkerSelection(_selection.Workers.Single().Id, _selection);
        // The delete permission is evaluated once per refresh and shared by all rows.
        bool advanceWrite = _payroll.CanChangeAdvance(_selection.Workers.Single(), ActionPermission.DeleteWorkAdvance);
        Rows.Clear();
        foreach (var item in _selection.WorkAdvances)
            Rows.Add(new WorkAdvanceRow(Rows.Count + 1, item,
                new AsyncCommand(() => RunAsync(() => DeleteAsync(item))),
                advanceWrite && item.IsDone == 0 && !item.PendingCalculation && Access.CanPerform(Ui.Session.User,
                    ActionPermission.DeleteWorkAdvance, Core.Navigation.AppPlatform.Wpf, item.FactoryId)));
        Changed(nameof(CanCreate)); Changed(nameof(TotalText)); Changed(nameof(DeductionNote));
    }

    private async Task DeleteAsync(PayrollAdvance item)
    {
        // The row may be stale, so the state is checked again before the dialog opens.
        if (item.IsDone != 0 || item.PendingCalculation)
            throw new ValidationException("Khoản đã trừ hoặc đang chờ xác nhận không thể xóa.");
        if (!await Ui.Dialogs.ConfirmAsync("Xóa tạm ứng",
            Worker + "\n" + item.FactoryCode + " · " + ReportText.Day(item.Date) + "\n" + item.Note + "\n" + Display.Money((decimal)item.Price),
            "Xóa khoản tạm ứng")) return;
        try
        {
            // Passes the item's own factory, date, price, note and Id back to PayrollViewModel.
            await _payroll.ChangeAdvanceAsync(_selection, item.FactoryId, item.Date, item.Price, item.Note, item.Id);
            Success = "Đã xóa khoản tạm ứng.";
        }
        finally { Refresh(); }
    }
}

public sealed record WorkAdvanceRow(int Index, PayrollAdvance Item, AsyncCommand DeleteCommand, bool CanDelete)
{
    public string Date => ReportText.Day(Item.Date);
    public string Factory => Item.FactoryCode;
    /// <summary>
    /// A blank or whitespace note is shown as a dash.
    /// </summary>
    public string Note => string.IsNullOrWhiteSpace(Item.Note) ? "—" : Item.Note;
    public string Amount => Display.Money((decimal)Item.Price);
    public string Status => Item.StatusText;
}
