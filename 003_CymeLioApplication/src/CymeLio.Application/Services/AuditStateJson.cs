using System.Text.Json;
using System.Text.Json.Serialization;
using CymeLio.Core.Models;

namespace CymeLio.Application.Services;

[JsonSerializable(typeof(CymeLio.Core.Models.AppState))]
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
internal partial class AuditStateJson : JsonSerializerContext { }
