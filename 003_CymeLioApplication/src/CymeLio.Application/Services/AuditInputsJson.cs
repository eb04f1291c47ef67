using System.Buffers;
using System.Collections.Frozen;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CymeLio.Application.Services;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(AttendanceInput))]
[JsonSerializable(typeof(AttendanceResult))]
[JsonSerializable(typeof(CatalogInput))]
internal partial class AuditInputsJson : JsonSerializerContext;
