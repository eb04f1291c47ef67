namespace CymeLio.Infrastructure.Storage
{
    using global::System.Text.Json.Serialization;

    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, WriteIndented = false)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Core.Models.AppState))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Application.RememberedSession))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Application.CurrentCredential))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Core.Models.AuditEntry))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Core.Models.ErrorIssue))]
    public partial class AppJsonContext : JsonSerializerContext
    {
    }
}
