/*
 * View models for a single worker's monthly reward and support entries in the payroll screen. Each
 * list model takes a selection, rebuilds it from the payroll model on every refresh, and fills
 * numbered rows whose delete command asks for confirmation and then calls the payroll change
 * method with the entry's own Id. The create command checks permission, opens the editor dialog,
 * awaits it and refreshes afterwards. The editor validates the factory, a date inside the open
 * month and a positive whole-number amount, then submits once with Id 0.
 */
using System.Collections.ObjectModel;
using System.Globalization;

using CymeLio.Application.Services;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;
using CymeLio.Presentation;
using CymeLio.Wpf.Reports;
using CymeLio.Wpf.Services;

namespace CymeLio.Wpf.ViewModels;

/// <summary>
/// Every member that reads Workers.Single() throws unless the selection holds exactly one worker.
/// </summary>
public sealed class WorkRewardListViewModel : ViewModelBase, IPreparedReportAccess
{
    private PayrollSelection _selection;
    private readonly PayrollViewModel _payroll;
    private readonly IDesktopDetailDialogs _details;
    public ObservableCollection<WorkRewardRow> Rows { get; } = new();

    public WorkRewardListViewModel(
        PayrollSelection selection,
        PresentationContext ui,
        IDesktopDetailDialogs details,
        PayrollViewModel payroll) : base(ui)
    {
        _selection = selection; _payroll = payroll; _details = details;
        FactoryId = selection.FactoryId;
        // The permission is checked again when the command runs, not only through CanCreate,
        // because the state may have changed since the button was enabled.
        CreateCommand = new AsyncCommand(() => RunAsync(async () =>
        {
            if (!_payroll.CanChangeReward(_selection.Workers.Single(), ActionPermission.CreateWorkReward))
            {
                throw new PermissionException(
                    "Chưa thể tạo tiền thưởng. Kiểm tra quyền và tải lại tháng.");
            }
            await _details.ShowAsync(new WorkRewardEditorViewModel(
                _selection, Ui, _details, _payroll), "Tiền thưởng");
            // Runs after the dialog closes, whether or not anything was saved, so the rows reflect
            // whatever the payroll model now holds.
            Refresh();
        }));
        // CanCreate depends on IsReady, so bindings must re-read it whenever the busy state flips.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(IsBusy)) Changed(nameof(CanCreate));
        };
        Refresh();
    }
    public string CreateCaption => "Thưởng";
    public string SaveCaption => "Lưu tiền thưởng";
    public string FactoryCaption => "Xưởng thưởng *";
    public string DateCaption => "Ngày thưởng *";
    public string InputNote =>
        "Khoản thưởng thuộc tháng đang mở. Tiền được cộng khi tính lương Tất cả bộ phận.";
    public string Worker => _selection.Workers.Single().Code + " · " + _selection.Workers.Single().Name;
    public string Context => _selection.Month + " · " + _selection.FactoryName;
    public string TotalCaption => "Tổng tiền thưởng";
    public string EmptyCaption => "Tháng này chưa có khoản thưởng";
    /// <summary>
    /// Each Price is converted to decimal before summing, so the addition is done in decimal rather
    /// than in the price's own type.
    /// </summary>
    public string TotalText => Display.Money(_selection.WorkRewards.Sum(u => (decimal)u.Price));
    /// <summary>
    /// Shows one of three texts: a reload warning takes priority; otherwise it says whether rewards
    /// are counted in the pay or excluded by a department filter.
    /// </summary>
    public string DeductionNote => _payroll.UniformNeedsReload
        ? "Đang giữ danh sách trước thay đổi. Đóng cửa sổ và tải lại tháng để xác minh; chưa thể nhập hoặc in tiếp."
        : _selection.ApplyRewards
            ? "Cộng toàn bộ tiền thưởng khi tính lương tháng."
            : "Đang lọc bộ phận: các khoản dưới đây chưa được cộng vào phần lương này.";
    public bool CanCreate => IsReady && _payroll.CanChangeReward(
        _selection.Workers.Single(), ActionPermission.CreateWorkReward);
    public bool CanUsePreparedData => PreparedReportAccess.Allows(
        Ui.Session, _selection.SessionId, _selection.OfflineUntil,
        _selection.FactoryId, _selection.DatabaseId);
    public AsyncCommand CreateCommand { get; }

    /// <summary>
    /// Replaces the stored selection with the payroll model's current one for the same worker, so
    /// rows and totals follow the latest data after a create or delete.
    /// </summary>
    private void Refresh()
    {
        _selection = _payroll.CurrentWorkerSelection(_selection.Workers.Single().Id, _selection);
        bool editable = _payroll.CanChangeReward(
            _selection.Workers.Single(), ActionPermission.DeleteWorkReward);
        Rows.Clear();
        foreach (PayrollReward item in _selection.WorkRewards)
        {
            // Row numbers start at 1 because the collection was just cleared. Delete is enabled
            // only when the worker-level delete right holds, the entry is not done (IsDone 0), not
            // pending calculation, and the user may delete in that entry's own factory.
            Rows.Add(new(Rows.Count + 1, item, new(() =>
                RunAsync(() => DeleteAsync(item))),
                editable && item.IsDone == 0 && !item.PendingCalculation &&
                Access.CanPerform(Ui.Session.User, ActionPermission.DeleteWorkReward,
                    AppPlatform.Wpf, item.FactoryId)));
        }
        // Rows change without these properties changing, so they are raised by hand.
        Changed(nameof(CanCreate));
        Changed(nameof(TotalText));
        Changed(nameof(DeductionNote));
    }

    private async Task DeleteAsync(PayrollReward item)
    {
        // Repeats the row's enablement conditions, since the command can still be invoked when
        // they no longer hold.
        if (item.IsDone != 0 || item.PendingCalculation)
        {
            throw new ValidationException(
                "Khoản đã tính hoặc đang chờ xác nhận không thể xóa.");
        }
        if (!await Ui.Dialogs.ConfirmAsync(
            "Xóa tiền thưởng",
            Worker + "\n" + item.FactoryCode + " · " + ReportText.Day(item.Date) +
            "\n" + item.Note + "\n" + Display.Money(item.Price),
            "Xóa khoản thưởng"))
        {
            return;
        }
        try
        {
            // The same change method serves create and delete: the editor passes Id 0, while this
            // passes the existing entry's Id with its current values.
            await _payroll.ChangeRewardAsync(
                _selection, item.FactoryId, item.Date, item.Price,
                item.Note, item.Id);
            Success = "Đã xóa khoản thưởng.";
        }
        finally { Refresh(); }
    }
}

