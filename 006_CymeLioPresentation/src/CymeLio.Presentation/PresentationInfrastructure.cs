/*
 * Provides the shared presentation plumbing: Vietnamese-language prompts built on three core
 * dialog calls, a record bundling the services screens receive, content-compared list snapshots,
 * property-change notification, a re-entrancy-guarded async command, attendance trace summaries
 * and export, and vi-VN display formatting. Each default method on the dialog interface routes to
 * ConfirmAsync or SelectManyAsync, so an implementer supplies only AlertAsync, ConfirmAsync and
 * SelectManyAsync. Trace export writes JSON to a temporary file first, then hands that path to the
 * share service.
 */
using System.Collections;
using System.Text.Json;
using System.Windows.Input;
using CymeLio.Core.Models;
using CymeLio.Core.Rules;

namespace CymeLio.Presentation;

public sealed record TemporaryLeaveConfirmation(
    string Group,
    IReadOnlyList<SelectionOption> Workers,
    string ReturnText)
{
    /// <summary>
    /// Puts one worker per line as subtitle · name under a count taken from Workers.Count, so two
    /// workers give a "2 công nhân" header followed by two lines.
    /// </summary>
    public string Message =>
        $"{Group}\n\nTạm nghỉ {Workers.Count} công nhân:\n" +
        string.Join("\n", Workers.Select(worker => $"{worker.Subtitle} · {worker.Name}")) +
        $"\n\n{ReturnText}\nNgười tạm nghỉ không được chia tiền công của nhóm.";
}
public interface IUserDialogs
{
    Task AlertAsync(string title, string message);
    Task<bool> ConfirmAsync(string title, string message, string accept = "Xác nhận");
    /// <summary>
    /// The maximum caps how many options may be picked and defaults to no practical limit.
    /// </summary>
    Task<long[]> SelectManyAsync(string title, IReadOnlyList<SelectionOption> options, int maximum = int.MaxValue);

    Task<bool> ConfirmMachineSaveAsync(string code) =>
        ConfirmAsync("Xác nhận lưu thay đổi", "Lưu thông tin máy " + code + "?", "Lưu máy");

    Task<bool> ConfirmSerialSaveAsync(string code) =>
        ConfirmAsync("Xác nhận lưu thay đổi", "Lưu thông tin Serial " + code + "?", "Lưu Serial");

    Task<bool> ConfirmAttendanceWorkersAsync(string message) =>
        ConfirmAsync("Tạo chấm công", message, "Xác nhận");

    Task<bool> ConfirmCancelAttendanceAsync(string message) =>
        ConfirmAsync("Xác nhận hủy chấm công?", message, "Hủy chấm công");

    Task<bool> ConfirmRemoveAttendanceProductAsync(string message) =>
        ConfirmAsync("Hủy chấm công sản phẩm này?", message, "Bỏ sản phẩm");

    Task<bool> ConfirmTemporaryLeaveAsync(TemporaryLeaveConfirmation confirmation) =>
        ConfirmAsync("Xác nhận tạm nghỉ?", confirmation.Message, "Xác nhận");

    Task<bool> ConfirmWorkerWorkingAsync(string group, SelectionOption worker) =>
        ConfirmAsync(
            "Công nhân này đang làm việc?",
            $"{group}\n\n{worker.Subtitle} · {worker.Name}\n\nXác nhận công nhân đi làm lại trong nhóm.",
            "Xác nhận");

    Task<bool> ConfirmDiscardTemporaryLeaveAsync() =>
        ConfirmAsync(
            "Bỏ lựa chọn?",
            "Các công nhân đã chọn chưa được xác nhận tạm nghỉ.",
            "Bỏ lựa chọn");

    Task<long[]> SelectAttendanceProductsAsync(string title, IReadOnlyList<SelectionOption> options) =>
        SelectManyAsync(title, options);

    Task<long[]> SelectDepartmentsAsync(IReadOnlyList<SelectionOption> options) =>
        SelectManyAsync("Chọn bộ phận", options);

