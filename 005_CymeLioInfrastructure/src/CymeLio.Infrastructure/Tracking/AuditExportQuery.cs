/*
 * Cursor position by file name and sequence, and an exported row carrying it.
 */
namespace CymeLio.Infrastructure.Tracking;

public sealed record AuditCursor(string FileName, long Sequence);

public sealed record AuditExportRow(AuditCursor Cursor, string Payload);
