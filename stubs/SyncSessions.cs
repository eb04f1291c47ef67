// Stands in for the company's sync server (not part of the program): device activation, sign-in, sessions and account state.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;
using CymeLio.Infrastructure.Transport;

namespace CymeLio.Stubs;

public sealed partial class SyncState
{
    private const string WrongCode = "Mã kích hoạt không đúng hoặc đã bị khóa.";
    private const string DatabaseRecreated = "Database đã được tạo lại. Giữ dữ liệu cũ để đối chiếu và mở lại ứng dụng.";
    private static readonly Answer Revoked = Answer.Refuse(403, AccountAccessMessages.Device, ("X-Device-Revoked", "1"));

    public static Answer? Refusal(Exception error) => error switch
    {
        PermissionException => Answer.Refuse(403, error.Message),
        DataConflictException => Answer.Refuse(409, error.Message),
        ValidationException { Field: { } field } => Answer.Refuse(400, error.Message, ("X-CymeLio-Field", field)),
        ValidationException => Answer.Refuse(400, error.Message),
        JsonException => Answer.Refuse(400, "Yêu cầu không hợp lệ."),
        _ => null
    };

    /// <summary>Under the lock: the device of an activation code (not deleted), and the answer refusing a wrong code or a revoked or disabled device.</summary>
    private Answer? CodeRefusal(string code, out StubDevice device)
    {
        device = Devices.FirstOrDefault(d => !d.IsDeleted && d.Code == code)!;
        return device is null ? Answer.Refuse(403, WrongCode) : device.Usable ? null : Revoked;
    }

    /// <summary>First activation of a device code: only an enabled code whose key has not been issued yet.</summary>
    public async Task<IResult> ChallengeAsync(HttpContext context)
    {
        var request = await context.Request.ReadFromJsonAsync<DeviceChallengeRequest>(JsonSerializerOptions.Web) ?? throw new JsonException();
        lock (Lock)
        {
            if (CodeRefusal(request.Code, out var device) is { } refusal) return refusal;
            if (device.Key is not null) return Answer.Refuse(409, "Mã kích hoạt đã được dùng trên một thiết bị khác. Vui lòng liên hệ Admin để đặt lại.");
            device.ActivationVersion = (device.ActivationVersion ?? 0) + 1;
            return Results.Json(new DeviceChallenge(device.ActivationVersion.Value));
        }
    }

