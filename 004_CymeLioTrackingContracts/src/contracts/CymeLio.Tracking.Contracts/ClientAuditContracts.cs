/*
 * Shapes client audit records for transport: a batch wraps an array of events, a receipt reports
 * an accepted count, and a page returns events with an optional cursor string. All three reuse one
 * event type, whose required members must be set in an object initializer and cannot change
 * afterwards.
 */
using CymeLio.Core.Models;

namespace CymeLio.Tracking.Contracts;

public sealed class ClientAuditBatch
{
	public required ClientAuditEvent[] Events { get; init; }
}

public sealed class ClientAuditReceipt
{
	public required int Accepted { get; init; }
}

public sealed class ClientAuditPage
{
	public required ClientAuditEvent[] Events { get; init; }
	/// <summary>
	/// Not required, so it is null when omitted.
	/// </summary>
	public string? NextCursor { get; init; }
}

public sealed class ClientAuditEvent
{
	public required Guid Id { get; init; }
	public long? FactoryId { get; init; }
	public Guid? SourceDatabaseId { get; init; }
	public required string ServerSessionId { get; init; }
	/// <summary>
	/// Required but nullable: the initializer must assign it explicitly, though null is allowed.
	/// AppSessionId below works the same way.
	/// </summary>
	public required string? SessionId { get; init; }
	public required string? AppSessionId { get; init; }
	public required string CorrelationId { get; init; }
	public required string RequestId { get; init; }
	public required string Operation { get; init; }
	public required string Application { get; init; }
	public required string OriginApplication { get; init; }
	public required DeviceContext Device { get; init; }
	public required long UserId { get; init; }
	public required string UserName { get; init; }
	public required string AccountName { get; init; }
	public required DateTime Time { get; init; }
	public required string Stage { get; init; }
	public required double DurationMs { get; init; }
	public required string Outcome { get; init; }
	public int? RecordCount { get; init; }
	public int? StatusCode { get; init; }
	public double? ServerDurationMs { get; init; }
}
