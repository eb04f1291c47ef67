/*
 * Request, manifest and chunk records for a report exchange, serialized with System.Text.Json.
 * Optional flags and counts marked WhenWritingDefault are left out of the JSON while they are
 * false or zero.
 */
using System;
using System.Text.Json.Serialization;

namespace CymeLio.Application;

public sealed record WpfPrepareReport(
    Guid RequestId,
    string Kind,
    int Year = 0,
    int Month = 0,
    DateOnly? From = null,
    DateOnly? To = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    int FormatVersion = 0)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool AcceptCompressedPayroll { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool IncludeReceiptCreatedAt { get; init; }
}

public sealed record WpfReportManifest(
    Guid BundleId,
    string Scope,
    string Fingerprint,
    int Length,
    int PageCount,
    Guid SessionId,
    DateTimeOffset OfflineUntil,
    bool CanPrint)
{
    public long FactoryId { get; init; }

    public Guid DatabaseId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int PagesPerRequest { get; init; }
}

public sealed record WpfReportChunk(int Index, byte[] Data)
{
    /// <summary>
    /// 256 × 1024 = 262,144 bytes per page. MaximumPagesPerRequest pages (8 × 262,144) total
    /// 2,097,152 bytes.
    /// </summary>
    public const int PageSize = 256 * 1024;
    public const int MaximumPagesPerRequest = 8;
}
