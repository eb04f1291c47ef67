// Stands in for the company's tracking server (not part of the program): what it has received, kept in memory.
using CymeLio.Core.Models;
using CymeLio.Tracking.Contracts;

namespace CymeLio.Stubs;

/// <summary>What the tracking stand-in keeps of what it receives, each once (by event id / request id).</summary>
public sealed class TrackingLog
{
    public object Gate { get; } = new();
    public Dictionary<Guid, AuditEntry> Events { get; } = [];
    public Dictionary<Guid, ErrorIssue> Errors { get; } = [];
    public Dictionary<Guid, DataLoadTiming> Timings { get; } = [];
    public Dictionary<string, TrackingReceipt> Receipts { get; } = [];
    public Dictionary<Guid, ClientAuditItem> Audit { get; } = [];
}
