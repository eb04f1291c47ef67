/*
 * Data shapes for a client's batch of audit entries, the server's receipt listing accepted and
 * duplicate ids, and a page of entries. The source-generated context at the end serializes all
 * three with camelCase names and reads property names case-insensitively.
 */
using System.Text.Json.Serialization;
using CymeLio.Core.Models;

namespace CymeLio.Tracking.Contracts;

/// <summary>Client audit.</summary>
public sealed class ClientAuditBatch
{
    /// <summary>
    /// Defaults to an empty list, so a batch whose JSON omits entries still has a non-null, empty
    /// collection.
    /// </summary>
    public IReadOnlyList<AuditEntry> Entries { get; init; } = [];
}

/// <summary>Response du serveur for a client audit batch.</summary>
public sealed class ClientAuditReceipt
{
    public IReadOnlyList<Guid> AcceptedIds { get; init; } = [];

    public IReadOnlyList<Guid> DuplicateIds { get; init; } = [];

    public string Message { get; init; } = string.Empty;

    public long LatestFactoryId { get; init; }
}

/// <summary>Audit page.</summary>
public sealed class ClientAuditPage
{
    public IReadOnlyList<AuditEntry> Entries { get; init; } = [];

    public long LastFactoryId { get; init; }

    public int Limit { get; init; }
}

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(ClientAuditBatch))]
[JsonSerializable(typeof(ClientAuditReceipt))]
[JsonSerializable(typeof(ClientAuditPage))]
public partial class ClientAuditJson : JsonSerializerContext { }
