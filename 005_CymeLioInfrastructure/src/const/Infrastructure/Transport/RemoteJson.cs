namespace CymeLio.Infrastructure.Transport
{
    /// <summary>
    /// Static JSON context for AOT-safe serialization/deserialization of transport DTOs.
    /// </summary>
    [System.Text.Json.Serialization.JsonSourceGenerationOptions(
        PropertyNamingPolicy = System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase)]
    [System.Text.Json.Serialization.JsonSerializable(typeof(CymeLio.Application.RemoteCall))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(CymeLio.Application.RemoteReply))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(CymeLio.Application.RemoteLogin))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(CymeLio.Application.RemoteAccess))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(CymeLio.Application.ProductLotDirectory))]
    public partial class RemoteJson : System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
