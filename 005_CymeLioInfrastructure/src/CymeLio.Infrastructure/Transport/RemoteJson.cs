using System.Text.Json.Serialization;
using CymeLio.Application;

namespace CymeLio.Infrastructure.Transport;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(RemoteCall))]
[JsonSerializable(typeof(RemoteReply))]
[JsonSerializable(typeof(RemoteLogin))]
[JsonSerializable(typeof(RemoteAccess))]
[JsonSerializable(typeof(ProductLotDirectory))]
public partial class RemoteJson : JsonSerializerContext;
