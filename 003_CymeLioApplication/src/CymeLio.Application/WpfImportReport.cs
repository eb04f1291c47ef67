namespace CymeLio.Application;

/// <summary>
/// Một phiếu xác nhận kho đã qua review và được quản lý duyệt.
/// </summary>
public sealed record WpfImportReport(
    long Id,
    DateOnly BusinessDate,
    DateTimeOffset CreatedAt,
    string? Creator,
    DateTimeOffset? ConfirmedAt,
    string? Approver,
    int Status,
    WpfImportLine[] Lines,
    bool Deleted);
