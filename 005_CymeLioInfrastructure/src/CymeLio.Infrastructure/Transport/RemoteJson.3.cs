using System.Text.Json.Serialization;
using System.Text.Json;
using CymeLio.Application;

namespace CymeLio.Infrastructure.Transport;

[JsonSerializable(typeof(RemoteCall))]
[JsonSerializable(typeof(RemoteReply))]
[JsonSerializable(typeof(RemoteLogin))]
[JsonSerializable(typeof(RemoteAccess))]
[JsonSerializable(typeof(ProductLotDirectory))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
public partial class RemoteJson : JsonSerializerContext;
