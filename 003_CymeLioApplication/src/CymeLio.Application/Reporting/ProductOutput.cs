/*
 * Describes one product's reported output.
 */
using System.Text.Json.Serialization;
namespace CymeLio.Application.Reporting;

/// <summary>
/// Amount serializes as a JSON string and reads from a string or number.
/// </summary>
public sealed record ProductOutput(
    long ProductId,
    string Code,
    string Name,
    string Unit,
    decimal Quantity,
    [property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.WriteAsString)]
    decimal Amount)
{
    /// <summary>
    /// Zero FactoryId is omitted from written JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public long FactoryId { get; init; }
}
