using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using CymeLio.Tracking.Contracts;

namespace CymeLio.Infrastructure.Transport;

// Kho session đăng nhập.
// Khi đăng nhập thành công thì Client sẽ được cấp một thẻ session.
// Mỗi lần Client gọi lên server đều phải mang cái thẻ đó theo.
public sealed class AppSessionStore(TimeSpan inactiveTimeout)
{
    // Thời gian server cho phép một session sống nếu người dùng không gọi hàm.
    private readonly TimeSpan _inactiveTimeout = inactiveTimeout;
    // Đây là cái túi giữ các session đang sống trong bộ nhớ.
    private readonly ConcurrentDictionary<string, ServerSession> _sessions = new(StringComparer.Ordinal);

    // Tạo session mới sau khi username/password đúng.
    public string CreateSession(int userId, int userTypeId, bool isRootAdmin)
    {
        // Dọn session cũ trước khi tạo cái mới.
        Prune();

        // Sinh session id ngẫu nhiên, khó đoán.
        Span<byte> raw = stackalloc byte[24];
        RandomNumberGenerator.Fill(raw);

        // 24 random bytes encode to exactly 32 Base64 characters with no '=' padding; swapping '+'
        // and '/' keeps the id usable in URLs and headers.
        var sessionId = Convert.ToBase64String(raw)
            .Replace("+", "-", StringComparison.Ordinal)
            .Replace("/", "_", StringComparison.Ordinal)
            .TrimEnd('=');

        // Rồi ghi session vào từ điển trên bộ nhớ với id của Session.
        _sessions[sessionId] = new ServerSession(
            sessionId,
            userId,
            userTypeId,
            isRootAdmin,
            DateTime.UtcNow);

        return sessionId;
    }

    // Lấy session khi Client gọi lên.
    // Dựa vào Id của Session đã ghi vào Dictionary ở trên, nếu có thì trả về session đó.
    public bool TryGetSession(string sessionId, out ServerSession? session)
    {
        // Pruning first means an expired session is never returned even if no one called Touch.
        Prune();

        if (_sessions.TryGetValue(sessionId, out session))
        {
            return true;
        }

        session = null;
        return false;
    }

    // Mỗi lần Client gọi hàm, cập nhật thời gian truy cập cuối trong Session, để tránh việc session bị hết hạn trong khi người dùng vẫn đang hoạt động.
    public void Touch(string sessionId)
    {
        // Unknown or already pruned ids are ignored here, as in Revoke.
        if (_sessions.TryGetValue(sessionId, out var session))
        {
            session.LastSeenUtc = DateTime.UtcNow;
        }
    }

    // Xóa sessions
    public void Revoke(string sessionId)
    {
        _sessions.TryRemove(sessionId, out _);
    }

    // Và đây là hàm dọn dẹp để tránh tích tụ sessions ngoài ý muốn..
    private void Prune()
    {
        // With a 30-minute timeout, a session last seen 31 minutes ago is removed.
        var cutoff = DateTime.UtcNow - _inactiveTimeout;
        // Removing entries while enumerating a ConcurrentDictionary does not throw, so pruning
        // needs no copy of the keys.
        foreach (var entry in _sessions)
        {
            if (entry.Value.LastSeenUtc < cutoff)
            {
                _sessions.TryRemove(entry.Key, out _);
            }
        }
    }
}
