/*
 * Writes ErrorIssue records and exports them as an optional string.
 */
using CymeLio.Core.Models;

namespace CymeLio.Application;

public interface IIssueWriter
{
    Task WriteAsync(ErrorIssue issue);
    Task<string?> ExportAsync();
}
