/*
 * Holds fixed user-facing message texts and detects an account-lock message by exact text match.
 */
namespace CymeLio.Application;

public static class AccountAccessMessages
{
    public const string ExpiredTitle = "Phiên làm việc hiện tại của bạn đã hết hạn sử dụng!";
    public const string ExpiredInstruction = "Vui lòng tắt ứng dụng và mở lại để bắt đầu phiên làm việc mới.";
    public const string AccountTitle = "Tất cả các thiết bị bạn đang sử dụng đã bị khóa!";
    public const string AccountInstruction = "Vui lòng liên hệ Admin để biết thêm thông tin chi tiết.";
    public const string Greeting = "Chúc bạn ngày làm việc tốt lành!";
    public const string Update = "Cần cập nhật ứng dụng để tiếp tục sử dụng.";
    public const string Device = "Không có quyền truy cập phần mềm! Vui lòng liên hệ Admin.";
    /// <summary>
    /// Joined with single spaces at compile time; editing any part changes what IsAccountLock
    /// matches.
    /// </summary>
    public const string Expired = $"{ExpiredTitle} {ExpiredInstruction} {Greeting}";
    public const string Account = $"{AccountTitle} {AccountInstruction} {Greeting}";

    /// <summary>
    /// Only the full Account text or the shorter literal match; null or other wording gives false.
    /// </summary>
    public static bool IsAccountLock(string message) =>
        message == Account || message == "Tài khoản đã bị khóa!";
}
