/*
 * Records a salary advance for the single worker in a payroll selection, dated inside the
 * selection's open month. The constructor picks a default date and the factories the user may use,
 * then registers edit tracking. SaveAsync validates the bound fields, submits once through
 * PayrollViewModel.ChangeAdvanceAsync and closes the detail dialog on success.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CymeLio.Application.Services;
using CymeLio.Core.Rules;
using CymeLio.Presentation;
using CymeLio.Wpf.Reports;
using CymeLio.Wpf.Services;
using CoreNavigation = CymeLio.Core.Navigation;

namespace CymeLio.Wpf.ViewModels;

public sealed class WorkAdvanceEditorViewModel : ViewModelBase
{
    private readonly PayrollSelection _selection;
    private readonly PayrollViewModel _payroll;
    private readonly IDesktopDetailDialogs _details;
    private DateTime? _date;
    private PickerOption? _purchaseFactory;
    private string _note = string.Empty, _price = string.Empty;
    /// <summary>
    /// Set just before the submit call and never cleared, so each editor instance sends at most one
    /// request, even when that request fails.
    /// </summary>
    private bool _submitted;
    public ObservableCollection<PickerOption> PurchaseFactories { get; } = [];

    public WorkAdvanceEditorViewModel(
        PayrollSelection selection, PresentationContext ui,
        IDesktopDetailDialogs details, PayrollViewModel payroll) : base(ui)
    {
        _selection = selection; _payroll = payroll; _details = details;
        FactoryId = selection.FactoryId;
        var today = ui.Clock.Now.Date;
        // Defaults to today only when today lies inside the month; otherwise it uses the month's
        // first day.
        _date = today >= MonthStart && today <= MonthEnd ? today : MonthStart;
        // Single() requires exactly one worker in the selection. The picker offers only that
        // worker's factories where the user holds CreateWorkAdvance on WPF, with the first one
        // preselected. If there are none, the factory stays null and CanSave is false.
        foreach (var factoryId in selection.Workers.Single().FactoryIds.Where(id =>
            Access.CanPerform(ui.Session.User,
                CoreNavigation.ActionPermission.CreateWorkAdvance,
                CoreNavigation.AppPlatform.Wpf, id)))
            PurchaseFactories.Add(new PickerOption(factoryId, $"Xưởng {factoryId}"));
        _purchaseFactory = PurchaseFactories.FirstOrDefault();
        SaveCommand = new(() => RunAsync(SaveAsync));
        // Snapshots the four edited values so HasChanges can compare against them and the callback
        // can restore them.
        TrackEdits(() => (PurchaseDate, Note, Price, PurchaseFactory),
            original => { PurchaseDate = original.PurchaseDate; Note = original.Note;
                Price = original.Price; PurchaseFactory = original.PurchaseFactory; });
        // CanSave is computed, so it is re-announced whenever IsBusy changes.
        PropertyChanged += (_, e) => { if (e.PropertyName == nameof(IsBusy)) Changed(nameof(CanSave)); };
    }
    public string CreateCaption => "Tạm ứng";
    public string SaveCaption => "Lưu tạm ứng";
    public string FactoryCaption => "Xưởng tạm ứng *";
    public string DateCaption => "Ngày tạm ứng *";
    public string InputNote => "Khoản tạm ứng thuộc tháng đang mở. Tiền được trừ khi tính lương Tất cả bộ phận; tiền lương có thể âm.";
    public string Worker => $"{_selection.Workers.Single().Code} · {_selection.Workers.Single().Name}";
    public string MonthText => _selection.Month.ToString();
    public DateTime MonthStart => _selection.Month.Start.ToDateTime(TimeOnly.MinValue);
    /// <summary>
    /// EndExclusive is the day after the month, so stepping back one day gives the last day: for a
    /// 30-day month, exclusive day 31 becomes day 30.
    /// </summary>
    public DateTime MonthEnd => _selection.Month.EndExclusive.AddDays(-1).ToDateTime(TimeOnly.MinValue);
    public PickerOption? PurchaseFactory
    { get => _purchaseFactory; set { if (Set(ref _purchaseFactory, value)) Changed(nameof(HasChanges)); } }
    public DateTime? PurchaseDate
    { get => _date; set { if (Set(ref _date, value?.Date)) Changed(nameof(HasChanges)); } }
    public string Note { get => _note; set { if (Set(ref _note, value)) Changed(nameof(HasChanges)); } }
    public string Price { get => _price;
        set { if (Set(ref _price, value)) { Changed(nameof(HasChanges)); Changed(nameof(AmountText)); } } }
    /// <summary>
    /// NumberStyles.None accepts digits only, after trimming. "1500" is shown as money, while
    /// "1.500", "-5", "0" or anything beyond the long range shows a dash.
    /// </summary>
    public string AmountText => long.TryParse(Price.Trim(), NumberStyles.None,
        CultureInfo.InvariantCulture, out var value) && value > 0 ? Display.Money(value) : "—";
    public bool CanSave => IsReady && !_submitted && PurchaseFactories.Count > 0 &&
        _payroll.CanChangeAdvance(_selection.Workers.Single(),
            CoreNavigation.ActionPermission.CreateWorkAdvance);
    public AsyncCommand SaveCommand { get; }

    private async Task SaveAsync()
    {
        if (_submitted) throw new ValidationException("Yêu cầu đã được gửi. Đóng cửa sổ và tải lại tháng để xác minh kết quả.");
        if (PurchaseFactory is not { } factory || PurchaseDate is not { } day || day < MonthStart || day > MonthEnd)
            throw new ValidationException("Chọn xưởng và ngày tạm ứng trong tháng lương đang mở.");
        if (!long.TryParse(Price.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var amount) || amount <= 0)
            throw new ValidationException("Số tiền phải là đồng nguyên lớn hơn 0 và không vượt 9.223.372.036.854.775.807 đồng.");
        if (Note.Length > 1000) throw new ValidationException("Nội dung tối đa 1.000 ký tự.");
        // Marked before the await so a second click cannot resubmit while the first request runs.
        _submitted = true; Changed(nameof(CanSave));
        try { await _payroll.ChangeAdvanceAsync(_selection, factory.Id,
                DateOnly.FromDateTime(day), amount, Note.Trim());
            AcceptChanges(); _details.Close(); }
        catch (Exception exception) { throw new InvalidOperationException(
            exception.Message + "\nĐóng cửa sổ và bấm Tải lại tháng để kiểm tra trước khi nhập khoản khác.",
            exception); }
    }
}
