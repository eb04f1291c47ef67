/*
 * Holds the whole persisted application state as one JSON-serializable object: entity lists,
 * per-group pause deadlines, pending audit and attendance traces, plus a few optional legacy
 * sections. New entity ids come from AllocateId, which prefers an injected IdGenerator and
 * otherwise falls back to NextId over the existing list. ResetExpiredPauses is called with the
 * current time to lift pauses whose deadline has passed.
 */
using System.Text.Json.Serialization;

namespace CymeLio.Core.Models;

public sealed class AppState
{
    public bool X1RemovalProductsInstalled { get; set; }
    public Guid DatabaseId { get; set; }

    /// <summary>
    /// Read and written under the JSON key "workerParts", not the property name, and left out of
    /// the output while null.
    /// </summary>
    [JsonPropertyName("workerParts")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LegacyWorkerDepartmentLink[]? LegacyDepartmentLinks { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AttendanceHistoryDetails? AttendanceHistory { get; set; }

    /// <summary>
    /// Never serialized, so a freshly deserialized state has no generator until one is assigned
    /// again.
    /// </summary>
    [JsonIgnore]
    public Func<Type, long>? IdGenerator { get; set; }

    /// <summary>
    /// When a generator is set, its value is returned and the items are ignored; otherwise the id
    /// is max existing Id plus one.
    /// </summary>
    public long AllocateId<T>(IEnumerable<T> items) where T : Entity =>
        IdGenerator?.Invoke(typeof(T)) ?? NextId(items);

    public int SchemaVersion { get; set; } = 1;
    public List<Factory> Factories { get; set; } = [];
    public List<Worker> Workers { get; set; } = [];
    public List<WorkerFactoryMembership> WorkerFactoryMemberships { get; set; } = [];
    public List<Part> Parts { get; set; } = [];
    public List<WorkerGroup> WorkerGroups { get; set; } = [];
    public List<WorkerGroupDetail> WorkerGroupDetails { get; set; } = [];
    public List<Machine> Machines { get; set; } = [];
    public List<Serial> Serials { get; set; } = [];
    public List<Work> Works { get; set; } = [];
    public List<WorkGroupData> WorkGroupData { get; set; } = [];
    public List<WorkData> WorkData { get; set; } = [];
    public List<WorkDataDetail> WorkDataDetails { get; set; } = [];
    public List<AppUser> Users { get; set; } = [];
    public List<UserType> UserTypes { get; set; } = [];
    public Dictionary<long, DateTime> GroupPauseUntil { get; set; } = [];
    public List<AuditEntry> PendingAudit { get; set; } = [];
    public List<AttendanceTrace> AttendanceTraces { get; set; } = [];

    /// <summary>
    /// Returns true when at least one pause expired, so the caller can tell whether state changed.
    /// </summary>
    public bool ResetExpiredPauses(DateTime now)
    {
        // Materialized with ToArray because the loop removes keys from the same dictionary, which
        // would break a live enumeration.
        var expired = GroupPauseUntil.Where(item => item.Value <= now).Select(item => item.Key).ToArray();
        foreach (var id in expired)
        {
            var group = WorkerGroupDetails.FirstOrDefault(item => item.Id == id);
            // Only a group currently marked 1 is restored to 0; a missing group still has its
            // pause entry removed.
            if (group is not null && group.IsDeleted == 1)
                group.IsDeleted = 0;
            GroupPauseUntil.Remove(id);
        }

        return expired.Length > 0;
    }

    /// <summary>
    /// Ids {3, 7} give 8, and an empty list gives 0 + 1 = 1 through DefaultIfEmpty; checked throws
    /// OverflowException if the max is long.MaxValue.
    /// </summary>
    public static long NextId<T>(IEnumerable<T> items)
        where T : Entity => checked(items.Select(item => item.Id).DefaultIfEmpty().Max() + 1);
}

public sealed record AttendanceHistoryDetails(WorkData[] AdditionalGroupReceipts)
{
    public string PermissionStamp { get; init; } = "";
}

public sealed record AttendanceAuditData(string Summary,
    AttendanceAuditSnapshot? Before,
    AttendanceAuditSnapshot? After);

public sealed record AttendanceAuditWorker(long Id, string Code, string FullName);
