/*
 * Defines the JSON contracts for performance timing data: a wrapper for raw load-timing samples,
 * and a paged report whose items are aggregated groups carrying counts, latency figures and
 * optional reference values. Every member has an explicit JsonPropertyName, so the camelCase wire
 * names stay fixed whatever the C# names or the serializer's naming policy.
 */
using System;
using System.Text.Json.Serialization;
using CymeLio.Core.Models;

namespace CymeLio.Tracking.Contracts;

/// <summary>
/// Wraps the raw samples under an "items" key instead of sending a bare JSON array.
/// </summary>
public sealed record PerformanceSamples(
    [property: JsonPropertyName("items")]
    DataLoadTiming[] Items);

// Summary + paginated list of aggregated groups.
public sealed record PerformanceReport(
    [property: JsonPropertyName("summary")]
    PerformanceSummary Summary,
    [property: JsonPropertyName("items")]
    PerformanceGroup[] Items,
    [property: JsonPropertyName("matching")]
    long Matching,
    [property: JsonPropertyName("page")]
    int Page,
    [property: JsonPropertyName("pageSize")]
    int PageSize);

/// <summary>
/// Only NeedsReview has a default value, so it is the one positional argument a caller may leave
/// out, and it then serializes as false; the nullable members are written as JSON null when unset.
/// </summary>
public sealed record PerformanceGroup(
    [property: JsonPropertyName("key")]
    string Key,
    [property: JsonPropertyName("operation")]
    string Operation,
    [property: JsonPropertyName("stage")]
    string? Stage,
    [property: JsonPropertyName("application")]
    string Application,
    [property: JsonPropertyName("version")]
    string? Version,
    [property: JsonPropertyName("deviceId")]
    string? DeviceId,
    [property: JsonPropertyName("deviceName")]
    string? DeviceName,
    [property: JsonPropertyName("originApplication")]
    string? OriginApplication,
    [property: JsonPropertyName("sizeBand")]
    string? SizeBand,
    [property: JsonPropertyName("samples")]
    long Samples,
    [property: JsonPropertyName("failures")]
    long Failures,
    [property: JsonPropertyName("excluded")]
    long Excluded,
    [property: JsonPropertyName("p50Ms")]
    double P50Ms,
    [property: JsonPropertyName("p95Ms")]
    double P95Ms,
    [property: JsonPropertyName("maxMs")]
    double MaxMs,
    [property: JsonPropertyName("averageMs")]
    double AverageMs,
    [property: JsonPropertyName("baselineSamples")]
    long BaselineSamples,
    [property: JsonPropertyName("referenceP50Ms")]
    double? ReferenceP50Ms,
    [property: JsonPropertyName("referenceP95Ms")]
    double? ReferenceP95Ms,
    [property: JsonPropertyName("thresholdMs")]
    double ThresholdMs,
    [property: JsonPropertyName("slow")]
    long Slow,
    [property: JsonPropertyName("lastSeen")]
    DateTime LastSeen,
    [property: JsonPropertyName("alertId")]
    Guid? AlertId,
    [property: JsonPropertyName("note")]
    string? Note,
    [property: JsonPropertyName("serverAverageMs")]
    double? ServerAverageMs,
    [property: JsonPropertyName("needsReview")]
    bool NeedsReview = false)
{
    // Declared outside the positional list, so the constructor never sets it: callers assign it
    // with an object initializer or a with expression, and otherwise it stays null.
    [JsonPropertyName("factoryId")]
    public long? FactoryId { get; init; }

    // Set the same way as FactoryId, this init-only property also defaults to null when it is not
    // assigned.
    [JsonPropertyName("sourceDatabaseId")]
    public Guid? SourceDatabaseId { get; init; }
}