public sealed class WorkRewardEditorViewModel : ViewModelBase
{
    private readonly PayrollSelection _selection;
    private readonly PayrollViewModel _payroll;
    private readonly IDesktopDetailDialogs _details;
    private DateTime? _date;
    private PickerOption? _purchaseFactory;
    /// <summary>
    /// Set just before submitting and never cleared, so a second save is refused even after a
    /// failure; the user must close the dialog and reload.
    /// </summary>
    private bool _submitted;
    private string _note = "";
    private string _price = "";
    public ObservableCollection<PickerOption> PurchaseFactories { get; } = new();

    public WorkRewardEditorViewModel(
        PayrollSelection selection,
        PresentationContext ui,
        IDesktopDetailDialogs details,
        PayrollViewModel payroll) : base(ui)
    {
        _selection = selection; _payroll = payroll; _details = details;
        FactoryId = selection.FactoryId;
        DateTime today = ui.Clock.Now.Date;
        // Defaults to today when today lies inside the payroll month, otherwise to its first day;
        // for example, with a March month and today being 10 April, the date starts at 1 March.
        _date = today >= MonthStart && today <= MonthEnd ? today : MonthStart;
        // Only factories of this worker where the user holds the create right are offered; the
        // first is preselected, and when none qualify CanSave stays false.
        foreach (var factoryId in selection.Workers.Single().FactoryIds.Where(f =>
            Access.CanPerform(ui.Session.User, ActionPermission.CreateWorkReward,
                AppPlatform.Wpf, f)))
        {
            PurchaseFactories.Add(new(factoryId, "Xưởng " + factoryId));
        }
        _purchaseFactory = PurchaseFactories.FirstOrDefault();
        SaveCommand = new AsyncCommand(() => RunAsync(SaveAsync));
        // The first lambda reads the four edited fields as a tuple and the second writes a saved
        // tuple back, so edits can be compared with and restored to their original values.
        TrackEdits(() => (PurchaseDate, Note, Price, PurchaseFactory),
            original => (PurchaseDate, Note, Price, PurchaseFactory) = original);
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(IsBusy)) Changed(nameof(CanSave));
        };
    }
    public string CreateCaption => "Thưởng";
    public string SaveCaption => "Lưu tiền thưởng";
    public string FactoryCaption => "Xưởng thưởng *";
    public string DateCaption => "Ngày thưởng *";
    public string InputNote =>
        "Khoản thưởng thuộc tháng đang mở. Tiền được cộng khi tính lương Tất cả bộ phận.";
    public string Worker => _selection.Workers.Single().Code + " · " + _selection.Workers.Single().Name;
    public string MonthText => _selection.Month.ToString();
    public DateTime MonthStart => _selection.Month.Start.ToDateTime(TimeOnly.MinValue);
    /// <summary>
    /// EndExclusive is the day after the month, so one day is subtracted; an exclusive end of 1
    /// April gives a last day of 31 March.
    /// </summary>
    public DateTime MonthEnd => _selection.Month.EndExclusive.AddDays(-1)
        .ToDateTime(TimeOnly.MinValue);
    public PickerOption? PurchaseFactory { get => _purchaseFactory; set
        { if (Set(ref _purchaseFactory, value)) Changed(nameof(HasChanges)); } }
    /// <summary>
    /// Stores only the date part, so a picker value carrying a time still compares correctly
    /// against the month bounds.
    /// </summary>
    public DateTime? PurchaseDate { get => _date; set
        { if (Set(ref _date, value?.Date)) Changed(nameof(HasChanges)); } }
    public string Note { get => _note; set
        { if (Set(ref _note, value)) Changed(nameof(HasChanges)); } }
    public string Price { get => _price; set
        { if (Set(ref _price, value)) { Changed(nameof(HasChanges)); Changed(nameof(AmountText)); } } }
    /// <summary>
    /// NumberStyles.None accepts digits only, with no sign and no separators: "250000" shows a
    /// formatted amount, while "250.000", "-5" and "0" show a dash.
    /// </summary>
    public string AmountText => long.TryParse(Price.Trim(), NumberStyles.None,
        CultureInfo.InvariantCulture, out long amount) && amount > 0
            ? Display.Money(amount) : "—";
    public bool CanSave => IsReady && !_submitted && PurchaseFactories.Count > 0 &&
        _payroll.CanChangeReward(_selection.Workers.Single(),
            ActionPermission.CreateWorkReward);
    public AsyncCommand SaveCommand { get; }

    private async Task SaveAsync()
    {
        if (_submitted)
        {
            throw new ValidationException(
                "Yêu cầu đã được gửi. Đóng cửa sổ và tải lại tháng để xác minh kết quả.");
        }
        // Checks run in order: factory and date inside the month, then the amount, then the note
        // length; the first failure throws and nothing is submitted.
        if (PurchaseFactory is null || PurchaseDate is not { } effective ||
            effective < MonthStart || effective > MonthEnd)
        {
            throw new ValidationException(
                "Chọn xưởng và ngày thưởng trong tháng lương đang mở.");
        }
        if (!long.TryParse(Price.Trim(), NumberStyles.None,
            CultureInfo.InvariantCulture, out long amount) || amount <= 0)
        {
            throw new ValidationException(
                "Số tiền phải là đồng nguyên lớn hơn 0 và không vượt 9.223.372.036.854.775.807 đồng.");
        }
        // The length limit applies to the untrimmed text, while the stored note is trimmed.
        if (Note.Length > 1000)
            throw new ValidationException("Nội dung tối đa 1.000 ký tự.");
        // Marked before the await, so CanSave turns false at once and the request cannot be sent
        // twice while it is in flight.
        _submitted = true; Changed(nameof(CanSave));
        try
        {
            await _payroll.ChangeRewardAsync(_selection, PurchaseFactory.Id,
                DateOnly.FromDateTime(effective), amount, Note.Trim(), 0);
            // AcceptChanges makes the current values the unchanged baseline before the dialog
            // closes.
            AcceptChanges(); _details.Close();
        }
        catch (Exception ex)
        {
            // Any failure is rewrapped with an added instruction to reload, because after
            // submission the outcome on the server is not known here; the original exception is
            // kept as the inner one.
            throw new InvalidOperationException(
                ex.Message + "\nĐóng cửa sổ và bấm Tải lại tháng để kiểm tra trước khi nhập khoản khác.",
                ex);
        }
    }
}

