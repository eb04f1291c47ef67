namespace CymeLio.Tracking.Contracts
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Tracking.Contracts.ClientAuditBatch))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Tracking.Contracts.ClientAuditReceipt))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CymeLio.Tracking.Contracts.ClientAuditPage))]
    public partial class ClientAuditJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
