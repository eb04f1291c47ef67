using System.Text.Json.Serialization;

namespace CymeLio.Application;

/// <summary>
/// Gói thanh toán lương đã khóa giữa phụ trách nhận và quản lý.
/// </summary>
public sealed record WpfWorkerPaymentPackage(
    int SchemaVersion,
    int Year,
    int Month,
    DateTimeOffset PreparedAt,
    WpfWorkerPayment[] Payments)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<long, DateTimeOffset>? ReceiptCreatedAt { get; init; }
}
