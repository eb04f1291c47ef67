/*
 * Builds result records for work-import receipts and reconciliations, holds in-memory receipts,
 * detail lines and checkings with a per-table ID allocator, and parses and formats quantities. IDs
 * come from the injected allocator when one is set, otherwise from the lists and earlier
 * allocations. Quantities must be positive with at most two decimals.
 */
using System.Text.RegularExpressions;
using CymeLio.Core.Models;
using CymeLio.Core.Rules;

namespace CymeLio.Application;

public sealed record WorkImportReceiptDetails(long Id, long FactoryId, DateOnly BusinessDate, long CreatedByUserId,
    string Creator, DateTimeOffset CreatedAt, int Status, bool Deleted, long? ApprovedByUserId, string Approver,
    DateTimeOffset? ApprovedAt, WorkImportReceiptLine[] Lines);
public sealed record WorkImportReconciliationDetails(long Id, long FactoryId, DateOnly BusinessDate, string Code,
    long CreatedByUserId, string Creator, DateTimeOffset CreatedAt, WorkImportDifference[] Rows);
public sealed record WorkImportActionResult(long Id, WorkImportReceiptDetails? Receipt = null,
    WorkImportReconciliationDetails? Reconciliation = null);
public sealed class WorkImportRejectedException(string message) : ValidationException(message);
public sealed class WorkImportState
{
    public AppState Source { get; set; } = new();
    public List<WorkImport> Receipts { get; set; } = [];
    public List<WorkImportDetail> Details { get; set; } = [];
    public List<WorkImportChecking> Checkings { get; set; } = [];
    private readonly Dictionary<string, long> _allocated = [];
    public Func<string, long>? Allocate { get; set; }
    public long Next(string table)
    {
        // An injected allocator fully replaces local numbering, and _allocated is then left
        // untouched.
        if (Allocate is not null) return Allocate(table);
        // Any table name other than the first two falls through to Checkings.
        var sourceMax = table switch
        {
            nameof(WorkImport) => AppState.NextId(Receipts),
            nameof(WorkImportDetail) => AppState.NextId(Details),
            _ => AppState.NextId(Checkings),
        };
        // Taking the larger value means repeated calls before rows are added never repeat an ID:
        // if NextId gives 5 and 7 was handed out last, this returns 8. checked throws on overflow.
        var value = Math.Max(sourceMax, checked(_allocated.GetValueOrDefault(table) + 1));
        _allocated[table] = value;
        return value;
    }
}
public static class WorkImportNumbers
{
    public static decimal Parse(string? value)
    {
        // The pattern rejects signs, exponents, commas and a bare leading dot; "1.555" fails it,
        // and "0.00" fails the positivity check.
        if (value is null || !Regex.IsMatch(value, @"^\d+(\.\d{1,2})?$") ||
            !decimal.TryParse(value, System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture, out var result) || result <= 0)
            throw new ValidationException("QUANTITY_INVALID: Số lượng phải lớn hơn 0, tối đa hai chữ số thập phân.");
        var parts = value.Split('.');
        // Turns the text into hundredths, so "1.5" becomes 150 and "12" becomes 1200.
        var scaled = System.Numerics.BigInteger.Parse(
            parts[0] + (parts.Length == 1 ? "00" : parts[1].PadRight(2, '0')),
            System.Globalization.CultureInfo.InvariantCulture);
        // If parsing rounded any digit, the parsed value's two-decimal digits differ from the
        // input's hundredths.
        var normalized = System.Numerics.BigInteger.Parse(Format(result).Replace(".", ""),
            System.Globalization.CultureInfo.InvariantCulture);
        if (scaled != normalized) throw new ValidationException("QUANTITY_INVALID: Số lượng vượt độ chính xác hỗ trợ.");
        return result;
    }
    public static string Format(decimal value) => value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
}
