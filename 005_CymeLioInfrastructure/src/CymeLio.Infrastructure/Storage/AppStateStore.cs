using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using CymeLio.Application;
using CymeLio.Core.Models;

namespace CymeLio.Infrastructure.Storage;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, WriteIndented = false)]
[JsonSerializable(typeof(AppState))]
[JsonSerializable(typeof(RememberedSession))]
[JsonSerializable(typeof(CurrentCredential))]
[JsonSerializable(typeof(AuditEntry))]
[JsonSerializable(typeof(ErrorIssue))]
public partial class AppJsonContext : JsonSerializerContext
{
}
