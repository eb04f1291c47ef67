/*
 * Produces audit records by comparing two JSON snapshots of the application state. Capture
 * serializes an AppState cut down to the collections that an operation name touches. Describe runs
 * Capture again on the current state and compares the result with an earlier snapshot, matching
 * items by "id". For a fair comparison, the earlier snapshot should come from Capture with the
 * same operation before the state changes. Describe returns a JSON details string, the first
 * changed entity, its id and action, and a worker-name suffix, and permission operations also get
 * per-factory added and removed id lists.
 */
namespace CymeLio.Application.Services;

using System.Text.Json;
using System.Text.Json.Nodes;
using CymeLio.Core.Models;

public static class AuditChanges
{
    // Chỉ giữ các domain thực sự thay đổi trong operation hiện tại.
    public static JsonObject Capture(AppState state, string operation = "")
    {
        // Any collection not kept becomes an empty list. For example, "attendance.save" keeps only
        // WorkData, WorkDataDetails and WorkGroupData. The permission test runs first, so
        // "users.permissions" keeps only ids, delegates and grants and never a full user row with
        // the masked password.
        var pruned = new AppState
        {
            Workers = Includes(operation, "workers", "maintenance") ? state.Workers : [],
            Parts = Includes(operation, "catalog", "maintenance") ? state.Parts : [],
            Machines = Includes(operation, "catalog", "maintenance") ? state.Machines : [],
            Serials = Includes(operation, "catalog", "maintenance") ? state.Serials : [],
            Works = Includes(operation, "catalog", "maintenance") ? state.Works : [],
            WorkData = Includes(operation, "attendance") ? state.WorkData : [],
            WorkDataDetails = Includes(operation, "attendance") ? state.WorkDataDetails : [],
            WorkGroupData = Includes(operation, "attendance") ? state.WorkGroupData : [],
            WorkerGroups = Includes(operation, "groups", "maintenance") ? state.WorkerGroups : [],
            WorkerGroupDetails = Includes(operation, "groups", "maintenance") ? state.WorkerGroupDetails : [],
            Users = IsPermissionChange(operation)
                ? state.Users.Select(u => new AppUser { Id = u.Id, DelegateIds = u.DelegateIds, FactoryGrants = u.FactoryGrants }).ToList()
                : Includes(operation, "users")
                    ? state.Users.Select(u => u with { Password = "[ĐÃ ẨN]" }).ToList()
                    : [],
            GroupPauseUntil = Includes(operation, "groups") ? state.GroupPauseUntil : []
        };
        // Describe reads keys such as "id", "isDeleted" and "workerId", so the serializer context
        // must produce these names.
        return JsonSerializer.SerializeToNode(pruned, AuditStateJson.Default.AppState)!.AsObject();
    }

    private static bool IsPermissionChange(string operation) => operation is "users.permissions" or "users.wpf-attendance-manager";
    /// <summary>
    /// An empty operation or any "demo." operation keeps every collection. A prefix only matches
    /// when a dot follows it, so the bare name "users" keeps nothing guarded by Includes.
    /// </summary>
    private static bool Includes(string operation, params string[] prefixes)
        => operation.Length == 0 || prefixes.Any(p => operation.StartsWith(p + ".", StringComparison.Ordinal)) || operation.StartsWith("demo.", StringComparison.Ordinal);

