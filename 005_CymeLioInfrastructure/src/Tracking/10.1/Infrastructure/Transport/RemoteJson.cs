using System.Text.Json.Serialization;

using CymeLio.Application;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;

namespace CymeLio.Infrastructure.Transport;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]

[JsonSerializable(typeof(RemoteCall))]
[JsonSerializable(typeof(RemoteReply))]

[JsonSerializable(typeof(RemoteLogin))]
[JsonSerializable(typeof(RemoteAccess))]

[JsonSerializable(typeof(ProductLotDirectory))]

[JsonSerializable(typeof(WorkerGroup))]
[JsonSerializable(typeof(Worker))]

[JsonSerializable(typeof(AppPlatform))]
[JsonSerializable(typeof(PermissionArea))]
[JsonSerializable(typeof(MenuId))]

[JsonSerializable(typeof(int))]
[JsonSerializable(typeof(long))]
[JsonSerializable(typeof(int[]))]
[JsonSerializable(typeof(long[]))]

[JsonSerializable(typeof(PermissionArea?))]
[JsonSerializable(typeof(long?))]

public partial class RemoteJson : JsonSerializerContext
{ }
