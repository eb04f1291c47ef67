/*
 * Edits one salary-support amount for the single worker in a payroll selection, limited to that
 * selection's open month. The constructor picks a default date and fills the factory picker. The
 * picker only lists the worker's factories where the user may perform SalarySupportCreate. The
 * constructor also registers edit tracking over date, note, price and factory. Saving goes through
 * RunAsync, validates every field, marks the editor submitted and calls
 * PayrollViewModel.ChangeSupportAsync, then accepts the edits and closes the dialog. After one
 * submission the editor refuses to save again, even if that call failed.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CymeLio.Application.Services;
using CymeLio.Core.Rules;
using CymeLio.Presentation;
using CymeLio.Wpf.Reports;
using CymeLio.Wpf.Services;
using static CymeLio.Application.Actions.Payroll;

namespace CymeLio.Wpf.ViewModels;

public sealed class WorkSupportEditorViewModel : ViewModelBase
{
    private readonly PayrollSelection _selection;
    private readonly PayrollViewModel _payroll;
    private readonly IDesktopDetailDialogs _details;
    private DateTime? _date;
    private PickerOption _purchaseFactory;
    /// <summary>
    /// Set before the await and never cleared, so a failed call still leaves CanSave false and
    /// makes SaveAsync reject a retry.
    /// </summary>
    private bool _submitted;
    private string _note = string.Empty;
    private string _price = string.Empty;

    public ObservableCollection<PickerOption> PurchaseFactories { get; } = [];

    public WorkSupportEditorViewModel(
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
        var today = ui.Clock.Now.Date;
        // Falls back to the month's first day when today lies outside it. For example, a January
        // selection opened on 3 February defaults to 1 January.
        _date = today >= MonthStart && today <= MonthEnd ? today : MonthStart;
        // Single() throws unless the selection holds exactly one worker; every Worker, CanSave and
        // filter use here relies on that.
        foreach (var factory in _selection.Workers.Single().FactoryIds.Where(factory =>
            Access.CanPerform(ui.Session.User, SalarySupportCreate,
                CymeLio.Core.Navigation.AppPlatform.Wpf, factory)))
        {
            PurchaseFactories.Add(new(factory, $"Xưởng {factory}"));
        }
        // With no permitted factory the list is empty, so CanSave stays false because Count is 0.
        _purchaseFactory = PurchaseFactories.FirstOrDefault();
        SaveCommand = new(() => RunAsync(SaveAsync));
        // The first delegate reads the tracked tuple; the second writes a captured tuple back
        // through the setters, which also raises HasChanges.
        TrackEdits(() => (PurchaseDate, Note, Price, PurchaseFactory),
            original =>
            {
                PurchaseDate = original.PurchaseDate;
                Note = original.Note;
                Price = original.Price;
                PurchaseFactory = original.PurchaseFactory;
            });
        PropertyChanged += (_, e) =>
        {
            // Keeps a bound Save button in step with busy state, since CanSave is computed and
            // raises no change on its own.
            if (e.PropertyName == nameof(IsBusy)) Changed(nameof(CanSave));
        };
    }

    public string CreateCaption => "Hỗ trợ";
    public string SaveCaption => "Lưu tiền hỗ trợ";
    public string FactoryCaption => "Xưởng hỗ trợ *";
    public string DateCaption => "Ngày hỗ trợ *";
    public string InputNote => "Khoản hỗ trợ thuộc tháng đang mở. Tiền được cộng khi tính lương Tất cả bộ phận.";
    public string Worker => $"{_selection.Workers.Single().Code} · {_selection.Workers.Single().Name}";
    public string MonthText => _selection.Month.ToString();
    public DateTime MonthStart => _selection.Month.Start.ToDateTime(TimeOnly.MinValue);
    /// <summary>
    /// EndExclusive minus one day gives the inclusive last day, so a month ending exclusively on 1
    /// February yields 31 January.
    /// </summary>
    public DateTime MonthEnd => _selection.Month.EndExclusive.AddDays(-1).ToDateTime(TimeOnly.MinValue);
    public PickerOption PurchaseFactory
    {
        get => _purchaseFactory;
        set { if (Set(ref _purchaseFactory, value)) Changed(nameof(HasChanges)); }
    }
    public DateTime? PurchaseDate
    {
        get => _date;
        // Stripping the time keeps comparisons with the midnight MonthStart and MonthEnd values
        // day-based.
        set { if (Set(ref _date, value?.Date)) Changed(nameof(HasChanges)); }
    }
    public string Note
    {
        get => _note;
        set { if (Set(ref _note, value)) Changed(nameof(HasChanges)); }
    }
    public string Price
    {
        get => _price;
        set
        {
            if (Set(ref _price, value))
            {
                Changed(nameof(HasChanges));
                Changed(nameof(AmountText));
            }
        }
    }
    /// <summary>
    /// NumberStyles.None accepts digits only, after trimming. "12000" shows as money, while "-5",
    /// "1,000", "0" or anything above long.MaxValue show "—". SaveAsync applies the same test, so
    /// the preview and the save agree.
    /// </summary>
    public string AmountText => long.TryParse(Price.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var amount) && amount > 0 ? Display.Money(amount) : "—";
    public bool CanSave => IsReady && !_submitted && PurchaseFactories.Count > 0
        && _payroll.CanChangeSupport(_selection.Workers.Single(), SalarySupportCreate);
    public AsyncCommand SaveCommand { get; }

    private async Task SaveAsync()
    {
        if (_submitted)
            throw new ValidationException("Yêu cầu đã được gửi. Đóng cửa sổ và tải lại tháng để xác minh kết quả.");
        if (PurchaseFactory is not { } factory || PurchaseDate is not { } date || date < MonthStart || date > MonthEnd)
            throw new ValidationException("Chọn xưởng và ngày hỗ trợ trong tháng lương đang mở.");
        if (!long.TryParse(Price.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var amount) || amount <= 0)
            throw new ValidationException("Số tiền phải là đồng nguyên lớn hơn 0 và không vượt 9.223.372.036.854.775.807 đồng.");
        // The limit counts the untrimmed note, while the trimmed note is what gets sent.
        if (Note.Length > 1000) throw new ValidationException("Nội dung tối đa 1.000 ký tự.");
        // Flagged before the await so a second click during the call cannot submit twice.
        _submitted = true;
        Changed(nameof(CanSave));
        try
        {
            await _payroll.ChangeSupportAsync(_selection, factory.Id, DateOnly.FromDateTime(date), amount, Note.Trim());
            AcceptChanges();
            _details.Close();
        }
        catch (Exception exception)
        {
            // Any failure is rethrown with the original as inner exception and a reload
            // instruction appended; _submitted stays true.
            throw new InvalidOperationException(
                $"{exception.Message}\nĐóng cửa sổ và bấm Tải lại tháng để kiểm tra trước khi nhập khoản khác.",
                exception);
        }
    }
}
