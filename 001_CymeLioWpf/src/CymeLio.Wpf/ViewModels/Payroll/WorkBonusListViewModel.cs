/*
 * Lists a single worker's bonuses for the selected payroll month, and creates or deletes them
 * through PayrollViewModel. The list view model builds one WorkBonusRow per bonus, each carrying
 * its own delete command and permission flag. Refresh reloads the selection from PayrollViewModel
 * and rebuilds the rows and totals. It runs at construction, after the editor dialog closes, and
 * after a confirmed delete. WorkBonusEditorViewModel mirrors the advance editor: it validates one
 * bonus and submits it once through ChangeBonusAsync.
 */
using System.Collections.ObjectModel;
using CoreNavigation = CymeLio.Core.Navigation;
using CymeLio.Application.Services;
using CymeLio.Core.Rules;
using CymeLio.Presentation;
using CymeLio.Wpf.Reports;
using CymeLio.Wpf.Services;

namespace CymeLio.Wpf.ViewModels;

/// <summary>
/// Index is the 1-based position assigned by Refresh. CanDelete is computed once when the row is
/// built and does not update by itself.
/// </summary>
public sealed record WorkBonusRow(
    int Index, PayrollBonus Item, AsyncCommand DeleteCommand, bool CanDelete)
{
    public string Date => ReportText.Day(Item.Date);
    public string Factory => Item.FactoryCode;
    /// <summary>
    /// Shows a dash for a null, empty or whitespace note.
    /// </summary>
    public string Note => string.IsNullOrWhiteSpace(Item.Note) ? "—" : Item.Note;
    public string Amount => Display.Money(Item.Price);
    public string Status => Item.StatusText;
}

public sealed class WorkBonusListViewModel : ViewModelBase, IPreparedReportAccess
{
    /// <summary>
    /// Not readonly: Refresh replaces it with the current selection, so everything else reads the
    /// latest bonuses.
    /// </summary>
    private PayrollSelection _selection;
    private readonly PayrollViewModel _payroll;
    private readonly IDesktopDetailDialogs _details;
    public ObservableCollection<WorkBonusRow> Rows { get; } = [];

    public WorkBonusListViewModel(
        PayrollSelection selection, PresentationContext ui,
        IDesktopDetailDialogs details, PayrollViewModel payroll) : base(ui)
    {
        _selection = selection; _payroll = payroll; _details = details;
        FactoryId = selection.FactoryId;
        CreateCommand = new(() => RunAsync(async () =>
        {
            // Permission is checked again at click time, because CanCreate may be stale.
            if (!_payroll.CanChangeBonus(_selection.Workers.Single(),
                CoreNavigation.ActionPermission.CreateWorkBonus))
                throw new PermissionException("Chưa thể tạo tiền bonus. Kiểm tra quyền và tải lại tháng.");
            // Awaiting the dialog means Refresh runs only after it closes, whether or not a bonus
            // was saved.
            await _details.ShowAsync(new WorkBonusEditorViewModel(_selection, Ui,
                _details, _payroll), "Tiền Bonus");
            Refresh();
        }));
        // CanCreate is computed, so it is re-announced when IsBusy changes.
        PropertyChanged += (_, e) => { if (e.PropertyName == nameof(IsBusy)) Changed(nameof(CanCreate)); };
        Refresh();
    }

    public string CreateCaption => "Bonus";
    public string SaveCaption => "Lưu tiền bonus";
    public string FactoryCaption => "Xưởng bonus *";
    public string DateCaption => "Ngày bonus *";
    public string InputNote => "Khoản bonus thuộc tháng đang mở. Tiền được cộng khi tính lương Tất cả bộ phận.";
    public string Worker => $"{_selection.Workers.Single().Code} · {_selection.Workers.Single().Name}";
    public string Context => $"{_selection.Month} · {_selection.FactoryName}";
    public string TotalCaption => "Tổng tiền bonus";
    public string EmptyCaption => "Tháng này chưa có khoản bonus";
    /// <summary>
    /// Sums as decimal, so a total beyond the long range cannot overflow before formatting.
    /// </summary>
    public string TotalText => Display.Money(_selection.WorkBonuses.Sum(u => (decimal)u.Price));
    /// <summary>
    /// A pending reload takes priority over the other two texts. Otherwise ApplyBonuses chooses
    /// between "all bonuses added" and the filtered-department wording.
    /// </summary>
    public string DeductionNote => _payroll.UniformNeedsReload
        ? "Đang giữ danh sách trước thay đổi. Đóng cửa sổ và tải lại tháng để xác minh; chưa thể nhập hoặc in tiếp."
        : _selection.ApplyBonuses ? "Cộng toàn bộ tiền bonus khi tính lương tháng."
        : "Đang lọc bộ phận: các khoản dưới đây chưa được cộng vào phần lương này.";
    public bool CanCreate => IsReady && _payroll.CanChangeBonus(
        _selection.Workers.Single(), CoreNavigation.ActionPermission.CreateWorkBonus);
    /// <summary>
    /// Delegates to PreparedReportAccess with the selection's session, offline limit, factory and
    /// database.
    /// </summary>
    public bool CanUsePreparedData => PreparedReportAccess.Allows(Ui.Session, _selection.SessionId,
        _selection.OfflineUntil, _selection.FactoryId, _selection.DatabaseId);
    public AsyncCommand CreateCommand { get; }

