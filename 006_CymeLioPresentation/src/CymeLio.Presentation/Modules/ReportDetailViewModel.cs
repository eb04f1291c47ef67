/*
 * Two view models back the report screens: one lists a part's attendance records within a date
 * range, and the other shows one record with its product lines and trace, and can delete it. Each
 * list row opens the detail page for its record id. The detail model's LoadAsync stores the
 * principal, factory and creation times that CanDelete reads. DeleteCommand reloads the record
 * itself and checks the session again before it acts.
 */
using System.Collections.ObjectModel;
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;

namespace CymeLio.Presentation.Modules;

/// <summary>
/// Shows the records that service.RowsAsync returns for partId between from and to. The title is
/// the part's name and the total is the sum of TotalPrice.
/// </summary>
public sealed class ReportWorkersViewModel(
    long partId,
    DateOnly from,
    DateOnly to,
    ReportService service,
    PresentationContext ui) : ViewModelBase(ui)
{
    private string _title = "Chi tiết bộ phận";
    private string _total = "0 đ";
    public string Title { get => _title; private set => Set(ref _title, value); }
    public string Total { get => _total; private set => Set(ref _total, value); }
    public string RangeText => $"{from.ToString("dd/MM/yyyy")} — {to.ToString("dd/MM/yyyy")}";
    public ObservableCollection<ListRow> Rows { get; } = [];
    public override Task LoadAsync() => RunAsync(async () =>
    {
        var records = await service.RowsAsync(partId, from, to);
        var state = await service.LoadAsync();
        // First expects partId to be present in state.Parts; the title keeps its default text
        // until this line succeeds.
        Title = state.Parts.First(item => item.Id == partId).Name;
        Total = Display.Money(records.Sum(line => line.TotalPrice));
        // Rows are rebuilt on each load, so reloading never duplicates them.
        Rows.Clear();
        foreach (var item in records)
            Rows.Add(new ListRow
            {
                Id = item.Id,
                Name = item.WorkerName,
                Initials = item.Initials,
                Amount = Display.Money(item.TotalPrice),
                Subtitle = Display.Time(item.CreatedAt),
                Metadata = $"Người tạo: {item.CreatedBy}",
                Status = Display.AttendanceStatus(item.PayrollStatus),
                IsPaused = item.PayrollStatus != 1,
                OpenCommand = Command(() => Ui.Navigation.OpenAsync(
                    new PageRequest(PageKind.ReportDetail, item.Id, MenuId.Reports))),
            });
    });
}