/// <summary>
/// Mirrors the reward list for support entries, using the support permissions, the support list and
/// ChangeSupportAsync.
/// </summary>
public sealed class WorkSupportListViewModel : ViewModelBase, IPreparedReportAccess
{
    private PayrollSelection _selection;
    private readonly PayrollViewModel _payroll;
    private readonly IDesktopDetailDialogs _details;
    public ObservableCollection<WorkSupportRow> Rows { get; } = new();

    public WorkSupportListViewModel(
        PayrollSelection selection,
        PresentationContext ui,
        IDesktopDetailDialogs details,
        PayrollViewModel payroll) : base(ui)
    {
        _selection = selection; _payroll = payroll; _details = details;
        FactoryId = selection.FactoryId;
        CreateCommand = new AsyncCommand(() => RunAsync(async () =>
        {
            if (!_payroll.CanChangeSupport(_selection.Workers.Single(),
                ActionPermission.CreateWorkSupport))
            {
                throw new PermissionException(
                    "Chưa thể tạo tiền hỗ trợ. Kiểm tra quyền và tải lại tháng.");
            }
            await _details.ShowAsync(new WorkSupportEditorViewModel(
                _selection, Ui, _details, _payroll), "Tiền hỗ trợ");
            Refresh();
        }));
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(IsBusy)) Changed(nameof(CanCreate));
        };
        Refresh();
    }
    public string CreateCaption => "Hỗ trợ";
    public string SaveCaption => "Lưu tiền hỗ trợ";
    public string FactoryCaption => "Xưởng hỗ trợ *";
    public string DateCaption => "Ngày hỗ trợ *";
    public string InputNote =>
        "Khoản hỗ trợ thuộc tháng đang mở. Tiền được cộng khi tính lương Tất cả bộ phận.";
    public string Worker => _selection.Workers.Single().Code + " · " + _selection.Workers.Single().Name;
    public string Context => _selection.Month + " · " + _selection.FactoryName;
    public string TotalCaption => "Tổng tiền hỗ trợ";
    public string EmptyCaption => "Tháng này chưa có khoản hỗ trợ";
    public string TotalText => Display.Money(_selection.WorkSupports.Sum(u => (decimal)u.Price));
    /// <summary>
    /// Same three-way choice as the reward note, keyed on ApplySupports.
    /// </summary>
    public string DeductionNote => _payroll.UniformNeedsReload
        ? "Đang giữ danh sách trước thay đổi. Đóng cửa sổ và tải lại tháng để xác minh; chưa thể nhập hoặc in tiếp."
        : _selection.ApplySupports
            ? "Cộng toàn bộ tiền hỗ trợ khi tính lương tháng."
            : "Đang lọc bộ phận: các khoản dưới đây chưa được cộng vào phần lương này.";
    public bool CanCreate => IsReady && _payroll.CanChangeSupport(
        _selection.Workers.Single(), ActionPermission.CreateWorkSupport);
    public bool CanUsePreparedData => PreparedReportAccess.Allows(
        Ui.Session, _selection.SessionId, _selection.OfflineUntil,
        _selection.FactoryId, _selection.DatabaseId);
    public AsyncCommand CreateCommand { get; }

    private void Refresh()
    {
        // Re-reads the worker's current selection so the support rows and total reflect the latest
        // payroll state.
        _selection = _payroll.CurrentWorkerSelection(_selection.Workers.Single().Id, _selection);
        bool editable = _payroll.CanChangeSupport(
            _selection.Workers.Single(), ActionPermission.DeleteWorkSupport);
        Rows.Clear();
        foreach (PayrollSupport item in _selection.WorkSupports)
        {
            // The same enablement rule as reward rows, using the delete-support right for the
            // entry's factory.
            Rows.Add(new(Rows.Count + 1, item, new(() =>
                RunAsync(() => DeleteAsync(item))),
                editable && item.IsDone == 0 && !item.PendingCalculation &&
                Access.CanPerform(Ui.Session.User, ActionPermission.DeleteWorkSupport,
                    AppPlatform.Wpf, item.FactoryId)));
        }
        Changed(nameof(CanCreate));
        Changed(nameof(TotalText));
        Changed(nameof(DeductionNote));
    }

    private async Task DeleteAsync(PayrollSupport item)
    {
        if (item.IsDone != 0 || item.PendingCalculation)
        {
            throw new ValidationException(
                "Khoản đã tính hoặc đang chờ xác nhận không thể xóa.");
        }
        if (!await Ui.Dialogs.ConfirmAsync(
            "Xóa tiền hỗ trợ",
            Worker + "\n" + item.FactoryCode + " · " + ReportText.Day(item.Date) +
            "\n" + item.Note + "\n" + Display.Money(item.Price),
            "Xóa khoản hỗ trợ"))
        {
            return;
        }
        try
        {
            // Passes the entry's existing Id, which marks this change as acting on that entry,
            // unlike the editor's Id 0.
            await _payroll.ChangeSupportAsync(
                _selection, item.FactoryId, item.Date, item.Price,
                item.Note, item.Id);
            Success = "Đã xóa khoản hỗ trợ.";
        }
        finally { Refresh(); }
    }
}

/// <summary>
/// Display row for one support entry. The formatted properties read through to the wrapped item,
/// and the delete command and flag are fixed when Refresh builds the row.
/// </summary>
public sealed record WorkSupportRow(
    int Index,
    PayrollSupport Item,
    AsyncCommand DeleteCommand,
    bool CanDelete)
{
    public string Date => ReportText.Day(Item.Date);
    public string Factory => Item.FactoryCode;
    /// <summary>
    /// Blank or whitespace notes show a dash so the column is never empty.
    /// </summary>
    public string Note => string.IsNullOrWhiteSpace(Item.Note) ? "—" : Item.Note;
    public string Amount => Display.Money(Item.Price);
    public string Status => Item.StatusText;
}
