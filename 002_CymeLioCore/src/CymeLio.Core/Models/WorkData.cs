/*
 * Records one piece of work done by a worker on a machine, with its total price, completion value
 * and creation stamp. The attendance date comes from the optional Date, or from the creation date
 * when Date is absent. The attendance time joins that date with the creation time of day. The
 * payroll lock is read from either the unmapped PayrollLocked flag or a Status of 1.
 */
namespace CymeLio.Core.Models;

public sealed record WorkData : FactoryEntity
{
    /// <summary>
    /// Not stored in the database, and left out of JSON when null.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public int? Status { get; set; }

    public long WorkGroupDataId { get; set; }

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public long? ProductionBatchId { get; set; }

    public long WorkerId { get; set; }

    public long MachineId { get; set; }

    public long SerialId { get; set; }

    public long PartId { get; set; }

    public decimal TotalPrice { get; set; }

    public string Note { get; set; } = "";

    public string Description { get; set; } = "";

    public int Done { get; set; }

    /// <summary>
    /// Not stored in the database, and left out of JSON when false, its default.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public bool PayrollLocked { get; set; }

    public long CreatedByUserId { get; set; }
    public DateTime CreatedDateTime { get; set; }

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public DateOnly? Date { get; set; }

    /// <summary>
    /// A set Date wins even when it differs from the day of CreatedDateTime.
    /// </summary>
    public DateOnly AttendanceDate() =>
        Date ?? DateOnly.FromDateTime(CreatedDateTime);

    /// <summary>
    /// Only the date part can change; the clock time always comes from CreatedDateTime, so a
    /// backdated entry keeps its original time of day.
    /// </summary>
    public DateTime AttendanceTime() =>
        AttendanceDate().ToDateTime(TimeOnly.FromDateTime(CreatedDateTime));

    /// <summary>
    /// A null Status or any value other than 1 counts as unlocked unless PayrollLocked is true.
    /// </summary>
    public bool IsLockedForPayroll() =>
        PayrollLocked || Status == 1;
}
