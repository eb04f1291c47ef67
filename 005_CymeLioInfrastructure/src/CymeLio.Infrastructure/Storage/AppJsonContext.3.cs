using System.Text.Json;
using System.Text.Json.Serialization;
using CymeLio.Application;
using CymeLio.Core.Models;

namespace CymeLio.Infrastructure.Storage;

[JsonSourceGenerationOptions(WriteIndented = false, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(AppState))]
[JsonSerializable(typeof(RememberedSession))]
[JsonSerializable(typeof(CurrentCredential))]
[JsonSerializable(typeof(AuditEntry))]
[JsonSerializable(typeof(ErrorIssue))]
public partial class AppJsonContext : JsonSerializerContext;
