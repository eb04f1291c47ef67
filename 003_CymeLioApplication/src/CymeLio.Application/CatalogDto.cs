using System.Text.Json.Serialization;

namespace CymeLio.Application;

/// <summary>Vẫn pack trong <c>CymeLio.Application</c> để ghi rõ ownership — không phải DTO cross-layer.</summary>
public sealed record CatalogInput(
    CatalogKind Kind,
    long Id,
    long PartId,
    string Code,
    string Name,
    decimal Price,
    int OrderNumber,
    bool IsActive)
{
    /// <summary>Mặc định là factory <c>1</c>.</summary>
    public long FactoryId { get; init; } = 1;

    /// <summary>
    /// Optional and null unless set.
    /// </summary>
    public string? Unit { get; init; }

    /// <summary>
    /// Left out of JSON when null, so an unset value stays distinct from false.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Locked { get; init; }

    /// <summary>
    /// Left out of JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Note { get; init; }
}
