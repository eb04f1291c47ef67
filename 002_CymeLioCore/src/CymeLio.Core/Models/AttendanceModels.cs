/*
 * Immutable data shapes for one recorded attendance operation: a trace holds request, actor and
 * timing metadata, a device context, receipt snapshots with their item lines, and a list of steps.
 * All properties are init-only. The constructors assign every positional argument, while members
 * outside a constructor (Unit, Model, OperatingSystem) can only be set through an object
 * initializer. JSON goes through the source-generated AttendanceTraceJson context, for one trace
 * or an array of them. That context writes camelCase names and matches names case-insensitively
 * when reading.
 */
using System.Text.Json.Serialization;

namespace CymeLio.Core.Models;

/// <summary>
/// Constructor parameter names match the property names, so System.Text.Json can bind them when it
/// builds instances through this constructor.
/// </summary>
public sealed class AttendanceReceiptLine
{
    /// <summary>
    /// Amount is stored as passed; nothing here checks it against Quantity times UnitPrice.
    /// </summary>
    public AttendanceReceiptLine(long ProductId, string ProductName, decimal Quantity, decimal UnitPrice, decimal Amount)
    {
        this.ProductId = ProductId;
        this.ProductName = ProductName;
        this.Quantity = Quantity;
        this.UnitPrice = UnitPrice;
        this.Amount = Amount;
    }

    public long ProductId { get; init; }
    public string ProductName { get; init; } = "";
    public decimal Quantity { get; init; }
    public decimal UnitPrice { get; init; }
    public decimal Amount { get; init; }
    /// <summary>
    /// Unit is not a constructor argument. It stays null unless set in an initializer, and while
    /// null it is left out of the JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Unit { get; init; }
}

public sealed class AttendanceReceiptSnapshot
{
    public AttendanceReceiptSnapshot(
        long Id,
        long WorkerId,
        string WorkerCode,
        string WorkerName,
        string Department,
        string Machine,
        string Serial,
        long GroupId,
        bool Deleted,
        decimal Total,
        string Note,
        string Description,
        AttendanceReceiptLine[] Lines)
    {
        this.Id = Id;
        this.WorkerId = WorkerId;
        this.WorkerCode = WorkerCode;
        this.WorkerName = WorkerName;
        this.Department = Department;
        this.Machine = Machine;
        this.Serial = Serial;
        this.GroupId = GroupId;
        this.Deleted = Deleted;
        this.Total = Total;
        this.Note = Note;
        this.Description = Description;
        // A null argument replaces the empty-array default below, so Lines can be null after
        // construction.
        this.Lines = Lines;
    }

    public long Id { get; init; }
    public long WorkerId { get; init; }
    public string WorkerCode { get; init; } = "";
    public string WorkerName { get; init; } = "";
    public string Department { get; init; } = "";
    public string Machine { get; init; } = "";
    public string Serial { get; init; } = "";
    public long GroupId { get; init; }
    /// <summary>
    /// Deleted is only a flag. A deleted snapshot still keeps its Total and Lines.
    /// </summary>
    public bool Deleted { get; init; }
    public decimal Total { get; init; }
    public string Note { get; init; } = "";
    public string Description { get; init; } = "";
    public AttendanceReceiptLine[] Lines { get; init; } = Array.Empty<AttendanceReceiptLine>();
}

public sealed class AttendanceTrace
{
    /// <summary>
    /// Only FactoryId and SourceDatabaseId are dropped from output when null. FinishedAt,
    /// DurationMs and WallDurationMs are still written, as explicit nulls.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? FactoryId { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? SourceDatabaseId { get; init; }
    public Guid Id { get; init; }
    public int Revision { get; init; }
    public string SessionId { get; init; } = "";
    public string AppSessionId { get; init; } = "";
    public string RequestId { get; init; } = "";
    public string CorrelationId { get; init; } = "";
    public string Operation { get; init; } = "";
    public string Application { get; init; } = "";
    /// <summary>
    /// Defaults to a context of four empty strings, so Device is never null unless something
    /// assigns null.
    /// </summary>
    public DeviceContext Device { get; init; } = new("", "", "", "");
    public long ActorId { get; init; }
    public string ActorAccount { get; init; } = "";
    public string ActorName { get; init; } = "";
    public DateTime StartedAt { get; init; }
    public DateTime RecordedAt { get; init; }
    public DateTime? FinishedAt { get; init; }
    public double? DurationMs { get; init; }
    public double? WallDurationMs { get; init; }
    public bool ClockChanged { get; init; }
    public string Outcome { get; init; } = "";
    public string ProcessingLocation { get; init; } = "";
    public string BusinessServerCall { get; init; } = "";
    public string RequestBody { get; init; } = "";
    public string ResponseBody { get; init; } = "";
    /// <summary>
    /// Receipts and Steps default to empty arrays, so a trace built without them serializes as []
    /// rather than null.
    /// </summary>
    public AttendanceReceiptSnapshot[] Receipts { get; init; } = Array.Empty<AttendanceReceiptSnapshot>();
    public TraceStep[] Steps { get; init; } = Array.Empty<TraceStep>();
}

public sealed class DeviceContext
{
    /// <summary>
    /// Model and OperatingSystem are outside this constructor and stay empty unless set in an
    /// initializer.
    /// </summary>
    public DeviceContext(
        string Version,
        string DeviceName,
        string DeviceId,
        string Platform)
    {
        this.Version = Version;
        this.DeviceName = DeviceName;
        this.DeviceId = DeviceId;
        this.Platform = Platform;
    }

    public string Version { get; init; } = "";
    public string DeviceName { get; init; } = "";
    public string DeviceId { get; init; } = "";
    public string Platform { get; init; } = "";
    public string Model { get; init; } = "";
    public string OperatingSystem { get; init; } = "";
}

public sealed class TraceStep
{
    /// <summary>
    /// Every field is positional. The Outcome and Detail strings are stored as given, with no check
    /// against a fixed set of values.
    /// </summary>
    public TraceStep(int Sequence, string Name, string Location, DateTime Time, double ElapsedMs, string Outcome, string Detail)
    {
        this.Sequence = Sequence;
        this.Name = Name;
        this.Location = Location;
        this.Time = Time;
        this.ElapsedMs = ElapsedMs;
        this.Outcome = Outcome;
        this.Detail = Detail;
    }

    public int Sequence { get; init; }
    public string Name { get; init; } = "";
    public string Location { get; init; } = "";
    public DateTime Time { get; init; }
    public double ElapsedMs { get; init; }
    public string Outcome { get; init; } = "";
    public string Detail { get; init; } = "";
}

[JsonSourceGenerationOptions(
    PropertyNameCaseInsensitive = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(AttendanceTrace))]
[JsonSerializable(typeof(AttendanceTrace[]))]
public partial class AttendanceTraceJson : JsonSerializerContext
{
}
