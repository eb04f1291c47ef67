using System.Text.Json.Serialization;
using CymeLio.Application.Services;

namespace CymeLio.Application;

/// <summary>
/// Kết quả chấm công nhóm. Vẫn các property top-level <c>WorkGroupDataId</c>/<c>Total</c>/<c>Shares</c>
/// để mọi caller legacy (test xUnit, control cũ) giữ nguyên; UI mới đọc thêm <c>Lines</c>, <c>Date</c>, <c>Packing</c>.
/// </summary>
public sealed record AttendanceResult(long WorkGroupDataId, long[] WorkDataIds, decimal Total, decimal[] Shares)
{
    /// <summary>Ngày làm đã được group lưu (sau khi UI chỉnh preview). Null khi gọi từ luồng cũ không có ngữ cảnh UI.</summary>
    public DateOnly? Date { get; init; }

    /// <summary>Công nhân đi vào các dòng theo thứ tự. Mặc định rỗng.</summary>
    public long[] WorkerIds { get; init; } = [];

    /// <summary>Danh sách công việc thực tế được lưu — UI Lịch sử/điểm danh render dòng thực từ đây.</summary>
    public AttendanceSavedLine[] Lines { get; init; } = [];

    /// <summary>Chi tiết đóng gói — chứa thiết bị/mã SerialCode và <c>GroupWorkState</c> của group.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PackingAttendanceDetails? Packing { get; init; }
}

/// <summary>
/// Each saved work line keeps its own Code, Name and Price, so the UI renders what was stored.
/// </summary>
public sealed record AttendanceSavedLine(long WorkId, string Code, string Name, decimal Number, decimal Price)
{
    /// <summary>
    /// Unit sits outside the positional constructor, so existing constructor calls compile
    /// unchanged and leave it null.
    /// </summary>
    public string? Unit { get; init; }
}

/// <summary>
/// MachineName and SerialCode are nullable, so consumers must handle either being absent.
/// </summary>
public sealed record PackingAttendanceDetails(GroupWorkState Group, string? MachineName, string? SerialCode);
