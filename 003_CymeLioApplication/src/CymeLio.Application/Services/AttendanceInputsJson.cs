using System.Text.Json.Serialization;

namespace CymeLio.Application.Services;

internal partial class AuditInputsJson : JsonSerializerContext
{
}
