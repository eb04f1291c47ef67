using System.Text.Json;
using System.Text.Json.Serialization;
using CymeLio.Core.Models;

namespace CymeLio.Tracking.Contracts;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(ClientAuditBatch))]
[JsonSerializable(typeof(ClientAuditReceipt))]
[JsonSerializable(typeof(ClientAuditPage))]
public partial class ClientAuditJson : JsonSerializerContext;
