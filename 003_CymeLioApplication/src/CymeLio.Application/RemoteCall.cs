/*
 * Describes one remote request as an immutable record: the Operation string names what to do, and
 * the init-only properties carry whatever inputs that operation uses, left at their defaults
 * otherwise. It is shaped for System.Text.Json: the JsonIgnore attributes drop unset optional
 * fields when writing, and JsonRequired makes RequestId mandatory when reading.
 */
using System.Text.Json.Serialization;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;

namespace CymeLio.Application {
public sealed record RemoteCall( string Operation ) {
    public long FactoryId { get; init; }
    /// <summary>
    /// Left out of the written JSON while it is 0, so a call without a target omits the key
    /// entirely.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public long TargetFactoryId { get; init; }
    public Guid DatabaseId { get; init; }
    /// <summary>
    /// Reading fails if the JSON lacks this key; an instance built in code gets a fresh Guid by
    /// default.
    /// </summary>
    [JsonRequired]
    public Guid RequestId { get; init; } = Guid.NewGuid();
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public WorkImportInput? WorkImport { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Reason { get; init; }
    public long Id { get; init; }
    public MenuId Menu { get; init; }
    public Worker? Worker { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ExpectedWorkerVersion { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long[]? ExpectedDepartmentIds { get; init; }
    /// <summary>
    /// Starts as an empty array rather than null, so readers can enumerate it without a null check.
    /// </summary>
    public long[] Ids { get; init; } = Array.Empty<long>();
    public bool? IsWorking { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? ExpectedPauseUntil { get; init; }
    public AttendanceInput? Attendance { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AttendanceDateChange? AttendanceDateChange { get; init; }
    public CatalogInput? Catalog { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ProductLotChange? ProductLot { get; init; }
    public WorkerGroup? Group { get; init; }
    public AppUser? User { get; init; }
    public string Password { get; init; } = "";
    public string? CurrentPassword { get; init; } = "";
    public int[] Permissions { get; init; } = Array.Empty<int>();
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int[]? EditablePermissions { get; init; }
    public PermissionArea? Area { get; init; }
}
}
