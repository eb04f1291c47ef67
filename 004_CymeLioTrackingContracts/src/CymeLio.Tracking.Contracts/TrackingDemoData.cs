/*
 * Builds a fixed one-day set of sample tracking data: audit entries from a mobile and a desktop
 * device, error issues tied to some of those entries, and one review per error. Create uses local
 * helpers that share state: E builds an entry and appends it to the entries list, and Err calls E
 * with success false before wrapping that entry in an ErrorIssue, so each error also shows up as a
 * failed audit entry. Entries are added out of time order and sorted only when the record is
 * built. Reviews are derived from the errors through ErrorAssessmentRules.Assess.
 */
using CymeLio.Core.Models;

namespace CymeLio.Tracking.Contracts;

/// <summary>
/// Reviews defaults to an empty array, so a record built without the initializer has no reviews
/// rather than null.
/// </summary>
public sealed record TrackingDemoData(AuditEntry[] Events, ErrorIssue[] Errors)
{
    public ReviewedError[] Reviews { get; init; } = [];

    /// <summary>
    /// Every timestamp is day combined with a fixed time of day, so all data lands on one date. Ids
    /// come from Guid.NewGuid, so they differ on every call.
    /// </summary>
    public static TrackingDemoData Create(DateOnly day)
    {
        var mobile = new DeviceContext("1.0.2", "OnePlus Ace 6", "demo-mobile-an", "Android");
        var desktop = new DeviceContext("1.0.0", "PC-KẾ-TOÁN-01", "demo-wpf-an", "Windows");
        var entries = new List<AuditEntry>();
        // The application argument picks the user id (207 for "WPFApp", 12 otherwise), the device
        // and the session id. The correlation id is "demo-" plus the time without colons:
        // "08:17:06" gives "demo-081706", so two entries with the same time would share one. Each
        // call also appends the entry to entries.
        AuditEntry E(string time, string operation, string description, string application = "Mobile", bool success = true, string request = "{}")
        {
            var e = new AuditEntry(Guid.NewGuid(), day.ToDateTime(TimeOnly.Parse(time)), application == "WPFApp" ? 207 : 12, operation, description, application == "WPFApp" ? desktop : mobile, success, request, "{}", "demo-" + time.Replace(":", ""))
            { Application = application, UserName = "Nguyễn Văn An", AccountName = "nv.an", SessionId = application == "WPFApp" ? "demo-session-wpf" : "demo-session-mobile", DurationMs = 180 };
            entries.Add(e);
            return e;
        }
        ErrorIssue Err(string time, string operation, string message, string type, string app = "Mobile")
        {
            // The failed audit entry is created first so the issue can copy its time, user id,
            // device, session id and correlation id.
            var e = E(time, operation, message, app, false);
            return new ErrorIssue(Guid.NewGuid(), e.Time, e.UserId, operation, message, type, "[DỮ LIỆU MINH HỌA] " + type + ": " + message, null, 0, e.Device)
            { Application = app, AccountName = "nv.an", UserName = "Nguyễn Văn An", SessionId = e.SessionId, CorrelationId = e.CorrelationId, RecentActions = ["Mở chức năng", "Thực hiện thao tác", message] };
        }
        E("07:45:12", "auth.login", "Đăng nhập thành công trên Mobile");
        E("07:45:13", "app.start", "Mở ứng dụng chấm công");
        E("07:47:20", "navigation.open", "Mở menu Công nhân");
        E("07:48:03", "workers.view", "Xem công nhân Nguyễn Thị Mai · CN-024");
        E("08:05:42", "attendance.create", "Tạo chấm công · Nguyễn Thị Mai và Trần Văn Hùng", request: "{\"changes\":[{\"entity\":\"workData\",\"id\":1824,\"action\":\"create\",\"before\":null,\"after\":{\"workerId\":24,\"totalPrice\":120000,\"note\":\"Ca sáng · Cắt bánh\",\"createdByUserId\":12}},{\"entity\":\"workDataDetails\",\"id\":2801,\"action\":\"create\",\"before\":null,\"after\":{\"workId\":4,\"number\":120,\"price\":1000}}],\"workers\":[\"Nguyễn Thị Mai\",\"Trần Văn Hùng\"],\"products\":{\"4\":\"Bánh tráng cắt 22 cm\"}}");
        // The failed entry is kept so failedNetwork can reuse its time, session id and correlation
        // id. It does not go through Err because that error needs its own detail text, source and
        // recent actions.
        var failed = E("08:17:06", "attendance.create", "Lưu chấm công thất bại · hết thời gian kết nối", success: false);
        E("08:18:25", "attendance.create", "Gửi lại thành công · Phiếu chấm công #1825");
        // This entry and the following ones are not in time order; the OrderBy when the record is
        // built puts Events in chronological order.
        E("13:45:10", "catalog.update", "Sửa đơn giá · Bánh tráng cắt 22 cm", request: "{\"changes\":[{\"entity\":\"works\",\"id\":4,\"action\":\"update\",\"before\":{\"name\":\"Bánh tráng cắt 22 cm\",\"price\":2000},\"after\":{\"name\":\"Bánh tráng cắt 22 cm\",\"price\":2200}}]}");
        E("08:30:00", "app.background", "Ứng dụng Mobile chuyển xuống nền");
        E("10:22:08", "auth.login", "Đăng nhập thành công trên WPFApp", "WPFApp");
        E("10:23:15", "navigation.open", "Mở menu Công nhân", "WPFApp");
        E("10:25:44", "workers.update", "Sửa thông tin công nhân Nguyễn Thị Mai", "WPFApp", request: "{\"changes\":[{\"entity\":\"workers\",\"id\":24,\"action\":\"update\",\"before\":{\"fullName\":\"Nguyễn Thị Mai\",\"phone1\":\"0900 000 024\",\"note\":\"Ca sáng\"},\"after\":{\"fullName\":\"Nguyễn Thị Mai\",\"phone1\":\"0900 111 024\",\"note\":\"Ca sáng · Tổ cắt bánh\"}}]}");
        E("10:28:21", "attendance.view", "Xem chấm công Cắt bánh · Phiếu #1824", "WPFApp");
        E("14:50:03", "app.close", "Đóng ứng dụng WPFApp", "WPFApp");
        E("11:16:18", "app.resume", "Mở lại Mobile từ nền");
        // Built directly, so unlike the Err errors its failed audit entry carries the shorter
        // description given at the E call above.
        var failedNetwork = new ErrorIssue(Guid.NewGuid(), failed.Time, 12, "attendance.create", "Không lưu được chấm công: kết nối hết thời gian chờ.", "TimeoutException", "[DỮ LIỆU MINH HỌA]\nTimeoutException: Máy chủ không phản hồi trong 15 giây.\nThao tác: Lưu phiếu chấm công Cắt bánh.", "AttendanceService.cs (minh họa)", 0, mobile)
        { Application = "Mobile", AccountName = "nv.an", UserName = "Nguyễn Văn An", SessionId = failed.SessionId, CorrelationId = failed.CorrelationId, RecentActions = ["Mở menu Chấm công Cắt bánh", "Chọn Nguyễn Thị Mai và Trần Văn Hùng", "Nhập 120 sản phẩm", "Bấm Lưu chấm công", "Kết nối hết thời gian chờ"] };
        E("13:35:12", "workers.update", "Đổi bộ phận công nhân Nguyễn Thị Mai", "WPFApp", request: "{\"changes\":[{\"entity\":\"workerParts\",\"id\":31,\"action\":\"delete\",\"before\":{\"workerId\":24,\"partId\":1,\"isDeleted\":0},\"after\":{\"workerId\":24,\"partId\":1,\"isDeleted\":1}},{\"entity\":\"workerParts\",\"id\":32,\"action\":\"create\",\"before\":null,\"after\":{\"workerId\":24,\"partId\":6,\"isDeleted\":0}}],\"workers\":[\"Nguyễn Thị Mai\"],\"departments\":{\"1\":\"Lựa bánh\",\"6\":\"Đóng gói\"}}");
        E("11:30:22", "catalog.create", "Thêm sản phẩm Bánh tráng 24 cm", request: "{\"changes\":[{\"entity\":\"works\",\"id\":8,\"action\":\"create\",\"before\":null,\"after\":{\"name\":\"Bánh tráng 24 cm\",\"price\":2500}}]}");
        E("13:05:40", "catalog.delete", "Ngừng sử dụng sản phẩm Bánh tráng 24 cm", request: "{\"changes\":[{\"entity\":\"works\",\"id\":8,\"action\":\"delete\",\"before\":{\"name\":\"Bánh tráng 24 cm\",\"price\":2500,\"isDeleted\":0},\"after\":{\"name\":\"Bánh tráng 24 cm\",\"price\":2500,\"isDeleted\":1}}]}");
        var loadError = Err("09:02:15", "workers.load", "Không đọc được tệp dữ liệu trên thiết bị", "InvalidDataException");
        var runtimeError = Err("10:32:14", "workers.view", "Không mở được chi tiết công nhân chưa có thông tin phụ", "NullReferenceException", "WPFApp");
        var inputError = Err("11:20:08", "catalog.edit", "Định dạng số nhập vào không phù hợp", "FormatException");
        // The order of this array is the order of Errors; it is not sorted by time.
        var errors = new[] { failedNetwork, loadError, runtimeError, inputError };
        ReviewedError Review(ErrorIssue e, string status = "New", string cause = "", string resolution = "", string version = "")
        {
            // Severity, reason and suggested cause come from the assessment rules, not from the
            // arguments.
            var a = ErrorAssessmentRules.Assess(e);
            // Only "Resolved" gets a review time, 11:00 on day, and the "Reviewed" marker; every
            // other status gets null and "Automatic".
            return new(e, a.Severity, a.Reason, a.SuggestedCause, status, cause, resolution, version, status == "Resolved" ? day.ToDateTime(new TimeOnly(11, 0)) : null, status == "Resolved" ? "Reviewed" : "Automatic");
        }
        // OrderBy is a stable sort, so entries with equal times would keep the order in which they
        // were added.
        return new(entries.OrderBy(e => e.Time).ToArray(), errors)
        {
            Reviews =
            [
                Review(failedNetwork, "Investigating"),
                Review(loadError),
                Review(runtimeError, "Resolved", "Màn hình đọc thông tin phụ khi giá trị còn rỗng.", "Bổ sung kiểm tra giá trị rỗng và test tái hiện; đã kiểm tra lại màn hình công nhân.", "WPF 1.0.2"),
                Review(inputError, "Ignored", "Dữ liệu mẫu nhập sai dấu phân cách số.", "Đã hướng dẫn nhập đúng định dạng; chưa có dấu hiệu mất dữ liệu.")
            ]
        };
    }
}
