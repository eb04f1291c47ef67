/*
 * View models for one worker's work-uniform purchases in the open payroll month. The list rebuilds
 * its rows from `PayrollViewModel`'s current selection after every create or delete. The editor
 * dialog validates one new purchase and submits it. Both classes call `Workers.Single()`, so the
 * selection must hold exactly one worker. Rights come from `PayrollViewModel.CanChangeUniform`
 * combined with per-factory `Access` checks. Both create and delete go through
 * `ChangeUniformAsync`; delete additionally passes the item's id.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading.Tasks;
using Core=CymeLio.Core;
using App=CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Rules;
using CymeLio.Core.Navigation;
using CymeLio.Infrastructure.Security;
using CymeLio.Presentation;
using CymeLio.Wpf.Reports;
using CymeLio.Wpf.Services;
using static CymeLio.Wpf.Reports.ReportText;

namespace CymeLio.Wpf.ViewModels;

/// <summary>
/// Một dòng mua đồng phục trong danh sách
/// </summary>
public sealed record WorkUniformRow(int Index, PayrollUniform Item, AsyncCommand DeleteCommand, bool CanDelete)
{
    public string Date => Day(Item.Date);
    public string Factory => Item.FactoryCode;
    /// <summary>
    /// A blank or whitespace-only note is shown as "—".
    /// </summary>
    public string Note => string.IsNullOrWhiteSpace(Item.Note) ? "—" : Item.Note;
    public string Amount => Display.Money(Item.Price);
    public string Status => Item.StatusText;
}

/// <summary>
/// Quản lý danh sách mua đồng phục của một công nhân trong tháng
/// </summary>
public sealed class WorkUniformListViewModel : ViewModelBase, IPreparedReportAccess
{
    /// <summary>
    /// Not readonly: `Refresh` replaces it with the payroll's latest snapshot for the same worker.
    /// </summary>
    private PayrollSelection _selection;
    private readonly PayrollViewModel _payroll;
    private readonly IDesktopDetailDialogs _details;

    public ObservableCollection<WorkUniformRow> Rows { get; } = new();

    public WorkUniformListViewModel(PayrollSelection selection, PresentationContext ui,
        IDesktopDetailDialogs details, PayrollViewModel payroll)
        : base(ui)
    {
        _selection = selection;
        _payroll = payroll;
        _details = details;
        FactoryId = selection.FactoryId;
        CreateCommand = new AsyncCommand(() => RunAsync(async () =>
        {
            // The right is checked again at run time, because `CanCreate` may be stale when the
            // command fires.
            bool canChangeUniform = _payroll.CanChangeUniform(_selection.Workers.Single(),
                ActionPermission.CreateWorkUniform);
            if (!canChangeUniform) throw new PermissionException("Chưa thể tạo mua đồng phục. Kiểm tra quyền và tải lại tháng.");
            await _details.ShowAsync(new WorkUniformEditorViewModel(_selection, Ui, _details, _payroll), "Mua đồng phục");
            // Runs whether or not the dialog saved anything, so totals and rows always reflect the
            // payroll's current state.
            Refresh();
        }));
        // `CanCreate` depends on `IsReady`, so bound buttons need a change notice whenever
        // `IsBusy` flips.
        PropertyChanged += (_, e) => { if (e.PropertyName == nameof(IsBusy)) Changed(nameof(CanCreate)); };
        Refresh();
    }

    public string CreateCaption => "Mua đồng phục";
    public string SaveCaption => "Lưu mua đồng phục";
    public string FactoryCaption => "Xưởng mua đồng phục *";
    public string DateCaption => "Ngày mua *";
    public string InputNote => "Khoản mua thuộc tháng đang mở. Tiền được trừ khi tính lương Tất cả bộ phận; tiền lương có thể âm.";
    public string Worker => $"{_selection.Workers.Single().Code} · {_selection.Workers.Single().Name}";
    public string Context => $"{_selection.Month} · {_selection.FactoryName}";
    public string TotalCaption => "Tổng tiền đồng phục";
    public string EmptyCaption => "Tháng này chưa có khoản đồng phục";
    /// <summary>
    /// Every listed purchase is included, whether done or pending, summed as decimal.
    /// </summary>
    public string TotalText => Display.Money(_selection.WorkUniforms.Sum(u => (decimal)u.Price));
    /// <summary>
    /// A pending reload takes priority over the department-filter message.
    /// </summary>
    public string DeductionNote => _payroll.UniformNeedsReload
        ? "Đang giữ danh sách trước thay đổi. Đóng cửa sổ và tải lại tháng để xác minh; chưa thể nhập hoặc in tiếp."
        : !_selection.DeductUniforms
            ? "Đang lọc bộ phận: các khoản dưới đây chưa được trừ vào phần lương này."
            : "Trừ toàn bộ tiền đồng phục khi tính lương tháng; tiền lương có thể âm.";
    public bool CanCreate => IsReady && _payroll.CanChangeUniform(
        _selection.Workers.Single(), ActionPermission.CreateWorkUniform);
    public bool CanUsePreparedData => PreparedReportAccess.Allows(
        Ui.Session, _selection.SessionId, _selection.OfflineUntil, _selection.FactoryId, _selection.DatabaseId);
    public AsyncCommand CreateCommand { get; }

    private void Refresh()
    {
        // The selection is looked up again by worker id, carrying the old selection, so rows come
        // from the payroll's newest data.
        _selection = _payroll.CurrentWorkerSelection(_selection.Workers.Single().Id, _selection);
        // `canDelete` is computed once per refresh. Each row also needs `IsDone == 0`, no pending
        // calculation, and delete rights at the item's own factory, which can differ from the open
        // factory.
        bool canDelete = _payroll.CanChangeUniform(_selection.Workers.Single(),
            ActionPermission.DeleteWorkUniform);
        Rows.Clear();
        foreach (PayrollUniform item in _selection.WorkUniforms)
            Rows.Add(new WorkUniformRow(Rows.Count + 1, item,
                new AsyncCommand(() => RunAsync(() => DeleteAsync(item))),
                canDelete && item.IsDone == 0 && !item.PendingCalculation
                    && Access.CanPerform(Ui.Session.User, ActionPermission.DeleteWorkUniform,
                        AppPlatform.Wpf, item.FactoryId)));
        Changed(nameof(CanCreate));
        Changed(nameof(TotalText));
        Changed(nameof(DeductionNote));
    }

    private async Task DeleteAsync(PayrollUniform item)
    {
        // The item's state is checked again here, because the row shown may be older than the last
        // refresh.
        if (item.IsDone != 0 || item.PendingCalculation)
            throw new ValidationException("Khoản đã trừ hoặc đang chờ xác nhận không thể xóa.");
        bool confirmed = await Ui.Dialogs.ConfirmAsync("Xóa mua đồng phục",
            $"{Worker}\n{item.FactoryCode} · {Day(item.Date)}\n{item.Note}\n{Display.Money(item.Price)}",
            "Xóa khoản mua");
        if (!confirmed) return;
        try
        {
            // This is the same call as create, with the item's id added as the last argument.
            await _payroll.ChangeUniformAsync(_selection, item.FactoryId, item.Date, item.Price, item.Note, item.Id);
            Success = "Đã xóa khoản mua đồng phục.";
        }
        finally { Refresh(); }
    }
}

/// <summary>
/// Form nhập mới mua đồng phục
/// </summary>
public sealed class WorkUniformEditorViewModel : ViewModelBase
{
    private readonly PayrollSelection _selection;
    private readonly PayrollViewModel _payroll;
    private readonly IDesktopDetailDialogs _details;
    private DateTime? _date;
    private PickerOption _purchaseFactory;
    private bool _submitted;
    private string _note = "";
    private string _price = "";

    public ObservableCollection<PickerOption> PurchaseFactories { get; } = new();
    public WorkUniformEditorViewModel(PayrollSelection selection, PresentationContext ui,
        IDesktopDetailDialogs details, PayrollViewModel payroll) : base(ui)
    {
        _selection = selection;
        _payroll = payroll;
        _details = details;
        FactoryId = selection.FactoryId;
        DateTime today = ui.Clock.Now.Date;
        // The purchase date defaults to today if today falls inside the payroll month, and
        // otherwise to the month's first day. For example, with April open and today in May, the
        // date starts on April 1.
        _date = today >= MonthStart && today <= MonthEnd ? today : MonthStart;
        // Only the worker's factories where the user may create purchases are offered. If none
        // qualify, `_purchaseFactory` is null and `CanSave` stays false.
        foreach (long factory in selection.Workers.Single().FactoryIds.Where(f =>
            Access.CanPerform(ui.Session.User, ActionPermission.CreateWorkUniform, AppPlatform.Wpf, f)))
            PurchaseFactories.Add(new PickerOption(factory, $"Xưởng {factory}"));
        _purchaseFactory = PurchaseFactories.FirstOrDefault();
        SaveCommand = new AsyncCommand(() => RunAsync(SaveAsync));
        // The first lambda snapshots the four edited fields; the second restores them.
        TrackEdits(() => (PurchaseDate, Note, Price, PurchaseFactory), original =>
        {
            PurchaseDate = original.PurchaseDate; Note = original.Note;
            Price = original.Price; PurchaseFactory = original.PurchaseFactory;
        });
        PropertyChanged += (_, e) => { if (e.PropertyName == nameof(IsBusy)) Changed(nameof(CanSave)); };
    }

    public string CreateCaption => "Mua đồng phục";
    public string SaveCaption => "Lưu mua đồng phục";
    public string FactoryCaption => "Xưởng mua đồng phục *";
    public string DateCaption => "Ngày mua *";
    public string InputNote => "Khoản mua thuộc tháng đang mở. Tiền được trừ khi tính lương Tất cả bộ phận; tiền lương có thể âm.";
    public string Worker => $"{_selection.Workers.Single().Code} · {_selection.Workers.Single().Name}";
    public string MonthText => _selection.Month.ToString();
    public DateTime MonthStart => _selection.Month.Start.ToDateTime(TimeOnly.MinValue);
    /// <summary>
    /// `EndExclusive` minus one day gives the month's last day, which makes `MonthEnd` an inclusive
    /// bound.
    /// </summary>
    public DateTime MonthEnd => _selection.Month.EndExclusive.AddDays(-1).ToDateTime(TimeOnly.MinValue);
    public PickerOption PurchaseFactory { get => _purchaseFactory; set { if (Set(ref _purchaseFactory, value)) Changed(nameof(HasChanges)); } }
    /// <summary>
    /// The time part is stripped, so comparisons with `MonthStart`/`MonthEnd` work on whole days.
    /// </summary>
    public DateTime? PurchaseDate { get => _date; set { if (Set(ref _date, value?.Date)) Changed(nameof(HasChanges)); } }
    public string Note { get => _note; set { if (Set(ref _note, value)) Changed(nameof(HasChanges)); } }
    public string Price { get => _price; set { if (Set(ref _price, value)) { Changed(nameof(HasChanges)); Changed(nameof(AmountText)); } } }
    /// <summary>
    /// `NumberStyles.None` accepts digits only: no sign, separators or decimal point. "150000"
    /// shows as money, while "150.000" or "-5" shows "—".
    /// </summary>
    public string AmountText => long.TryParse(Price.Trim(), NumberStyles.None,
        CultureInfo.InvariantCulture, out long vnd) && vnd > 0 ? Display.Money(vnd) : "—";
    public bool CanSave => IsReady && !_submitted
        && PurchaseFactories.Count > 0
        && _payroll.CanChangeUniform(_selection.Workers.Single(), ActionPermission.CreateWorkUniform);
    public AsyncCommand SaveCommand { get; }

    private async Task SaveAsync()
    {
        // `_submitted` is never reset, even after a failure, so one dialog sends at most one
        // request.
        if (_submitted) throw new ValidationException("Yêu cầu đã được gửi. Đóng cửa sổ và tải lại tháng để xác minh kết quả.");
        if (PurchaseFactory is not { } factory || PurchaseDate is not { } date || date < MonthStart || date > MonthEnd)
            throw new ValidationException("Chọn xưởng và ngày mua trong tháng lương đang mở.");
        // A value above `long.MaxValue` makes `TryParse` fail, which is why the message names that
        // limit.
        if (!long.TryParse(Price.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out long price) || price <= 0)
            throw new ValidationException("Số tiền phải là đồng nguyên lớn hơn 0 và không vượt 9.223.372.036.854.775.807 đồng.");
        // The length limit is checked before trimming; the trimmed note is what gets sent.
        if (Note.Length > 1000) throw new ValidationException("Nội dung tối đa 1.000 ký tự.");
        _submitted = true; Changed(nameof(CanSave));
        try
        {
            await _payroll.ChangeUniformAsync(_selection, factory.Id, DateOnly.FromDateTime(date), price, Note.Trim());
            // `AcceptChanges` runs before `Close`, so the tracked edits are no longer counted as
            // unsaved when the dialog closes.
            AcceptChanges(); _details.Close();
        }
        catch (Exception e)
        {
            // Every failure is rewrapped with an instruction to reload, keeping the original
            // exception as the inner one.
            throw new InvalidOperationException($"{e.Message}\nĐóng cửa sổ và bấm Tải lại tháng để kiểm tra trước khi nhập khoản khác.", e);
        }
    }
}
