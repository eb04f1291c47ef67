/*
 * Writes AuditEntry records and exports them as an optional string.
 */
using CymeLio.Core.Models;

namespace CymeLio.Application;

public interface IAuditWriter
{
    Task WriteAsync(AuditEntry entry);
    Task<string?> ExportAsync();
}
