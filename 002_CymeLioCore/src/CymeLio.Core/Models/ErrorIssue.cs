/*
 * Immutable record describing one captured error: who hit it, in which operation, the exception
 * details, the source location and the device, plus extra context set through initializers.
 */
using System.Text.Json.Serialization;

namespace CymeLio.Core.Models;

public sealed record ErrorIssue(
    Guid Id,
    DateTime Time,
    long UserId,
    string Operation,
    string Message,
    string ExceptionType,
    string StackTrace,
    string SourceFile,
    int SourceLine,
    DeviceContext Device)
{
    /// <summary>Optional. Omitted from the payload when unset.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? FactoryId { get; init; }

    /// <summary>Optional. Omitted from the payload when unset.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? SourceDatabaseId { get; init; }

    /// <summary>
    /// Context strings start empty rather than null.
    /// </summary>
    public string ServerSessionId { get; init; } = "";
    public string RequestId { get; init; } = "";
    /// <summary>
    /// Stays "Mobile" unless a caller overrides it in an initializer.
    /// </summary>
    public string Application { get; init; } = "Mobile";
    public string UserName { get; init; } = "";
    public string AccountName { get; init; } = "";
    public string SessionId { get; init; } = "";
    public string AppSessionId { get; init; } = "";
    public string CorrelationId { get; init; } = "";
    /// <summary>
    /// Starts as an empty array, so readers get no null unless a caller assigns one.
    /// </summary>
    public string[] RecentActions { get; init; } = [];
}
