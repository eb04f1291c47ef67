// Stands in for the company's sync server's device administration (not part of the program): versions, releases, device codes and their history.
using System.Security.Cryptography;
using System.Text.Json;
using CymeLio.Application;
using CymeLio.Core.Rules;
using static CymeLio.Stubs.SyncEndpoints;

namespace CymeLio.Stubs;

/// <summary>A release of the app that a policy or a device can point at; "draft" until published.</summary>
public sealed class StubRelease
{
    public long Id { get; set; }
    public string Scope { get; set; } = "";
    public string Channel { get; set; } = "";
    public string Version { get; set; } = "";
    public string Build { get; set; } = "";
    public long ReleaseOrder { get; set; }
    public string UpdateUrl { get; set; } = "";
    public string Notes { get; set; } = "";
    public string[] AdditionalBuilds { get; set; } = [];
    public string Status { get; set; } = "draft";
}

/// <summary>The current and minimum release of one platform (scope) and release channel.</summary>
public sealed class StubPolicy
{
    public string Scope { get; set; } = "";
    public string Channel { get; set; } = "";
    public long Revision { get; set; } = 1;
    public long CurrentReleaseId { get; set; }
    public long MinReleaseId { get; set; }
}

public sealed partial class SyncState
{
    public readonly List<StubPolicy> Policies = [.. from scope in new[] { "android", "ios", "wpf" } from channel in new[] { "production", "qa" } select new StubPolicy { Scope = scope, Channel = channel }];
    public readonly List<StubRelease> Releases = [];
    /// <summary>The history the window lists, with the PascalCase keys it reads.</summary>
    public readonly List<Dictionary<string, object>> DeviceHistory = [];
    private readonly Dictionary<Guid, Answer> _deviceAnswers = [];

    /// <summary>Device administration is for admin accounts (UserTypeId 1) only.</summary>
    public ValueTask<object?> RequireAdminAsync(EndpointFilterInvocationContext invocation, EndpointFilterDelegate next) =>
        Of(invocation.HttpContext).User.IsAdmin ? next(invocation) : ValueTask.FromResult<object?>(Answer.Refuse(403, "Chỉ Admin được sử dụng tính năng này."));

    public IResult DeviceAdminState(HttpContext context)
    {
        var users = Of(context).State.Users.Where(u => u.IsActive).Select(u => new { id = u.Id, fullName = u.FullName, userName = u.UserName }).ToArray();
        lock (Lock) // serialized under the lock: the records are changed in place
            return new Answer(200, JsonSerializer.Serialize(new
            {
                policies = Policies, releases = Releases, users,
                devices = Devices.Select(d => new
                {
                    id = d.Id, revision = d.Revision, userId = d.UserId, code = d.Code, deviceName = d.DeviceName, appVersion = d.AppVersion,
                    appBuild = d.AppVersion, operatingSystem = "", osVersion = d.OsVersion, deviceUuid = d.DeviceUuid,
                    lastLoginAt = d.LastLoginAt?.ToString("yyyy-MM-dd HH:mm:ss") ?? "", isDeleted = d.IsDeleted || d.Revoked, isActived = d.IsActived,
                    scope = d.Scope, channel = d.Channel, requiredReleaseId = d.RequiredReleaseId
                }),
                history = DeviceHistory
            }, JsonSerializerOptions.Web), []);
    }

    /// <summary>One change under the lock; a request id seen before gets the answer it got the first time.</summary>
    public async Task<IResult> DeviceChangeAsync<T>(HttpContext context, Func<T, Guid> requestId, Func<Caller, T, object> change)
    {
        var caller = Of(context);
        var request = await context.Request.ReadFromJsonAsync<T>(JsonSerializerOptions.Web) ?? throw new JsonException();
        lock (Lock)
        {
            if (_deviceAnswers.TryGetValue(requestId(request), out var seen)) return seen;
            Answer answer;
            try { answer = new(200, JsonSerializer.Serialize(change(caller, request), JsonSerializerOptions.Web), []); }
            catch (Exception error) when (Refusal(error) is { } refusal) { answer = refusal; }
            return _deviceAnswers[requestId(request)] = answer;
        }
    }

