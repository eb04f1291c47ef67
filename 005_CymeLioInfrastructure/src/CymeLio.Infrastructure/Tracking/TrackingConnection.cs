/*
 * Bundles a server URL, collector key and optional server session id.
 */
namespace CymeLio.Infrastructure.Tracking;

public sealed record TrackingConnection(string ServerUrl, string CollectorKey, string? ServerSessionId = null);