    void Refresh()
    {
        // Looks the worker up again by Id, with the old selection passed along.
        _selection = _payroll.CurrentWorkerSelection(
            _selection.Workers.Single().Id, _selection);
        // Month-level delete permission is computed once and shared by every row.
        var canChange = _payroll.CanChangeBonus(_selection.Workers.Single(),
            CoreNavigation.ActionPermission.DeleteWorkBonus);
        Rows.Clear();
        // A row can be deleted only if this holds, the bonus is not done (IsDone 0) and not
        // awaiting calculation, and the user may delete in that bonus's own factory.
        foreach (var item in _selection.WorkBonuses)
            Rows.Add(new(Rows.Count + 1, item, new(() => RunAsync(() => DeleteAsync(item))),
                canChange && item is { IsDone: 0, PendingCalculation: false } &&
                Access.CanPerform(Ui.Session.User,
                    CoreNavigation.ActionPermission.DeleteWorkBonus,
                    CoreNavigation.AppPlatform.Wpf, item.FactoryId)));
        // Rows changed in place, so the computed totals and notes must be re-announced.
        Changed(nameof(CanCreate)); Changed(nameof(TotalText)); Changed(nameof(DeductionNote));
    }

    private async Task DeleteAsync(PayrollBonus item)
    {
        // The captured item is checked again in case a row's CanDelete flag is stale.
        if (item.IsDone != 0 || item.PendingCalculation)
            throw new ValidationException("Khoản đã tính hoặc đang chờ xác nhận không thể xóa.");
        // Declining returns before the try, so nothing changes and no refresh happens.
        if (!await Ui.Dialogs.ConfirmAsync("Xóa tiền bonus",
            $"{Worker}\n{item.FactoryCode} · {ReportText.Day(item.Date)}\n{item.Note}\n" +
            Display.Money(item.Price), "Xóa khoản bonus")) return;
        // The item's own values and Id go through ChangeBonusAsync. The finally block refreshes
        // even when the call throws, so the list matches the payroll state.
        try { await _payroll.ChangeBonusAsync(_selection, item.FactoryId, item.Date, item.Price, item.Note, item.Id);
            Success = "Đã xóa khoản bonus."; }
        finally { Refresh(); }
    }
}

public sealed class WorkBonusEditorViewModel : ViewModelBase
{
    private readonly PayrollSelection _selection;
    private readonly PayrollViewModel _payroll;
    private readonly IDesktopDetailDialogs _details;
    private DateTime? _date;
    private PickerOption? _purchaseFactory;
    private string _note = string.Empty, _price = string.Empty;
    /// <summary>
    /// One-shot flag: set before the submit call and never reset.
    /// </summary>
    private bool _submitted;
    public ObservableCollection<PickerOption> PurchaseFactories { get; } = [];