    private void Record(Caller caller, string action, string reason) =>
        DeviceHistory.Insert(0, new() { ["Action"] = action, ["ActorId"] = caller.User.Id, ["CreatedAt"] = Clock.Now.ToString("yyyy-MM-dd HH:mm:ss"), ["Reason"] = reason });

    private StubRelease Published(long id, string scope, string channel) =>
        Releases.FirstOrDefault(r => r.Id == id && r.Status == "published" && r.Scope == scope && r.Channel == channel)
        ?? throw new ValidationException("Bản phát hành chưa được công bố cho nền tảng và kênh này.");

    /// <summary>426 with the published release's URL when the version is below the device's required release or its policy's minimum (under the lock).</summary>
    public Answer? UpdateRequired(StubDevice device, string scope, string channel, string version)
    {
        var minimum = Policies.FirstOrDefault(p => p.Scope == scope && p.Channel == channel)?.MinReleaseId ?? 0;
        var release = Releases.FirstOrDefault(r => r.Status == "published" && (r.Id == device.RequiredReleaseId || r.Id == minimum) &&
            Version.TryParse(r.Version, out var required) && !(Version.TryParse(version, out var running) && running >= required));
        return release is null ? null : new(426, JsonSerializer.Serialize(new { message = AccountAccessMessages.Update, update = new { updateUrl = release.UpdateUrl } }), []);
    }

