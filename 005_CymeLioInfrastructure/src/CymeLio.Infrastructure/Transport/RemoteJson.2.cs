namespace CymeLio.Infrastructure.Transport;

using CymeLio.Application;
using CymeLio.Application.Services;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Source-generated serializer context for transport messages.
/// </summary>
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]

[JsonSerializable(typeof(RemoteCall))]
[JsonSerializable(typeof(RemoteReply))]
[JsonSerializable(typeof(RemoteLogin))]
[JsonSerializable(typeof(RemoteAccess))]

[JsonSerializable(typeof(ProductLotDirectory))]

public partial class RemoteJson : JsonSerializerContext {
}
