using System.Text.Json.Serialization;

namespace CymeLio.Core.Models;

// The context of AttendanceModels.cs, whose class-form repeats of the trace records are not built.
[JsonSourceGenerationOptions(
    PropertyNameCaseInsensitive = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(AttendanceTrace))]
[JsonSerializable(typeof(AttendanceTrace[]))]
public partial class AttendanceTraceJson : JsonSerializerContext
{
}
