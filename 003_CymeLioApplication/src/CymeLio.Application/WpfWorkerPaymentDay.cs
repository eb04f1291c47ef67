namespace CymeLio.Application;

/// <summary>
/// Mô tả 1 ngày với đơn giá và các mã bản ghi chấm công.
/// </summary>
public sealed record WpfWorkerPaymentDay(DateOnly Date, decimal Price, long[] WorkDataIds);
