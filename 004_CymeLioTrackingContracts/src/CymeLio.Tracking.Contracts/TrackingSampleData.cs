/*
 * Holds a ready-made demonstration attendance trace and the rules that rate an error issue.
 * DetailedTraceSample builds a consistent, successful attendance.create trace anchored on a start
 * time from the caller, with fresh identifiers on each call. ErrorAssessmentRules.Assess walks an
 * ordered series of checks on exception type and operation and returns a severity with impact and
 * hypothesis texts. SeverityLabel and StatusLabel turn stored severity and status codes into
 * Vietnamese display labels.
 */
using System.Text.Json;
using CymeLio.Core.Models;

namespace CymeLio.Tracking.Contracts;

public static class DetailedTraceSample
{
    /// <summary>
    /// Each call creates new Guids for Id and for the app-session, request and correlation ids; a
    /// supplied sessionId is kept as given. All times hang off start: recorded and finished at
    /// start plus 2 minutes, which matches DurationMs and WallDurationMs of 120_000, and the steps
    /// fall at 118, 119 and 120 seconds. The receipt line of 60 × 2,000 gives 120,000, the same
    /// total and single share as in the response body.
    /// </summary>
    public static AttendanceTrace Create(DateTime start, string? sessionId = null) => new()
    {
        Id = Guid.NewGuid(), Revision = 2, SessionId = sessionId ?? Guid.NewGuid().ToString("N"), AppSessionId = Guid.NewGuid().ToString("N"), RequestId = Guid.NewGuid().ToString("N"), CorrelationId = Guid.NewGuid().ToString("N"),
        Operation = "attendance.create", Application = "Mobile", Device = new DeviceContext("demo", "OnePlus · minh họa", "demo-device", "Android"),
        ActorId = 12, ActorAccount = "nv.a", ActorName = "Nhân viên A", StartedAt = start, RecordedAt = start.AddMinutes(2), FinishedAt = start.AddMinutes(2), DurationMs = 120_000,
        WallDurationMs = 120_000, Outcome = "Succeeded",
        RequestBody = "{\"menuId\":150,\"workerIds\":[2],\"lines\":[{\"workId\":1,\"number\":60}],\"note\":\"abc\"}",
        ResponseBody = "{\"workDataIds\":[1000],\"workGroupDataId\":0,\"total\":120000,\"shares\":[120000]}",
        Receipts =
        [
            new AttendanceReceiptSnapshot(1000, 2, "CN-B", "Công nhân B", "Lựa bánh", "", "", 0, false, 120_000m, "abc", "Nội dung chấm công minh họa",
            [
                new AttendanceReceiptLine(1, "Sản phẩm chấm công", 60m, 2_000m, 120_000m)
            ])
        ],
        Steps =
        [
            new TraceStep(1, "request.created", "Client.Local", start.AddSeconds(118), 0, "Success", "Nhận yêu cầu tạo phiếu"),
            new TraceStep(2, "amount.calculated", "Client.Local", start.AddSeconds(119), 1000, "Success", "Kiểm tra công nhân, đơn giá và tính tiền"),
            new TraceStep(3, "transaction.committed", "Client.Local", start.AddMinutes(2), 2000, "Success", "Lưu phiếu #1000 và hồ sơ truy vết trong kho CRM cục bộ")
        ]
    };
}


public static class ErrorAssessmentRules
{
    /// <summary>
    /// Checks run top to bottom and the first hit decides, so an IOException raised during an
    /// attendance save gets the attendance message, not the IO one. Apart from the exact
    /// PerformanceDegradation match, exception types are matched as case-insensitive substrings.
    /// </summary>
    public static ErrorAssessment Assess(ErrorIssue issue)
    {
        var e = issue.ExceptionType;
        if (e == "PerformanceDegradation") return new("High", "Nhiều lần chậm/thất bại đã đạt điều kiện rà soát độ ổn định.", "Chưa xác định nguyên nhân. Cần đối chiếu số đo client, server, số bản ghi và phiên bản ứng dụng.");
        if (e.Contains("InvalidDataException", StringComparison.OrdinalIgnoreCase)) return new("Critical", "Ứng dụng không đọc được dữ liệu hợp lệ; có nguy cơ gián đoạn hoặc hỏng dữ liệu.", "Giả thuyết: tệp dữ liệu bị gián đoạn khi ghi hoặc không đúng định dạng. Cần kiểm tra bản gốc và bản sao lưu.");
        // The operation must contain attendance and also create, save or delete, as in
        // attendance.create. A type containing Timeout or HttpRequest switches the hypothesis to a
        // slow connection or server.
        if (issue.Operation.Contains("attendance", StringComparison.OrdinalIgnoreCase) && new[] { "create", "save", "delete" }.Any(v => issue.Operation.Contains(v, StringComparison.OrdinalIgnoreCase)))
            return new("High", "Lỗi xảy ra khi ghi/xóa chấm công; cần đối chiếu phiếu trước khi thử lại để tránh ghi trùng hoặc thiếu.", "Giả thuyết: " + (e.Contains("Timeout", StringComparison.OrdinalIgnoreCase) || e.Contains("HttpRequest", StringComparison.OrdinalIgnoreCase) ? "kết nối hoặc máy chủ phản hồi chậm. Chưa xác minh đã lưu phiếu hay chưa." : "luồng xử lý chấm công hoặc lưu trữ gặp sự cố; cần đối chiếu stack trace và dữ liệu."));
        if (e.Contains("IOException", StringComparison.OrdinalIgnoreCase) || e.Contains("UnauthorizedAccessException", StringComparison.OrdinalIgnoreCase) || e.Contains("OutOfMemory", StringComparison.OrdinalIgnoreCase)) return new("High", "Lỗi có thể làm gián đoạn lưu dữ liệu hoặc hoạt động ứng dụng.", "Giả thuyết: bộ nhớ, ổ đĩa hoặc quyền truy cập tài nguyên không đáp ứng. Cần xác minh trên thiết bị.");
        if (e.Contains("FormatException", StringComparison.OrdinalIgnoreCase) || e.Contains("ArgumentException", StringComparison.OrdinalIgnoreCase)) return new("Low", "Dữ liệu đầu vào hoặc cách chuyển đổi giá trị có thể chưa phù hợp; chưa có bằng chứng mất dữ liệu.", "Giả thuyết: định dạng nhập hoặc tham số không hợp lệ. Cần kiểm tra giá trị và thông báo nhập liệu.");
        // Anything left unmatched falls back to Medium.
        return new("Medium", "Có sự cố cần điều tra; chưa đủ dữ liệu kết luận ảnh hưởng nghiêm trọng.", "Chưa xác định. Cần dùng các thao tác gần nhất, phiên bản và stack trace để tái hiện.");
    }

    /// <summary>
    /// Unknown codes, Medium included, map to the middle label.
    /// </summary>
    public static string SeverityLabel(string value) => value switch { "Critical" => "Rất nghiêm trọng", "High" => "Nghiêm trọng", "Low" => "Nhẹ", _ => "Trung bình" };
    /// <summary>
    /// Any status other than the three listed, an empty one included, shows as not yet handled.
    /// </summary>
    public static string StatusLabel(string value) => value switch { "Investigating" => "Đang xử lý", "Resolved" => "Đã sửa", "Ignored" => "Bỏ qua có lý do", _ => "Chưa xử lý" };
}