    /// <summary>Issues the 32-byte device key on first activation (after a challenge) and requires it, from the same device, afterwards.</summary>
    public async Task<IResult> DeviceLoginAsync(HttpContext context)
    {
        var request = await context.Request.ReadFromJsonAsync<DeviceLoginRequest>(JsonSerializerOptions.Web) ?? throw new JsonException();
        var state = await Store.ReadAsync();
        lock (Lock)
        {
            if (CodeRefusal(request.Code, out var device) is { } refusal) return refusal;
            if (UpdateRequired(device, request.Scope, request.Channel, request.AppVersion) is { } update) return update;
            string? issued = null;
            if (device.Key is null)
            {
                if (request.Key is not null)
                    return Results.Json(new { code = "device_reset", message = "Thiết bị đã được đặt lại. Vui lòng nhập mã kích hoạt." }, statusCode: 409);
                if (request.ActivationVersion is null || request.ActivationVersion != device.ActivationVersion)
                    return Answer.Refuse(403, "Phiên kích hoạt không hợp lệ. Vui lòng nhập lại mã kích hoạt.");
                device.Key = issued = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
                device.DeviceUuid = request.DeviceUuid;
            }
            else if (request.Key is null || request.DeviceUuid != device.DeviceUuid ||
                     !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(request.Key), Encoding.UTF8.GetBytes(device.Key)))
                return Answer.Refuse(403, "Khóa thiết bị không khớp. Vui lòng liên hệ Admin để đặt lại kích hoạt.");
            var user = state.Users.FirstOrDefault(u => u.Id == device.UserId);
            if (!Access.CanUsePlatform(user, AppPlatform.Wpf)) return Answer.Refuse(403, "Tài khoản đã bị khóa.", ("X-Account-Locked", "1"));
            (device.DeviceName, device.AppVersion, device.OsVersion, device.Scope, device.Channel, device.LastLoginAt) =
                (request.DeviceName, request.AppVersion, request.OsVersion, request.Scope, request.Channel, Clock.Now);
            var session = Open(user!.Id, AppPlatform.Wpf, device.Id, request.PreviousSessionId);
            return Results.Json(Grant(session, user, state) with { Key = issued, UserDeviceId = device.Id }, RemoteJson.Default.RemoteAccess);
        }
    }

    /// <summary>Sign-in with user name and password, checked with the project's PasswordHasher.</summary>
    public async Task<IResult> LoginAsync(HttpContext context)
    {
        var login = await context.Request.ReadFromJsonAsync(RemoteJson.Default.RemoteLogin) ?? throw new JsonException();
        var state = await Store.ReadAsync();
        var user = state.Users.FirstOrDefault(u => u.IsActive && string.Equals(u.UserName, login.UserName?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (user is null || !Passwords.Verify(login.Password ?? "", user.Password)) return Answer.Refuse(401, "Tên đăng nhập hoặc mật khẩu không đúng.");
        if (!Access.CanUsePlatform(user, login.Platform)) return Answer.Refuse(403, Access.PlatformDeniedMessage(login.Platform));
        lock (Lock) return Results.Json(Grant(Open(user.Id, login.Platform, null, login.PreviousSessionId), user, state), RemoteJson.Default.RemoteAccess);
    }

    private StubSession Open(long userId, AppPlatform platform, long? deviceId, Guid? previous)
    {
        if (previous is { } old && Sessions.TryGetValue(old, out var before) && before.UserId == userId) before.Ended = true;
        // The client reads expiresAt as Vietnam wall-clock time: the session lasts until the end of the Vietnam day.
        var session = new StubSession(Guid.NewGuid(), Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), userId, platform,
            DateTime.SpecifyKind(Clock.Now.Date.AddDays(1), DateTimeKind.Unspecified), deviceId);
        Sessions[session.Id] = session;
        return session;
    }

    private RemoteAccess Grant(StubSession session, AppUser user, AppState state) =>
        new(session.Token, user with { Password = "" }, session.ExpiresAt, session.Id, DateTimeOffset.UtcNow)
        { DatabaseId = DatabaseId, Factories = [.. state.Factories] };

    /// <summary>Every call after sign-in: bearer token and X-Session-Id of a live session, device still enabled, user still allowed.</summary>
    public async ValueTask<object?> AuthenticateAsync(EndpointFilterInvocationContext invocation, EndpointFilterDelegate next)
    {
        var context = invocation.HttpContext;
        var bearer = context.Request.Headers.Authorization.ToString();
        StubSession? session = null;
        StubDevice? device = null;
        Answer? update = null;
        lock (Lock)
        {
            if (bearer.StartsWith("Bearer ", StringComparison.Ordinal) && Guid.TryParse(context.Request.Headers["X-Session-Id"], out var id) &&
                Sessions.TryGetValue(id, out var found) && !found.Ended &&
                CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(bearer[7..]), Encoding.UTF8.GetBytes(found.Token)))
                session = found;
            device = Devices.FirstOrDefault(d => d.Id == session?.DeviceId);
            if (device is not null) update = UpdateRequired(device, device.Scope, device.Channel, device.AppVersion);
        }
        if (session is null || Clock.Now >= session.ExpiresAt) return Answer.Refuse(401, "Phiên máy chủ hết hiệu lực. Vui lòng đăng nhập lại.");
        if (session.DeviceId is not null && device?.Usable != true) return Revoked;
        if (update is not null) return update; // the version the device gave at activation (account-state polls carry no X-App-Version)
        var state = await Store.ReadAsync();
        var user = state.Users.FirstOrDefault(u => u.Id == session.UserId);
        if (!Access.CanUsePlatform(user, session.Platform)) return Answer.Refuse(403, "Tài khoản đã bị khóa.", ("X-Account-Locked", "1"));
        if (Guid.TryParse(context.Request.Headers["X-Database-Id"], out var database) && database != Guid.Empty && database != DatabaseId)
            return Answer.Refuse(409, DatabaseRecreated);
        context.Items[nameof(Caller)] = new Caller(session, user!, state);
        return await next(invocation);
    }

    public IResult Logout(HttpContext context)
    {
        lock (Lock) Of(context).Session.Ended = true;
        return Results.NoContent();
    }

    public IResult AccountState(HttpContext context) =>
        Results.Json(new { state = "active", permissionStamp = Access.PermissionStamp(Of(context).User) });

    private static Caller Of(HttpContext context) => (Caller)context.Items[nameof(Caller)]!;
}
