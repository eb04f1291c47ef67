using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using CymeLio.Core.Models;
using CymeLio.Application;

namespace CymeLio.Infrastructure.Storage
{
    [JsonSourceGenerationOptions(
        WriteIndented = false,
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    [JsonSerializable(typeof(AppState))]
    [JsonSerializable(typeof(RememberedSession))]
    [JsonSerializable(typeof(CurrentCredential))]
    [JsonSerializable(typeof(AuditEntry))]
    [JsonSerializable(typeof(ErrorIssue))]
    public partial class AppJsonContext : JsonSerializerContext;
}