    public WorkBonusEditorViewModel(
        PayrollSelection selection, PresentationContext ui,
        IDesktopDetailDialogs details, PayrollViewModel payroll) : base(ui)
    {
        _selection = selection; _payroll = payroll; _details = details;
        FactoryId = selection.FactoryId;
        var today = ui.Clock.Now.Date;
        // Today when it lies inside the month, otherwise the month's first day.
        _date = today >= MonthStart && today <= MonthEnd ? today : MonthStart;
        // Offers only the worker's factories where the user holds CreateWorkBonus on WPF. An empty
        // list keeps CanSave false.
        foreach (var factoryId in selection.Workers.Single().FactoryIds.Where(id =>
            Access.CanPerform(ui.Session.User,
                CoreNavigation.ActionPermission.CreateWorkBonus,
                CoreNavigation.AppPlatform.Wpf, id)))
            PurchaseFactories.Add(new PickerOption(factoryId,
                $"Xưởng {factoryId}"));
        _purchaseFactory = PurchaseFactories.FirstOrDefault();
        SaveCommand = new(() => RunAsync(SaveAsync));
        // Snapshots the edited values for HasChanges and restores them on revert.
        TrackEdits(() => (PurchaseDate, Note, Price, PurchaseFactory),
            original =>
            {
                PurchaseDate = original.PurchaseDate; Note = original.Note;
                Price = original.Price; PurchaseFactory = original.PurchaseFactory;
            });
        PropertyChanged += (_, e) => { if (e.PropertyName == nameof(IsBusy)) Changed(nameof(CanSave)); };
    }

    public string CreateCaption => "Bonus";
    public string SaveCaption => "Lưu tiền bonus";
    public string FactoryCaption => "Xưởng bonus *";
    public string DateCaption => "Ngày bonus *";
    public string InputNote => "Khoản bonus thuộc tháng đang mở. Tiền được cộng khi tính lương Tất cả bộ phận.";
    public string Worker => $"{_selection.Workers.Single().Code} · {_selection.Workers.Single().Name}";
    public string MonthText => _selection.Month.ToString();
    public DateTime MonthStart => _selection.Month.Start.ToDateTime(TimeOnly.MinValue);
    public DateTime MonthEnd => _selection.Month.EndExclusive.AddDays(-1).ToDateTime(TimeOnly.MinValue);
    public PickerOption? PurchaseFactory
    { get => _purchaseFactory; set { if (Set(ref _purchaseFactory, value)) Changed(nameof(HasChanges)); } }
    public DateTime? PurchaseDate
    { get => _date; set { if (Set(ref _date, value?.Date)) Changed(nameof(HasChanges)); } }
    public string Note
    { get => _note; set { if (Set(ref _note, value)) Changed(nameof(HasChanges)); } }
    public string Price
    { get => _price; set { if (Set(ref _price, value)) { Changed(nameof(HasChanges)); Changed(nameof(AmountText)); } } }
    /// <summary>
    /// Digits only after trimming: "250000" is formatted as money, while "0", "-1" or "2,5" show a
    /// dash.
    /// </summary>
    public string AmountText => long.TryParse(Price.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var v) && v > 0 ? Display.Money(v) : "—";
    public bool CanSave => IsReady && !_submitted && PurchaseFactories.Count > 0 && _payroll.CanChangeBonus(_selection.Workers.Single(), CoreNavigation.ActionPermission.CreateWorkBonus);
    public AsyncCommand SaveCommand { get; }

    private async Task SaveAsync()
    {
        if (_submitted) throw new ValidationException("Yêu cầu đã được gửi. Đóng cửa sổ và tải lại tháng để xác minh kết quả.");
        // Dates are compared with MonthStart and MonthEnd at midnight, which works because
        // PurchaseDate stores only the date part.
        if (PurchaseFactory is not { } factory || PurchaseDate is not { } day || day < MonthStart || day > MonthEnd)
            throw new ValidationException("Chọn xưởng và ngày bonus trong tháng lương đang mở.");
        if (!long.TryParse(Price.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var amount) || amount <= 0)
            throw new ValidationException("Số tiền phải là đồng nguyên lớn hơn 0 và không vượt 9.223.372.036.854.775.807 đồng.");
        if (Note.Length > 1000) throw new ValidationException("Nội dung tối đa 1.000 ký tự.");
        // Set before awaiting, so a repeated click cannot send a second request.
        _submitted = true; Changed(nameof(CanSave));
        // No Id is passed here, unlike the delete call in the list. On success, edits are accepted
        // and then the dialog closes.
        try { await _payroll.ChangeBonusAsync(_selection, factory.Id, DateOnly.FromDateTime(day), amount, Note.Trim());
            AcceptChanges(); _details.Close(); }
        catch (Exception exception) { throw new InvalidOperationException(exception.Message + "\nĐóng cửa sổ và bấm Tải lại tháng để kiểm tra trước khi nhập khoản khác.", exception); }
    }
}
