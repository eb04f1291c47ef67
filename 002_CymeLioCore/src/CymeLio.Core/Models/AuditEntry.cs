using System.Text.Json.Serialization;

namespace CymeLio.Core.Models;

/// <summary>
/// Bản ghi audit cho hoạt động của CymeLio Attendance.
/// </summary>
public sealed record AuditEntry(
    Guid Id,
    DateTime Time,
    long UserId,
    string Operation,
    string Description,
    DeviceContext Device,
    bool Success,
    string Request,
    string Response,
    string CorrelationId
)
{
    /// <summary>Khóa định danh FactoryID.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? FactoryId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? SourceDatabaseId { get; init; }

    /// <summary>ID phiên chạy ứng dụng (Application Session ID) để gom nhóm log.</summary>
    public string ServerSessionId { get; init; } = "";

    /// <summary>Tên ứng dụng (thường là "Mobile").</summary>
    public string Application { get; init; } = "Mobile";

    /// <summary>Tên đăng nhập người dùng.</summary>
    public string UserName { get; init; } = "";

    /// <summary>Tên doanh nghiệp/Tài khoản.</summary>
    public string AccountName { get; init; } = "";

    /// <summary>Session ID của trình duyệt.</summary>
    public string SessionId { get; init; } = "";

    /// <summary>Application Session ID.</summary>
    public string AppSessionId { get; init; } = "";

    /// <summary>Loại đối tượng liên quan (bảng dữ liệu).</summary>
    public string EntityType { get; init; } = "";

    /// <summary>ID đối tượng liên quan.</summary>
    public long EntityId { get; init; } = 0;

    /// <summary>Thời gian xử lý thực tế (ms).</summary>
    public long DurationMs { get; init; } = 0;

    /// <summary>Mã yêu cầu dùng để liên kết audit với kết quả nghiệp vụ.</summary>
    public string RequestId { get; init; } = "";

    public AttendanceTrace? AttendanceTrace { get; init; }
    public ProductAuditData? ProductAudit { get; init; }
    public WorkerAuditData? WorkerAudit { get; init; }
    public AttendanceAuditData? AttendanceAudit { get; init; }
    public AuditDeviceInfo? DeviceInfo { get; init; }
}