    public static (string Details, string EntityType, long EntityId, string Action, string Description) Describe(JsonObject before, AppState state, string operation = "")
    {
        // If the earlier snapshot pruned a collection that this capture keeps, every item in it
        // counts as a create.
        var after = Capture(state, operation); var changes = new JsonArray(); string entity = "", action = "update"; long id = 0;
        foreach (var collection in after)
        {
            if (collection.Value is not JsonArray currentItems) continue;
            var previousItems = before[collection.Key] as JsonArray ?? new JsonArray();
            // Items without an id are skipped on both sides. A duplicate id makes ToDictionary
            // throw.
            var previous = previousItems.Where(n => n?["id"] is not null).ToDictionary(n => n!["id"]!.GetValue<long>(), n => n);
            foreach (var item in currentItems.Where(n => n?["id"] is not null))
            {
                var current = item!["id"]!.GetValue<long>();
                // Removing matched ids leaves only the items that disappeared, and the loop after
                // this one reports them as deletes.
                previous.Remove(current, out var old);
                if (JsonNode.DeepEquals(old, item)) continue;
                // Only a soft delete, where isDeleted goes from 0 to a positive value, is a
                // "delete". A restore, or an old item without isDeleted, is an "update".
                var change = old is null ? "create" : ((item["isDeleted"]?.GetValue<int>() > 0 && old["isDeleted"]?.GetValue<int>() == 0) ? "delete" : "update");
                // The first changed item in collection order sets the summary. Removed items never
                // set it, so a delete-only result keeps entity "", id 0 and "update".
                if (entity.Length == 0) { entity = collection.Key; id = current; action = change; }
                changes.Add(new JsonObject { ["entity"] = collection.Key, ["id"] = current, ["action"] = change, ["before"] = old?.DeepClone(), ["after"] = item.DeepClone() });
            }
            foreach (var removed in previous)
                changes.Add(new JsonObject { ["entity"] = collection.Key, ["id"] = removed.Key, ["action"] = "delete", ["before"] = removed.Value.DeepClone() });
        }
        // Notes are removed after the comparison, so a change that touches only the note still
        // leaves an entry.
        foreach (var change in changes.OfType<JsonObject>().Where(change => change["entity"]?.ToString() == "serials"))
        {
            (change["before"] as JsonObject)?.Remove("note");
            (change["after"] as JsonObject)?.Remove("note");
        }
        var workChanges = changes.OfType<JsonObject>().Where(n => n["entity"]?.GetValue<string>() == "workData").ToArray();
        var workerChanges = changes.OfType<JsonObject>().Where(n => n["entity"]?.ToString() == "workers").ToArray();
        var affectedWorkers = workerChanges.Select(n => n["id"]!.GetValue<long>()).ToHashSet();
        // Worker names are looked up in the current state, so a worker that was removed outright
        // adds no name, and nulls are dropped.
        var workerNames = workChanges.Select(n => state.Workers.FirstOrDefault(w => w.Id == n["after"]?["workerId"]?.GetValue<long>())?.FullName)
            .Concat(state.Workers.Where(w => affectedWorkers.Contains(w.Id)).Select(w => w.FullName))
            .Where(n => n != null).Distinct().ToArray();
        var root = new JsonObject { ["changes"] = changes, ["workers"] = new JsonArray(workerNames.Select(n => JsonValue.Create(n)).ToArray()) };
        if (IsPermissionChange(operation))
        {
            root["auditKind"] = "decision";
            var permissionChanges = new JsonArray();
            foreach (var change in changes.OfType<JsonObject>())
            {
                // Key 0 holds the delegate ids and the other keys hold factory grants. A created
                // or removed user has one side with only key 0, and it is empty.
                var oldPermissions = Permissions(change["before"]); var newPermissions = Permissions(change["after"]);
                foreach (var factoryId in oldPermissions.Keys.Union(newPermissions.Keys).Order())
                {
                    var oldIds = oldPermissions.GetValueOrDefault(factoryId) ?? []; var newIds = newPermissions.GetValueOrDefault(factoryId) ?? [];
                    var added = newIds.Except(oldIds).Order().ToArray(); var removed = oldIds.Except(newIds).Order().ToArray();
                    // Example: old {0:[1], 5:[2,3]} and new {0:[1], 5:[3], 7:[]} produce factory 5
                    // with removed [2], and factory 7 with no ids but membershipAdded true.
                    if (added.Length != 0 || removed.Length != 0 || oldPermissions.ContainsKey(factoryId) != newPermissions.ContainsKey(factoryId))
                        permissionChanges.Add(new JsonObject
                        {
                            ["factoryId"] = factoryId,
                            ["added"] = new JsonArray(added.Select(id => JsonValue.Create(id)).ToArray()),
                            ["removed"] = new JsonArray(removed.Select(id => JsonValue.Create(id)).ToArray()),
                            ["membershipAdded"] = factoryId > 0 && !oldPermissions.ContainsKey(factoryId) && newPermissions.ContainsKey(factoryId)
                        });
                }
            }
            root["permissionChanges"] = permissionChanges;
        }

        // Collects partId and subPartId from both sides of each worker change, null included, so
        // moves report both the old and the new department.
        var affectedParts = workerChanges
            .SelectMany(n => new[] { n["before"], n["after"] })
            .SelectMany(w => new[] { w?["partId"]?.GetValue<long>(), w?["subPartId"]?.GetValue<long>() })
            .ToHashSet();
        var parts = new JsonObject();
        foreach (var part in state.Parts.Where(p => affectedParts.Contains(p.Id)))
            parts[part.Id.ToString()] = part.Name;
        if (parts.Count > 0) root["departments"] = parts;

        // A workDataDetails change with no after side, such as a removal, adds id 0 here.
        var workIds = changes.OfType<JsonObject>()
            .Where(n => n["entity"]?.GetValue<string>() == "workDataDetails")
            .Select(n => n["after"]?["workId"]?.GetValue<long>() ?? 0L)
            .ToHashSet();
        var works = new JsonObject();
        foreach (var work in state.Works.Where(w => workIds.Contains(w.Id)))
            works[work.Id.ToString()] = work.Name;
        if (works.Count > 0) root["products"] = works;
        // Both snapshots hold an empty pause list when their operation lacks "groups", so a
        // difference only shows when the earlier snapshot differs.
        if (!JsonNode.DeepEquals(before["groupPauseUntil"], after["groupPauseUntil"]))
            root["pauseUntil"] = new JsonObject { ["before"] = before["groupPauseUntil"]?.DeepClone(), ["after"] = after["groupPauseUntil"]?.DeepClone() };
        return (root.ToJsonString(AuditInputsJson.Readable.Options), entity, id, action, workerNames.Length == 0 ? "" : " · Công nhân: " + string.Join(", ", workerNames));
    }

    private static Dictionary<long, int[]> Permissions(JsonNode? user)
    {
        // Add throws on a repeated factoryId, or on a grant with factoryId 0, because that key is
        // taken by the delegate ids.
        Dictionary<long, int[]> result = new() { [0] = ReadIds(user?["delegateIds"]) };
        foreach (JsonNode? grant in user?["factoryGrants"] as JsonArray ?? [])
            result.Add(grant!["factoryId"]!.GetValue<long>(), ReadIds(grant["permissionIds"]));
        return result;
    }

    /// <summary>
    /// A missing or non-array value gives an empty array.
    /// </summary>
    internal static int[] ReadIds(JsonNode? value)
        => (value as JsonArray ?? []).Select(id => id!.GetValue<int>()).ToArray();
}
