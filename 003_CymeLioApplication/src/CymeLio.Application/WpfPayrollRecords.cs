namespace CymeLio.Application;

/// <summary>
/// Công nhân, bộ phận và phiếu trong bảng lương WPF (cùng dạng với bản WPF dựng lại để in).
/// </summary>
public sealed record WpfPayrollWorker(long Id, string? Code, string Name, bool Active, long[]? PartIds)
{
    /// <summary>
    /// This is init-only and outside the positional list, so it stays null unless an initializer
    /// sets it.
    /// </summary>
    public long[]? FactoryIds { get; init; }
}

public sealed record WpfReportPart(long Id, string Name);

public sealed record WpfPayrollReceipt(
    long Id,
    long WorkerId,
    long PartId,
    string Department,
    DateTimeOffset RecordedAt,
    decimal Amount,
    int Status,
    bool GroupQuantity,
    WpfPayrollLine[] Lines)
{
    /// <summary>
    /// This is 0 when the initializer leaves it out.
    /// </summary>
    public long FactoryId { get; init; }
}

public sealed record WpfPayrollLine(long Id, string ProductCode, string ProductName, decimal Quantity, decimal UnitPrice, decimal Amount);
