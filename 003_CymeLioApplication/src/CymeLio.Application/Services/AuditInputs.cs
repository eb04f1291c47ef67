/*
 * Turns attendance, catalog and worker inputs into JSON strings for audit snapshots, using the
 * type info from AuditInputsJson and AuditStateJson.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using CymeLio.Application.Services;
using CymeLio.Core.Models;

namespace CymeLio.Application.Services;

public static class AuditInputs
{
    /// <summary>
    /// Serializes the input as given, with no fields cleared.
    /// </summary>
    public static string Attendance(AttendanceInput input) => JsonSerializer.Serialize(input, AuditInputsJson.Readable.AttendanceInput);

    /// <summary>The per-item <c>note</c> is dropped so the snapshot carries no private content.</summary>
    public static string Catalog(CatalogInput input) => JsonSerializer.Serialize(input with { Note = null }, AuditInputsJson.Readable.CatalogInput);

    /// <summary>
    /// Places the serialized worker under "worker" and the part ids as a numeric array under
    /// "partIds", then writes the object with the Readable options.
    /// </summary>
    public static string Worker(Worker worker, IReadOnlyCollection<long> parts) => new JsonObject
    {
        ["worker"] = JsonSerializer.SerializeToNode(worker, AuditStateJson.Default.Worker),
        ["partIds"] = new JsonArray(parts.Select(id => JsonValue.Create(id)).ToArray()),
    }.ToJsonString(AuditInputsJson.Readable.Options);
}
