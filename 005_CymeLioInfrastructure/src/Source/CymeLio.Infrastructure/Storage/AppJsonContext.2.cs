#pragma warning disable 1591

namespace CymeLio.Infrastructure.Storage
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;
    using global::CymeLio.Application;
    using global::CymeLio.Core.Models;

    /// <summary>
    /// Source-generated JSON metadata for every persisted contract.
    /// </summary>
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        WriteIndented = false)]
    [JsonSerializable(typeof(AppState))]
    [JsonSerializable(typeof(RememberedSession))]
    [JsonSerializable(typeof(CurrentCredential))]
    [JsonSerializable(typeof(AuditEntry))]
    [JsonSerializable(typeof(ErrorIssue))]
    public partial class AppJsonContext : JsonSerializerContext
    {
    }
}
