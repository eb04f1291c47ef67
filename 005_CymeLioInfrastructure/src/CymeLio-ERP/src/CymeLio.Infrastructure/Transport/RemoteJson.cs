namespace CymeLio.Infrastructure.Transport;

using System.Text.Json.Serialization;
using CymeLio.Application;

[JsonSerializable(typeof(RemoteCall))]
[JsonSerializable(typeof(RemoteReply))]
[JsonSerializable(typeof(RemoteLogin))]
[JsonSerializable(typeof(RemoteAccess))]
[JsonSerializable(typeof(ProductLotDirectory))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
public partial class RemoteJson : JsonSerializerContext;
