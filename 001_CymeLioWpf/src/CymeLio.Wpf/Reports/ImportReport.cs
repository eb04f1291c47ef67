using System;
using System.Linq;

namespace CymeLio.Wpf.Reports;

/// <summary>
/// Report-only snapshot of the active import fields needed by the printed layout.
/// </summary>
public sealed record ImportReport(long Id, DateOnly BusinessDate, DateTimeOffset CreatedAt, string Creator, DateTimeOffset? ConfirmedAt, string Approver, int Status, ImportLine[] Lines, bool Deleted = false)
{
    public long FactoryId { get; init; }

    public string FactoryName => $"Xưởng {FactoryId}";

    /// <summary>
    /// Recomputed on each read; empty Lines gives 0.
    /// </summary>
    public decimal Total => Lines.Sum(line => line.Quantity);

    /// <summary>
    /// Deleted overrides Status, so a deleted import never shows its confirmation state.
    /// </summary>
    public string StatusText => Deleted
        ? "Không còn hiệu lực"
        : Status switch
        {
            0 => "Chưa xác nhận",
            1 => "Đã xác nhận",
            _ => "Trạng thái không hợp lệ"
        };
}
