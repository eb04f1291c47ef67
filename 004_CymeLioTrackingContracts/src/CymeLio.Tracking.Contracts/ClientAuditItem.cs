/*
 * Carries one client audit event: its id, a SHA-256 string and the payload.
 */
using System;

namespace CymeLio.Tracking.Contracts;

public sealed record ClientAuditItem(Guid EventId, string Sha256, string Payload);
