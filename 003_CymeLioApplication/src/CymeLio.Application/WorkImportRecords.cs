/*
 * Immutable records for a work import: the requested lines with a business date and expected
 * source version, the availability check with its differences, the created import, and receipt
 * lines. Record equality compares the WorkId and Number of each line.
 */
namespace CymeLio.Application;

public sealed record WorkImportLine(long WorkId, string Number);

public sealed record WorkImportInput(DateOnly BusinessDate, string ExpectedSourceVersion, WorkImportLine[] Lines)
{
    /// <summary>
    /// Rejects null expected lines, then sorts both sides by WorkId and compares pairwise, so order
    /// is ignored: [(2,"b"),(1,"a")] matches [(1,"a"),(2,"b")]. Duplicate WorkIds keep their input
    /// order.
    /// </summary>
    public static bool SameLines(IEnumerable<WorkImportLine> expected, IEnumerable<WorkImportLine> actual) =>
        expected.All(line => line is not null) && expected.OrderBy(line => line.WorkId).SequenceEqual(actual.OrderBy(line => line.WorkId));
}

public sealed record WorkImportAvailability(long FactoryId, DateOnly BusinessDate, string SourceVersion, bool Closed, bool HasPending, long? PendingId, WorkImportDifference[] Rows);

public sealed record WorkImportCreated(long Id, long FactoryId, DateOnly BusinessDate, long CreatedByUserId, WorkImportLine[] Lines)
{
    public WorkImportReceiptDetails Snapshot { get; init; }
}

public sealed record WorkImportReceiptLine(long WorkId, string Code, string Name, decimal Number);
