/*
 * Provides one shared JSON serializer context that writes human-readable output.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CymeLio.Application.Services;

internal partial class AuditInputsJson : JsonSerializerContext
{
    /// <summary>
    /// Built once at type initialization, so every caller shares these indented, camelCase options.
    /// </summary>
    public static AuditInputsJson Readable { get; } = new(new JsonSerializerOptions
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    });
}
