using System.Text.Json.Serialization;

namespace CymeLio.Core.Models
{
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true)]
    [JsonSerializable(typeof(AttendanceSessionSummary))]
    public partial class AttendanceSessionJson : JsonSerializerContext
    {
    }
}
