/*
 * Lists and adds work punishment entries for one worker in the open payroll month. The list view
 * model rebuilds its rows from the payroll view model's current selection after every create or
 * delete, so the total and the deduction note track the latest data. Creating opens the editor
 * view model in a detail dialog. The editor checks the factory, the date and a positive whole
 * amount, then submits once through ChangePunishmentAsync. Deletion calls the same method with the
 * item's id. Both assume the selection holds exactly one worker, since Single() throws otherwise.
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
/// One display row. Index is the 1-based position set by Refresh, and CanDelete is computed there
/// from permissions and item state.
/// </summary>
public sealed record WorkPunishmentRow(int Index, PayrollPunishment Item, AsyncCommand DeleteCommand,
    bool CanDelete)
{
    public string Date => ReportText.Day(Item.Date);
    public string Factory => Item.FactoryCode;
    /// <summary>
    /// A blank or whitespace-only note is shown as a dash.
    /// </summary>
    public string Note => string.IsNullOrWhiteSpace(Item.Note) ? "—" : Item.Note;
    public string Amount => Display.Money(Item.Price);
    public string Status => Item.StatusText;
}

public sealed class WorkPunishmentListViewModel : ViewModelBase, IPreparedReportAccess
{
    /// <summary>
    /// Not readonly because Refresh replaces it with the payroll view model's current snapshot of
    /// this worker.
    /// </summary>
    private PayrollSelection _selection;
    private readonly PayrollViewModel _payroll;
    private readonly IDesktopDetailDialogs _details;
    public ObservableCollection<WorkPunishmentRow> Rows { get; } = [];
    public WorkPunishmentListViewModel(PayrollSelection selection, PresentationContext ui,
        IDesktopDetailDialogs details, PayrollViewModel payroll) : base(ui)
    {
        _selection = selection;
        _payroll = payroll;
        _details = details;
        FactoryId = selection.FactoryId;
        // Permission is checked again when the command runs, since CanCreate may be stale. Refresh
        // runs after the dialog returns, whether or not anything was saved.
        CreateCommand = new AsyncCommand(() => RunAsync(async () =>
        {
            if (!_payroll.CanChangePunishment(_selection.Workers.Single(),
                    ActionPermission.CreateWorkPunishment))
                throw new PermissionException(
                    "Chưa thể tạo phạt vi phạm. Kiểm tra quyền và tải lại tháng.");
            await _details.ShowAsync(new WorkPunishmentEditorViewModel(_selection, Ui, _details, _payroll),
                "Phạt vi phạm");
            Refresh();
        }));
        // CanCreate depends on IsReady, so it is re-announced whenever the busy state changes and
        // bound buttons re-read it.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(IsBusy)) Changed(nameof(CanCreate));
        };
        Refresh();
    }
    public string CreateCaption => "Phạt vi phạm";
    public string SaveCaption => "Lưu phạt vi phạm";
    public string FactoryCaption => "Xưởng phạt vi phạm *";
    public string DateCaption => "Ngày phạt *";
    public string InputNote =>
        "Khoản phạt thuộc tháng đang mở. Tiền được trừ khi tính lương Tất cả bộ phận; tiền lương có thể âm.";
    public string Worker =>
        _selection.Workers.Single().Code + " · " + _selection.Workers.Single().Name;
    public string Context => _selection.Month + " · " + _selection.FactoryName;
    public string TotalCaption => "Tổng tiền phạt vi phạm";
    public string EmptyCaption => "Tháng này chưa có khoản phạt vi phạm";
    /// <summary>
    /// Sums every punishment in the selection, including rows that cannot be deleted.
    /// </summary>
    public string TotalText => Display.Money(_selection.WorkPunishments.Sum(u => u.Price));
    /// <summary>
    /// A pending reload takes priority over both deduction messages. Otherwise the text depends on
    /// whether punishments are deducted for this selection.
    /// </summary>
    public string DeductionNote => _payroll.UniformNeedsReload
        ? "Đang giữ danh sách trước thay đổi. Đóng cửa sổ và tải lại tháng để xác minh; chưa thể nhập hoặc in tiếp."
        : _selection.DeductPunishments
            ? "Trừ toàn bộ tiền phạt vi phạm khi tính lương tháng; tiền lương có thể âm."
            : "Đang lọc bộ phận: các khoản dưới đây chưa được trừ vào phần lương này.";
    public bool CanCreate => IsReady && _payroll.CanChangePunishment(_selection.Workers.Single(),
        ActionPermission.CreateWorkPunishment);
    public bool CanUsePreparedData => PreparedReportAccess.Allows(Ui.Session, _selection.SessionId,
        _selection.OfflineUntil, _selection.FactoryId, _selection.DatabaseId);
    public AsyncCommand CreateCommand { get; }
    private void Refresh()
    {
        // Passes the worker's id and the current selection to get an up-to-date selection before
        // any rows are built.
        _selection = _payroll.CurrentWorkerSelection(_selection.Workers.Single().Id, _selection);
        var manage = _payroll.CanChangePunishment(_selection.Workers.Single(),
            ActionPermission.DeleteWorkPunishment);
        Rows.Clear();
        // Rows.Count + 1 is read before each Add, so rows are numbered 1, 2, 3. Each row's command
        // captures its own item. Delete is enabled only with worker-level delete permission,
        // IsDone equal to 0, no pending calculation, and access for that item's factory.
        foreach (var item in _selection.WorkPunishments) Rows.Add(new WorkPunishmentRow(Rows.Count + 1,
            item, new AsyncCommand(() => RunAsync(() => DeleteAsync(item))),
            manage && item.IsDone == 0 && !item.PendingCalculation &&
            Access.CanPerform(Ui.Session.User, ActionPermission.DeleteWorkPunishment, AppPlatform.Wpf, item.FactoryId)));
        Changed(nameof(CanCreate)); Changed(nameof(TotalText)); Changed(nameof(DeductionNote));
    }
    private async Task DeleteAsync(PayrollPunishment item)
    {
        // The state check is repeated here so deletion does not depend on the row's CanDelete
        // flag.
        if (item.IsDone != 0 || item.PendingCalculation)
            throw new ValidationException("Khoản đã trừ hoặc đang chờ xác nhận không thể xóa.");
        // If the user cancels, the method returns without refreshing.
        if (!await Ui.Dialogs.ConfirmAsync("Xóa phạt vi phạm",
                Worker + "\n" + item.FactoryCode + " · " + ReportText.Day(item.Date) + "\n" + item.Note + "\n" +
                Display.Money(item.Price), "Xóa khoản phạt")) return;
        // The finally block refreshes even when the change throws, so the rows are reloaded from
        // payroll.
        try
        {
            await _payroll.ChangePunishmentAsync(_selection, item.FactoryId, item.Date, item.Price, item.Note,
                item.Id);
            Success = "Đã xóa khoản phạt vi phạm.";
        }
        finally { Refresh(); }
    }
}

/// <summary>
/// Form for a new punishment. It stays single-use once a submit has been attempted.
/// </summary>
public sealed class WorkPunishmentEditorViewModel : ViewModelBase
{
    private readonly PayrollSelection _selection;
    private readonly PayrollViewModel _payroll;
    private readonly IDesktopDetailDialogs _details;
    private DateTime? _date;
    private PickerOption? _purchaseFactory;
    private string _note = "";
    private string _price = "";
    /// <summary>
    /// Set before the service call and never cleared, so a failed attempt requires closing the
    /// window and reloading.
    /// </summary>
    private bool _submitted;
    public ObservableCollection<PickerOption> PurchaseFactories { get; } = [];
    public WorkPunishmentEditorViewModel(PayrollSelection selection, PresentationContext ui,
        IDesktopDetailDialogs details, PayrollViewModel payroll) : base(ui)
    {
        _selection = selection;
        _payroll = payroll;
        _details = details;
        FactoryId = selection.FactoryId;
        var now = ui.Clock.Now.Date;
        // Defaults to today when today falls in the open month, otherwise to the month's first
        // day. For example, with March open and today April 5, the default is March 1.
        _date = now >= MonthStart && now <= MonthEnd ? now : MonthStart;
        // Only the worker's factories where the user may create punishments are offered. The first
        // one becomes the default pick.
        foreach (var factoryId in selection.Workers.Single().FactoryIds.Where(f => Access.CanPerform(
            ui.Session.User, ActionPermission.CreateWorkPunishment, AppPlatform.Wpf, f)))
            PurchaseFactories.Add(new(factoryId, "Xưởng " + factoryId));
        _purchaseFactory = PurchaseFactories.FirstOrDefault();
        SaveCommand = new AsyncCommand(() => RunAsync(SaveAsync));
        // Snapshots these four values for HasChanges and restores them through the tuple setter.
        TrackEdits(() => (PurchaseDate, Note, Price, PurchaseFactory),
            original => (PurchaseDate, Note, Price, PurchaseFactory) = original);
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(IsBusy)) Changed(nameof(CanSave));
        };
    }
    public string CreateCaption => "Phạt vi phạm";
    public string SaveCaption => "Lưu phạt vi phạm";
    public string FactoryCaption => "Xưởng phạt vi phạm *";
    public string DateCaption => "Ngày phạt *";
    public string InputNote =>
        "Khoản phạt thuộc tháng đang mở. Tiền được trừ khi tính lương Tất cả bộ phận; tiền lương có thể âm.";
    public string Worker =>
        _selection.Workers.Single().Code + " · " + _selection.Workers.Single().Name;
    public string MonthText => _selection.Month.ToString();
    public DateTime MonthStart => _selection.Month.Start.ToDateTime(TimeOnly.MinValue);
    /// <summary>
    /// EndExclusive minus one day gives the last day, e.g. an EndExclusive of April 1 yields March
    /// 31.
    /// </summary>
    public DateTime MonthEnd => _selection.Month.EndExclusive.AddDays(-1).ToDateTime(TimeOnly.MinValue);
    public PickerOption? PurchaseFactory { get => _purchaseFactory; set { if (Set(ref _purchaseFactory, value)) Changed(nameof(HasChanges)); } }
    /// <summary>
    /// The time part is dropped so range checks against MonthStart and MonthEnd compare whole days.
    /// </summary>
    public DateTime? PurchaseDate { get => _date; set { if (Set(ref _date, value?.Date)) Changed(nameof(HasChanges)); } }
    public string Note { get => _note; set { if (Set(ref _note, value)) Changed(nameof(HasChanges)); } }
    public string Price
    {
        get => _price;
        set { if (Set(ref _price, value)) { Changed(nameof(HasChanges)); Changed(nameof(AmountText)); } }
    }
    /// <summary>
    /// NumberStyles.None rejects signs, separators and decimals, so "1,000", "-5" or "0" show a
    /// dash. Values beyond long.MaxValue fail to parse.
    /// </summary>
    public string AmountText => !long.TryParse(Price.Trim(), NumberStyles.None,
        CultureInfo.InvariantCulture, out var amount) || amount <= 0 ? "—" : Display.Money(amount);
    public bool CanSave => IsReady && !_submitted && PurchaseFactories.Count > 0 && _payroll.CanChangePunishment(_selection.Workers.Single(),
        ActionPermission.CreateWorkPunishment);
    public AsyncCommand SaveCommand { get; }
    private async Task SaveAsync()
    {
        if (_submitted) throw new ValidationException("Yêu cầu đã được gửi. Đóng cửa sổ và tải lại tháng để xác minh kết quả.");
        // Both month bounds are inclusive.
        if (PurchaseFactory is null || PurchaseDate is not { } date || date < MonthStart || date > MonthEnd)
            throw new ValidationException("Chọn xưởng và ngày phạt trong tháng lương đang mở.");
        if (!long.TryParse(Price.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var amount)
            || amount <= 0) throw new ValidationException(
            "Số tiền phải là đồng nguyên lớn hơn 0 và không vượt 9.223.372.036.854.775.807 đồng.");
        // The length is checked on the untrimmed note, but the note is stored trimmed.
        if (Note.Length > 1000) throw new ValidationException("Nội dung tối đa 1.000 ký tự.");
        // Marked before the await so a second click cannot submit twice.
        _submitted = true; Changed(nameof(CanSave));
        try
        {
            // Passes 0 as the id, whereas deletion passes the existing item's id.
            await _payroll.ChangePunishmentAsync(_selection, PurchaseFactory.Id, DateOnly.FromDateTime(date),
                amount, Note.Trim(), 0);
            // AcceptChanges makes the saved values the baseline before the dialog is closed.
            AcceptChanges(); _details.Close();
        }
        catch (Exception exception)
        {
            // Any failure is rethrown with the original kept as the inner exception and a reload
            // instruction appended. _submitted stays true.
            throw new InvalidOperationException(exception.Message +
                "\nĐóng cửa sổ và bấm Tải lại tháng để kiểm tra trước khi nhập khoản khác.", exception);
        }
    }
}