    public object ChangePolicies(Caller caller, VersionPolicyRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Reason) || request.Policies.Length == 0) throw new ValidationException("Chọn chính sách và nhập lý do.", "reason");
        var changes = request.Policies.Select(change =>
        {
            var policy = Policies.FirstOrDefault(p => p.Scope == change.Scope && p.Channel == change.Channel) ?? throw new ValidationException("Nền tảng hoặc kênh không hợp lệ.");
            if (policy.Revision != change.Revision) throw new DataConflictException("Chính sách đã thay đổi. Vui lòng tải lại dữ liệu.");
            var (current, minimum) = (Published(change.CurrentReleaseId, change.Scope, change.Channel), Published(change.MinReleaseId, change.Scope, change.Channel));
            if (minimum.ReleaseOrder > current.ReleaseOrder) throw new ValidationException("Phiên bản tối thiểu không được cao hơn bản hiện hành.");
            return (policy, change);
        }).ToArray();
        foreach (var (policy, change) in changes)
        {
            (policy.CurrentReleaseId, policy.MinReleaseId) = (change.CurrentReleaseId, change.MinReleaseId);
            policy.Revision++;
            Record(caller, $"policies {policy.Scope}/{policy.Channel}", request.Reason);
        }
        return new { policies = changes.Select(c => c.policy).ToArray() };
    }

    public object AddRelease(Caller caller, ReleaseInput input)
    {
        if (!Policies.Any(p => p.Scope == input.Scope && p.Channel == input.Channel)) throw new ValidationException("Nền tảng hoặc kênh không hợp lệ.");
        if (string.IsNullOrWhiteSpace(input.Version) || string.IsNullOrWhiteSpace(input.Build)) throw new ValidationException("Nhập phiên bản và build.", "version");
        if (input.ReleaseOrder <= 0) throw new ValidationException("Thứ tự phát hành phải là số nguyên dương.", "releaseOrder");
        if (!Uri.TryCreate(input.UpdateUrl, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps) throw new ValidationException("Đường dẫn cập nhật phải là HTTPS.", "updateUrl");
        var release = new StubRelease
        {
            Id = Releases.Count == 0 ? 1 : Releases.Max(r => r.Id) + 1, Scope = input.Scope, Channel = input.Channel, Version = input.Version.Trim(), Build = input.Build.Trim(),
            ReleaseOrder = input.ReleaseOrder, UpdateUrl = input.UpdateUrl, Notes = input.Notes, AdditionalBuilds = input.AdditionalBuilds ?? []
        };
        Releases.Add(release);
        Record(caller, "releases", $"{release.Scope}/{release.Channel} {release.Version} · {release.Build}");
        return new { id = release.Id };
    }

    public object PublishRelease(Caller caller, PublishReleaseRequest request)
    {
        var release = Releases.FirstOrDefault(r => r.Id == request.ReleaseId) ?? throw new ValidationException("Không tìm thấy bản phát hành.");
        release.Status = "published";
        Record(caller, "releases/publish", $"{release.Scope}/{release.Channel} {release.Version} · {release.Build}");
        return new { id = release.Id };
    }

    /// <summary>A new device code for an account: 6 letters/digits, the form activation accepts, waiting for its first activation.</summary>
    public object CreateDevice(Caller caller, CreateDeviceRequest request)
    {
        var user = caller.State.Users.FirstOrDefault(u => u.Id == request.UserId && u.IsActive) ?? throw new ValidationException("Không tìm thấy tài khoản.", "userId");
        string code;
        do code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 6); while (Devices.Any(d => d.Code == code));
        var device = new StubDevice { Id = Devices.Count == 0 ? 1 : Devices.Max(d => d.Id) + 1, Revision = 1, Code = code, UserId = user.Id, Scope = "", Channel = request.Channel };
        Devices.Add(device);
        Record(caller, "devices", $"{user.UserName}: {code}");
        return new { id = device.Id, code };
    }

    /// <summary>reset (key cleared, sessions ended: the code must be activated again), enable, disable, revoke, require-version (null clears).</summary>
    public object ChangeDevice(Caller caller, long id, DeviceMutation mutation)
    {
        var device = Devices.FirstOrDefault(d => d.Id == id && !d.IsDeleted) ?? throw new ValidationException("Không tìm thấy thiết bị.");
        if (device.Revoked) throw new ValidationException("Code đã bị thu hồi.");
        if (device.Revision != mutation.Revision) throw new DataConflictException("Thiết bị đã thay đổi. Vui lòng tải lại dữ liệu.");
        switch (mutation.Action)
        {
            case "reset":
                (device.Key, device.DeviceUuid) = (null, "");
                foreach (var session in Sessions.Values.Where(s => s.DeviceId == id)) session.Ended = true;
                break;
            case "enable" or "disable": device.IsActived = mutation.Action == "enable"; break;
            case "revoke": device.Revoked = true; break;
            case "require-version": device.RequiredReleaseId = mutation.ReleaseId is { } release ? Published(release, device.Scope, device.Channel).Id : 0; break;
            default: throw new ValidationException("Thao tác không hợp lệ.");
        }
        device.Revision++;
        Record(caller, "devices/" + mutation.Action, $"{device.Code}: {mutation.Reason}");
        return new { id, revision = device.Revision };
    }
}

public static class DeviceAdminEndpoints
{
    public static void MapDeviceAdmin(this RouteGroupBuilder signedIn, SyncState sync)
    {
        var admin = signedIn.MapGroup("device-admin").AddEndpointFilter(sync.RequireAdminAsync);
        admin.MapGet("state", sync.DeviceAdminState);
        admin.MapPost("policies", Handler(c => sync.DeviceChangeAsync<VersionPolicyRequest>(c, r => r.RequestId, sync.ChangePolicies)));
        admin.MapPost("releases", Handler(c => sync.DeviceChangeAsync<ReleaseInput>(c, r => r.RequestId, sync.AddRelease)));
        admin.MapPost("releases/publish", Handler(c => sync.DeviceChangeAsync<PublishReleaseRequest>(c, r => r.RequestId, sync.PublishRelease)));
        admin.MapPost("devices", Handler(c => sync.DeviceChangeAsync<CreateDeviceRequest>(c, r => r.RequestId, sync.CreateDevice)));
        admin.MapPost("devices/{id:long}", (HttpContext c, long id) => sync.DeviceChangeAsync<DeviceMutation>(c, r => r.RequestId, (caller, r) => sync.ChangeDevice(caller, id, r)));
    }
}