    /// <summary>
    /// Asks with a maximum of one and yields that id only when exactly one value comes back. Any
    /// other result, such as an empty array, becomes null.
    /// </summary>
    async Task<long?> SelectProductDepartmentAsync(IReadOnlyList<SelectionOption> options)
    {
        var values = await SelectManyAsync("Chọn bộ phận", options, 1);
        return values is { Length: 1 } ? values[0] : null;
    }
}

public sealed record PresentationContext(
    IAppNavigator Navigation,
    IUserDialogs Dialogs,
    IFileShare Share,
    CymeLio.Application.CurrentSession Session,
    IVietnamClock Clock,
    CymeLio.Application.IIssueWriter Issues,
    CymeLio.Application.IDeviceContextProvider Device,
    CymeLio.Application.IInternetConnection Internet,
    CymeLio.Application.IAuditWriter? Audit = null)
{
    public ITableExportService? TableExport { get; init; }
    /// <summary>
    /// Unlike the init-only members, these two can be assigned after the context is built.
    /// </summary>
    public IWorkerAttendanceDialogs? WorkerAttendanceDialogs { get; set; }
    public IAttendanceCreationDialogs? AttendanceCreation { get; set; }

    /// <summary>
    /// Optional callback that receives async work; it stays null unless the creator supplies it.
    /// </summary>
    public Action<Func<Task>>? QueueReadObservation { get; init; }
}
/// <summary>
/// Read-only snapshot compared element by element, so records holding it compare by content rather
/// than by reference.
/// </summary>
public sealed class EditValues<T> : IReadOnlyList<T>, IEquatable<EditValues<T>>
{
    private readonly T[] _items;

    /// <summary>
    /// ToArray copies the source, so later changes to the passed sequence do not alter the
    /// snapshot.
    /// </summary>
    public EditValues(IEnumerable<T> values) => _items = values.ToArray();
    public int Count => _items.Length;
    public T this[int index] => _items[index];

    /// <summary>
    /// The comparison depends on order: [1, 2] does not equal [2, 1].
    /// </summary>
    public bool Equals(EditValues<T>? other) =>
        other is not null && _items.AsSpan().SequenceEqual(other._items);

    public override bool Equals(object? obj) => obj is EditValues<T> other && Equals(other);

    /// <summary>
    /// Adds items in the same order Equals compares them, keeping equal snapshots on equal hashes.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var item in _items) hash.Add(item);
        return hash.ToHashCode();
    }

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public static class EditValues
{
    public static EditValues<T> Capture<T>(IEnumerable<T> values) => new(values);
}

