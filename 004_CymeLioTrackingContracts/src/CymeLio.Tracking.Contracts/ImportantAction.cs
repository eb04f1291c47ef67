/*
 * Turns an audit entry into a short Vietnamese headline for the important-action feed, or returns
 * null when the entry is not worth showing. Describe tries these cases in order: an active worker
 * profile whose part fields changed, a request with no changes array (product edits or a failed
 * catalog save), product rows inside the changes array, and then worker-part assignment rows.
 * Money formats prices and Short caps the length of each returned text. JSON parse errors and
 * value-read errors end as null rather than an exception.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using CymeLio.Core.Models;

namespace CymeLio.Tracking.Contracts;


public static class ImportantActionRules
{
    /// <summary>
    /// The first matching case wins, so product changes outrank assignment changes found in the
    /// same request.
    /// </summary>
    public static ImportantAction? Describe(AuditEntry entry)
    {
        try
        {
            // A change counts as a department move only when the profile is still active
            // afterwards and partId or subPartId is among the changed fields.
            if (entry.WorkerAudit is { After.IsActive: true } profile && profile.ChangedFields.Any(field => field is "partId" or "subPartId"))
                return new ImportantAction(entry, "WorkerDepartment", "Đổi bộ phận công nhân", Short(profile.After.FullName + " · " + profile.Summary));
            var request = JsonNode.Parse(entry.Request);
            if (request?["changes"] is not JsonArray changes)
            {
                // Without a changes array, a failed save is recognised when the entry failed, its
                // operation starts with catalog. and the request kind reads "3". Otherwise only
                // entries whose entity type is works get through.
                var saveFailed = !entry.Success && entry.Operation.StartsWith("catalog.", StringComparison.Ordinal) && request?["kind"]?.ToString() == "3";
                if (entry.EntityType != "works" && !saveFailed) return null;
                return new ImportantAction(entry, "Product", saveFailed ? "Lưu sản phẩm thất bại" : "Thay đổi sản phẩm", saveFailed ? "Thử lưu " + request?["name"] + ", đơn giá " + Money(request?["price"]) + ". Chưa xác nhận thay đổi dữ liệu." : Short(entry.Description));
            }
            var productChanges = changes.OfType<JsonObject>().Where(c => c["entity"]?.ToString() == "works").ToArray();
            if (productChanges.Length > 0)
            {
                var messages = productChanges.Select(c => {
                    var before = c["before"]; var after = c["after"];
                    var name = after?["name"]?.ToString() ?? before?["name"]?.ToString() ?? "Sản phẩm #" + c["id"]?.ToString();
                    // For each change the first rule wins: delete, then add (no before), then
                    // price, then name, and otherwise a generic update.
                    if (c["action"]?.ToString() == "delete") return "Xóa " + name + " khỏi danh sách đang dùng";
                    if (before is null) return "Thêm " + name + ", đơn giá " + Money(after?["price"]);
                    // Prices are compared by raw JSON text, so the same amount written
                    // differently, such as 2000 versus 2000.0, still reads as a price change.
                    if (before["price"]?.ToJsonString() != after?["price"]?.ToJsonString()) return name + ": " + Money(before["price"]) + " → " + Money(after?["price"]);
                    if (before["name"]?.ToString() != after?["name"]?.ToString()) return "Tên sản phẩm: " + before["name"] + " → " + after?["name"];
                    return "Cập nhật " + name + " · xem chi tiết các trường đã đổi";
                });
                return new ImportantAction(entry, "Product", "Sản phẩm chấm công", Short(string.Join("; ", messages)));
            }

            var assignmentChanges = changes.OfType<JsonObject>().Where(c => c["entity"]?.ToString() == "workerParts").ToArray();
            // If any worker row in the same batch becomes deleted, the whole entry is dropped, so
            // assignment rows changed alongside it are not shown.
            if (changes.OfType<JsonObject>().Any(c => c["entity"]?.ToString() == "workers" && c["after"]?["isDeleted"]?.GetValue<int>() > 0)) return null;
            if (assignmentChanges.Length == 0) return null;
            var movements = new List<string>();
            foreach (var change in assignmentChanges)
            {
                var before = change["before"]; var after = change["after"];
                // A missing row or missing isDeleted reads as inactive. A null before with after
                // isDeleted 0 goes false to true and is an addition; before 0 with after 1 is a
                // removal; an unchanged state is skipped.
                var wasActive = before?["isDeleted"]?.GetValue<int>() == 0; var isActive = after?["isDeleted"]?.GetValue<int>() == 0;
                if (wasActive == isActive) continue;
                var id = (after ?? before)?["partId"]?.ToString() ?? "?";
                // Department names come from the request's departments map, keyed by the partId
                // text, with a numbered label as the fallback.
                var department = request?["departments"]?[id]?.ToString() ?? "Bộ phận #" + id;
                movements.Add((isActive ? "thêm " : "bỏ ") + department);
            }
            if (movements.Count == 0) return null;
            var workers = request?["workers"] as JsonArray;
            // Empty names are dropped, and the name prefix is added only when at least one name
            // remains.
            var people = workers is null ? "" : string.Join(", ", workers.Select(n => n?.ToString()).Where(n => !string.IsNullOrEmpty(n)));
            return new ImportantAction(entry, "WorkerDepartment", "Đổi bộ phận công nhân", Short((people.Length > 0 ? people + ": " : "") + string.Join("; ", movements)));
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException) { return null; }
    }
    // Tiền VND luôn nguyên giá trị: không làm tròn bằng kiểu decimal mặc định của Currency.
    private static readonly CultureInfo Vietnam = CultureInfo.GetCultureInfo("vi-VN");
    /// <summary>
    /// Parses with the invariant culture, truncates the fraction and groups digits per vi-VN, so
    /// "120000.75" becomes 120000 with grouping and " đ". A null or non-numeric value gives "chưa
    /// có giá".
    /// </summary>
    private static string Money(JsonNode? value)
        => decimal.TryParse(value?.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount)
            ? decimal.Truncate(amount).ToString("#,##0", Vietnam) + " đ" : "chưa có giá";
    /// <summary>
    /// Text longer than 600 characters keeps its first 597 plus one ellipsis character, 598 in all.
    /// </summary>
    private static string Short(string value) => value.Length <= 600 ? value : value[..597] + "…";
}
