/*
 * Maps an exception to a user-facing connection message, or returns null when it is not a
 * connection problem. Busy and forbidden responses get fixed texts. Connection-like failures
 * trigger an internet check that chooses between the server message and the network message.
 */
using System.Net;
using System.Net.Sockets;
using CymeLio.Core.Navigation;

namespace CymeLio.Application.Services;

public static class ConnectionErrors
{
    public const string InternetUnavailable = "Hãy kiểm tra lại kết nối mạng!";
    public const string ServerUnavailable = "Server Hồng Lam đang có vấn đề về kết nối dữ liệu! Hãy liên hệ IT qua SĐT 0900.000.000";
    public const string InternetAvailable = "Kết nối Internet bình thường.";

    /// <summary>
    /// A 408 or any code from 500 up counts, so 503 gives true and 404 gives false.
    /// </summary>
    public static bool IsConnectionStatus(HttpStatusCode status) =>
        status == HttpStatusCode.RequestTimeout || (int)status >= 500;

    public static async Task<string?> MessageAsync(Exception exception, IInternetConnection internet, AppPlatform platform)
    {
        // This check must come first because CrmBusyException is an HttpRequestException with
        // status 503 and would otherwise take the connection path.
        if (exception is CrmBusyException) return exception.Message;
        if (exception is HttpRequestException { StatusCode: HttpStatusCode.Forbidden })
            return Access.PlatformDeniedMessage(platform);
        // A request without a status code counts as a connection failure. A cancellation counts
        // only when it wraps a TimeoutException, so a plain cancel returns null.
        var connection = exception is HttpRequestException request
                && (request.StatusCode is not { } status || IsConnectionStatus(status))
            || exception is SocketException
            || exception is TimeoutException
            || exception is OperationCanceledException { InnerException: TimeoutException };
        return !connection ? null : await internet.IsAvailableAsync()
            ? platform == AppPlatform.Wpf ? "Chưa kết nối được CRM. Hãy thử lại." : ServerUnavailable
            : InternetUnavailable;
    }
}