public abstract class ObservableObject : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Returns false and raises no event when the value is unchanged. CallerMemberName supplies the
    /// property name when the caller omits it.
    /// </summary>
    protected bool Set<T>(
        ref T field,
        T value,
        [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        Changed(propertyName);
        return true;
    }

    protected void Changed([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
}

public sealed class AsyncCommand(Func<Task> execute) : ICommand
{
    private bool _running;

    public event EventHandler? CanExecuteChanged;
    /// <summary>
    /// The command reports itself disabled for as long as a run is in progress.
    /// </summary>
    public bool CanExecute(object? parameter) => !_running;
    public async void Execute(object? parameter) => await ExecuteAsync();

    public async Task ExecuteAsync()
    {
        // A second call made while a run is pending returns at once without invoking the delegate.
        if (_running) return;
        _running = true;
        // Raised on both entry and exit so bound controls disable and then re-enable.
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        try { await execute(); }
        finally
        {
            _running = false;
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}

internal static class ReceiptTracePresentation
{
    /// <summary>
    /// Produces one block per trace, with blocks separated by a blank line. A null FinishedAt
    /// replaces the end line with a not-yet-completed note. Only the exact value "Server.CRM"
    /// selects the server location; any other value, including null, shows the on-device line.
    /// </summary>
    public static string Summary(AttendanceTrace[] traces, long id) => string.Join(
        "\n\n",
        traces.Select(t => $"{t.ActorName} · {t.Operation} · Phiếu #{id}\n" +
                           $"SessionId: {t.SessionId}\nRequestId: {t.RequestId}\n" +
                           $"Bắt đầu: {t.StartedAt:dd/MM/yyyy HH:mm:ss.fff}\n" +
                           (t.FinishedAt is {} finishedAt
                               ? $"Kết thúc: {finishedAt:dd/MM/yyyy HH:mm:ss.fff} · {t.DurationMs / 1000:N2} giây"
                               : "Đã ghi giao dịch; chưa ghi nhận mốc hoàn tất") +
                           (t.ProcessingLocation == "Server.CRM"
                               ? "\nNơi xử lý: máy chủ CRM"
                               : "\nNơi xử lý: dữ liệu cục bộ trên thiết bị")));

    public static async Task ExportAsync(
        AttendanceTrace[] traces, long id, PresentationContext ui)
    {
        // With no traces the user gets an alert and no file is written.
        if (traces.Length == 0)
        {
            await ui.Dialogs.AlertAsync("Hồ sơ chấm công",
                "Chưa có bản chụp chi tiết cho phiếu này.");
            return;
        }

        // A GUID in "N" form gives 32 hex digits, so repeated exports never overwrite each other's
        // temp file.
        var file = Path.Combine(Path.GetTempPath(),
            "attendance-trace-" + Guid.NewGuid().ToString("N") + ".json");
        // Serializes through the generated AttendanceTraceJson context rather than reflection.
        await File.WriteAllTextAsync(file,
            JsonSerializer.Serialize(traces, AttendanceTraceJson.Default.AttendanceTraceArray));
        await ui.Share.ShareAsync(file, "Hồ sơ chấm công #" + id);
    }
}

public static class Display
{
    /// <summary>
    /// Invariant culture keeps ids free of group separators.
    /// </summary>
    public static string Identifier(long id) => id.ToString(System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Zero and negative ids count as unsaved: 0 gives the unsaved label, while 42 gives "ID: 42".
    /// </summary>
    public static string RecordId(long id) => id is <= 0 ? "ID: Chưa lưu" : "ID: " + Identifier(id);
    /// <summary>
    /// Passes the value through WholeDong, then groups digits with the vi-VN separator, e.g.
    /// 1234567 becomes "1.234.567 đ".
    /// </summary>
    public static string Money(decimal value) => WageAmounts.WholeDong(value).ToString("#,##0", Vietnam) + " đ";
    public static string Rate(decimal value) => Money(value);
    /// <summary>
    /// Always shows two decimals with the vi-VN comma, so 2.5 becomes "2,50".
    /// </summary>
    public static string Quantity(decimal value) => value.ToString("0.00", Vietnam);
    public static string Time(DateTime value) => value.ToString("dd/MM/yyyy · HH:mm", Vietnam);

    /// <summary>
    /// Only status 1 shows the payroll label; null and every other value show the attendance label.
    /// </summary>
    public static string AttendanceStatus(int? payrollStatus) =>
        payrollStatus == 1 ? "Đã tính lương" : "Đã chấm công";

    /// <summary>
    /// IgnoreNonSpace strips tone marks, but đ is a separate letter rather than d plus a mark, so
    /// both sides map it to d by hand; "duc" then matches "Đức". Only the query is trimmed, and an
    /// empty query matches every value.
    /// </summary>
    public static bool Matches(string value, string search)
    {
        const System.Globalization.CompareOptions options =
            System.Globalization.CompareOptions.IgnoreCase |
            System.Globalization.CompareOptions.IgnoreNonSpace;
        var normalized = value.Replace('đ', 'd').Replace('Đ', 'D');
        var query = search.Trim().Replace('đ', 'd').Replace('Đ', 'D');
        return System.Globalization.CultureInfo.InvariantCulture.CompareInfo.IndexOf(
                   normalized, query, options) >= 0;
    }

    public static System.Globalization.CultureInfo Vietnam { get; } =
        System.Globalization.CultureInfo.GetCultureInfo("vi-VN");
}

public sealed record PickerOption(long Id, string Name)
{
    /// <summary>
    /// Uses the same positive-id rule as RecordId.
    /// </summary>
    public bool HasId => Id > 0;
    public string IdText => Display.RecordId(Id);
    /// <summary>
    /// Returns Name so controls that render items through ToString show the label.
    /// </summary>
    public override string ToString() => Name;
}