/// <summary>
/// Detail and delete screen for one attendance record id.
/// </summary>
public sealed class ReportDetailViewModel(
    long id,
    ReportService service,
    PresentationContext ui) : ViewModelBase(ui)
{
    public string IdText => "ID phiếu: " + Display.Identifier(id);
    public string WorkerIdText { get; private set; } = "";
    public string PartIdText { get; private set; } = "";
    /// <summary>
    /// These three fields feed CanDelete; before LoadAsync they hold null, an empty array and zero.
    /// </summary>
    private AppUser? _principal;
    private DateTime[] _deleteCreated = [];
    private long _deleteFactory;
    private AttendanceTrace[] _traces = [];
    /// <summary>
    /// Only DeleteCommand gets a session scope, keyed by a fresh 32-digit hex GUID and the current
    /// clock time; every other command gets null.
    /// </summary>
    protected override IDisposable? BeginTrackingScope(string command) =>
        command == nameof(DeleteCommand)
            ? Ui.Session.UseSession(Guid.NewGuid().ToString("N"), Ui.Clock.Now)
            : null;
    public bool HasTrace => _traces.Length != 0;
    public string TraceSummary { get; private set; } = "";
    public AsyncCommand ExportTraceCommand => Command(
        () => ReceiptTracePresentation.ExportAsync(_traces, id, Ui));
    /// <summary>
    /// Evaluated against the current clock on each read; LoadAsync raises its change notification
    /// after storing the inputs.
    /// </summary>
    public bool CanDelete => AttendanceDeletion.IsWithinWindow(
        _deleteCreated, Ui.Clock.Now, AttendanceDeletion.AllowedDays(
            _principal, Ui.Session.Platform,
            PermissionFactory(_deleteFactory)));
    public AsyncCommand DeleteCommand => Command(async () =>
    {
        // Snapshot the session identity so that, if the user, server session or database changes
        // during an await, the command stops without deleting.
        var owner = (Ui.Session.User?.Id, Ui.Session.ServerSessionId, Ui.Session.DatabaseId);
        // Delete works from freshly loaded data rather than from the fields LoadAsync cached.
        var (state, record) = await service.DetailAsync(id);
        if (owner != (Ui.Session.User?.Id, Ui.Session.ServerSessionId, Ui.Session.DatabaseId)) return;
        var principal = state.Users.FirstOrDefault(user =>
            user.Id == owner.Item1);
        var days = AttendanceDeletion.RequireDays(
            principal, Ui.Session.Platform,
            PermissionFactory(record.FactoryId));
        var created = AttendanceDeletion.CreationTimes(state, record);
        // The window is checked before the confirmation so an expired record never reaches the
        // dialog.
        AttendanceDeletion.RequireWindow(created, Ui.Clock.Now, days);
        if (!await Ui.Dialogs.ConfirmAsync("Xóa chấm công",
            AttendanceDeletionDescription.Describe(state, record), "Xóa")) return;
        if (owner != (Ui.Session.User?.Id, Ui.Session.ServerSessionId, Ui.Session.DatabaseId)) return;
        // Rechecked with a new Ui.Clock.Now, since time passes while the dialog is open.
        AttendanceDeletion.RequireWindow(created, Ui.Clock.Now, days);
        // A record with WorkGroupDataId above zero is deleted by that group id with the flag true;
        // otherwise it is deleted by its own id with the flag false.
        await service.DeleteAsync(
            record.WorkGroupDataId > 0 ? record.WorkGroupDataId : id,
            record.WorkGroupDataId > 0);
        await CompleteEditAsync();
    });
    public string WorkerName { get; private set; } = "";
    public string Initials { get; private set; } = "";
    public string PartName { get; private set; } = "";
    public string Created { get; private set; } = "";
    public string Creator { get; private set; } = "";
    public string Total { get; private set; } = "";
    public string Status { get; private set; } = "";
    public string Note { get; private set; } = "";
    public string Description { get; private set; } = "";
    public string Equipment { get; private set; } = "";
    public ObservableCollection<ListRow> Lines { get; } = [];

    public override Task LoadAsync() => RunAsync(async () =>
    {
        var (state, record) = await service.DetailAsync(id);
        // Matched against the current session user; this is null if that user is not in
        // state.Users.
        _principal = state.Users.FirstOrDefault(user =>
            user.Id == Ui.Session.User?.Id);
        _deleteFactory = record.FactoryId;
        _deleteCreated = AttendanceDeletion.CreationTimes(state, record);
        Changed(nameof(CanDelete));
        var worker = state.Workers.FirstOrDefault(item => item.Id == record.WorkerId);
        // An IOException from the trace lookup leaves an empty trace, so HasTrace becomes false
        // and loading continues; other exceptions are not caught here.
        try { _traces = await service.TraceAsync(id); }
        catch (IOException)
        {
            _traces = [];
        }
        TraceSummary = ReceiptTracePresentation.Summary(_traces, id);
        Changed(nameof(TraceSummary));
        Changed(nameof(HasTrace));
        // A missing worker or part falls back to a "#id" label rather than failing.
        WorkerName = worker?.FullName ?? $"Công nhân #{record.WorkerId}";
        Initials = worker?.Initials ?? "?";
        WorkerIdText = "ID công nhân: " + Display.Identifier(record.WorkerId);
        PartIdText = "ID bộ phận: " + Display.Identifier(record.PartId);
        PartName = state.Parts.FirstOrDefault(item => item.Id == record.PartId)?.Name ?? $"Bộ phận #{record.PartId}";
        Creator = state.Users.FirstOrDefault(item => item.Id == record.CreatedByUserId)?.FullName ?? "";
        Created = Display.Time(record.CreatedDateTime);
        Total = Display.Money(record.TotalPrice);
        Status = Display.AttendanceStatus(record.Status);
        Note = record.Note;
        Description = record.Description;
        // Null or blank machine and serial names are dropped, so a single name appears alone and
        // no names give an empty string.
        Equipment = string.Join(" · ", new[]
        {
            state.Machines.FirstOrDefault(item => item.Id == record.MachineId)?.Name,
            state.Serials.FirstOrDefault(item => item.Id == record.SerialId)?.Name,
        }.Where(value => !string.IsNullOrWhiteSpace(value)));
        Lines.Clear();
        decimal linesTotal = 0;
        // Only this record's active detail lines are listed, and each line total is rounded with
        // WholeDong before it is summed.
        foreach (var line in state.WorkDataDetails.Where(item => item.WorkDataId == id && item.IsActive))
        {
            var lineTotal = WageAmounts.WholeDong(line.Number * line.Price);
            linesTotal += lineTotal;
            Lines.Add(new ListRow
            {
                Id = line.Id,
                Metadata = "ID sản phẩm: " + Display.Identifier(line.WorkId),
                Name = state.Works.FirstOrDefault(item => item.Id == line.WorkId)?.Name ?? "",
                Subtitle = $"{Display.Quantity(line.Number)} × {Display.Rate(line.Price)}",
                Amount = Display.Money(lineTotal),
            });
        }
        // Any gap between the rounded record total and the sum of rounded lines is shown as an
        // extra row; for example, a record of 10,000 against lines summing to 9,999 adds a row of
        // 1.
        var adjustment = WageAmounts.WholeDong(record.TotalPrice) - linesTotal;
        if (adjustment != 0)
            Lines.Add(new ListRow
            {
                Name = "Điều chỉnh chia tiền theo đồng nguyên",
                Subtitle = "Đối chiếu tổng các dòng với tiền công của phiếu",
                Amount = Display.Money(adjustment),
            });
        // These properties have plain private setters, so one notification per property is raised
        // here after all of them are set.
        foreach (var property in new[]
        {
            nameof(WorkerName), nameof(WorkerIdText), nameof(PartIdText), nameof(Initials),
            nameof(PartName), nameof(Creator), nameof(Created), nameof(Total), nameof(Status),
            nameof(Note), nameof(Description), nameof(Equipment)
        }) Changed(property);
    });
}
