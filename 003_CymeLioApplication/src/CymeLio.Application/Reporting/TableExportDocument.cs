/*
 * Immutable record holding a table for export: title, file name, columns, untyped rows and
 * metadata pairs.
 */
namespace CymeLio.Application.Reporting;

public sealed record TableExportDocument(
    string Title,
    string FileName,
    IReadOnlyList<ExportColumn> Columns,
    IReadOnlyList<IReadOnlyList<object?>> Rows,
    IReadOnlyList<KeyValuePair<string, string>> Metadata,
    IReadOnlyList<object?>? Totals = null);
