/*
 * Immutable display row for one worker attendance record: positional fields hold raw values,
 * init-only properties add ids and payroll status, and computed properties format them through
 * Display and MenuCatalog.
 */
using CymeLio.Core.Navigation;

namespace CymeLio.Presentation.Modules;

public sealed record WorkerAttendanceRow(
    long Id,
    MenuId Menu,
    DateTime AttendanceTime,
    DateTime CreatedAt,
    string Creator,
    string Equipment,
    decimal Amount,
    int Done)
{
    public long FactoryId { get; init; }
    /// <summary>
    /// Only factory ids 1 and 5 have a name; any other id gives an empty string.
    /// </summary>
    public string FactoryName => FactoryId == 1 ? "Xưởng 1" : FactoryId == 5 ? "Xưởng 5" : "";
    public long PartId { get; init; }
    public long CreatorId { get; init; }
    public long MachineId { get; init; }
    public long SerialId { get; init; }
    public long WorkGroupDataId { get; init; }
    public int? PayrollStatus { get; init; }
    /// <summary>
    /// null! means creators must set OpenCommand in the initializer, or it stays null.
    /// </summary>
    public AsyncCommand OpenCommand { get; init; } = null!;
    public string IdText => Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// D6 zero-pads to six digits, so Id 42 gives "#000042".
    /// </summary>
    public string Reference => "#" + Id.ToString("D6");
    public string Department => MenuCatalog.Get(Menu).Title;
    public string AttendanceDay => AttendanceTime.ToString("dd/MM/yyyy", Display.Vietnam);
    public string Created => Display.Time(CreatedAt);
    public string Total => Display.Money(Amount);
    public string Status => Display.AttendanceStatus(PayrollStatus);
}
