/*
 * Drives the sync server's device administration over real HTTP on a loopback port. Each
 * installation is a RemoteAppStore with its own session and remembered-session store. The admin's
 * installation, activated during initialization with a preissued code, issues and changes devices
 * through DeviceRequestAsync. Other installations activate with issued codes by logging in with an
 * empty password. Every change reads the device's current revision first and carries a request id.
 * The tests cover activation, revocation, reset, a required version and repeated request ids. A
 * direct HTTP call covers refusal of a non-admin.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;
using CymeLio.Infrastructure.Security;
using CymeLio.Infrastructure.Transport;
using CymeLio.Stubs;
using CymeLio.Tests.Infrastructure;
using Microsoft.AspNetCore.Builder;

namespace CymeLio.Tests.Stubs;

/// <summary>The device administration of the sync stand-in, driven as DeviceAdministrationWindow drives RemoteAppStore, with the
/// codes it issues activated by a second installation (its own RemoteAppStore and session).</summary>
public sealed class DeviceAdminStubTests : IAsyncLifetime
{
    /// <summary>
    /// Port 0 lets the server pick a free port; the actual address is read later from Urls. The
    /// arguments create the admin account and preissue the admin device's code.
    /// </summary>
    private readonly WebApplication _server = StubHost.Build(["--urls", "http://127.0.0.1:0", "--admin-user", "admin", "--admin-password", "Admin@2026", "--device-code", "ADMIN1"]);
    /// <summary>
    /// Every installation created, in order. Index 0 is the admin's, whose session user issues the
    /// devices.
    /// </summary>
    private readonly List<(RemoteAppStore Store, CurrentSession Session, MemorySessionStore Remembered)> _installs = [];
    /// <summary>
    /// One writer serves both audit-related slots of the authentication and user services.
    /// </summary>
    private readonly ListAuditWriter _audit = new();
    /// <summary>
    /// Assigned only in InitializeAsync, after the server has started.
    /// </summary>
    private RemoteAppStore _admin = null!;

    public async Task InitializeAsync()
    {
        // The server must be listening before the admin's installation can activate against it.
        await _server.StartAsync();
        _admin = (await ActivateAsync("ADMIN1")).Store;
    }

    public async Task DisposeAsync()
    {
        // The client stores are disposed before the server shuts down.
        foreach (var install in _installs) install.Store.Dispose();
        await _server.DisposeAsync();
    }

    // An installation (or a restart of one, over its remembered session) with its own RemoteAppStore and session.
    private (RemoteAppStore Store, CurrentSession Session, MemorySessionStore Remembered) Install(MemorySessionStore? remembered = null)
    {
        var session = new CurrentSession(AppPlatform.Wpf) { FactoryId = 1 };
        // A restart passes the remembered store of an earlier install, so the new store starts
        // from that saved code and key.
        remembered ??= new MemorySessionStore();
        // As the shell composes it: the device context (version 1.0.0) sent at activation and on every call.
        _installs.Add((new RemoteAppStore(_server.Urls.First(), session, remembered) { DeviceMetadata = new DeviceContext("1.0.0", "PC-1", Guid.NewGuid().ToString("D"), "Windows") }, session, remembered));
        session.BeginAction("app.start"); // the program begins an action before its services read
        // The tuple just added, so the caller and the list share the same store and session.
        return _installs[^1];
    }

    // A login with an empty password is a device activation with that code.
    private async Task<(RemoteAppStore Store, CurrentSession Session, MemorySessionStore Remembered)> ActivateAsync(string code, MemorySessionStore? remembered = null)
    {
        var install = Install(remembered);
        // Remember is false. The installation's own remembered store is still passed, and the
        // tests later read its saved key and device id.
        await new AuthenticationService(install.Store, new PasswordHasher(), install.Remembered, install.Session, new VietnamClock(), _audit, _audit).LoginAsync(code, "", false);
        return install;
    }

    // As DeviceAdministrationWindow.Mutate: the record serialized with the Web options, requestId set by the window.
    private Task<JsonElement> ChangeAsync(string path, object payload, Guid requestId)
    {
        // The record's own request id is the empty GUID; here it is replaced by the caller's id,
        // which the server uses to recognise repeats.
        var body = JsonSerializer.SerializeToNode(payload, JsonSerializerOptions.Web)!.AsObject();
        body["requestId"] = requestId;
        // Sent through the admin's store, so the admin session's credentials go with it.
        return _admin.DeviceRequestAsync<JsonElement>(path, body);
    }

    /// <summary>
    /// Reads the full admin state and picks the one device with this id; it throws if there is none
    /// or more than one.
    /// </summary>
    private async Task<JsonElement> DeviceAsync(long id) =>
        (await _admin.DeviceRequestAsync<JsonElement>("state")).GetProperty("devices").EnumerateArray().Single(d => d.GetProperty("id").GetInt64() == id);

    private async Task<(long Id, string Code)> IssueAsync(Guid? requestId = null)
    {
        // Each issued device is created for the admin user of the first installation.
        var created = await ChangeAsync("devices", new CreateDeviceRequest(Guid.Empty, _installs[0].Session.User!.Id), requestId ?? Guid.NewGuid());
        var id = created.GetProperty("id").GetInt64();
        // The create answer gives only the id, so the activation code is read back from the state.
        return (id, (await DeviceAsync(id)).GetProperty("code").GetString()!);
    }

    [Fact]
    public async Task A_code_issued_by_the_admin_activates_a_new_installation()
    {
        // Each fact gets a fresh server, so this issued device follows only the admin's own.
        var (id, code) = await IssueAsync();
        var install = await ActivateAsync(code);
        var device = await DeviceAsync(id);
        // Activation signs the new installation in as the device's user and saves a 44-character
        // key.
        Assert.Equal(("admin", 44), (install.Session.User!.UserName, install.Remembered.Saved!.Key!.Length));
        // Id 2 follows the admin's own device, and the server records the activating
        // installation's device id as the device's uuid.
        Assert.Equal((2L, install.Remembered.Saved.DeviceId), (id, device.GetProperty("deviceUuid").GetString()));
    }

    [Fact]
    public async Task A_revoked_code_ends_its_live_session_and_is_refused_at_activation()
    {
        var (id, code) = await IssueAsync();
        var install = await ActivateAsync(code);
        // The mutation carries the revision just read, so it applies to the device's current
        // state.
        await ChangeAsync($"devices/{id}", new DeviceMutation(Guid.Empty, (await DeviceAsync(id)).GetProperty("revision").GetInt64(), "revoke"), Guid.NewGuid());
        // The already-active installation is refused on its next ordinary read.
        var live = await Assert.ThrowsAsync<PermissionException>(() => install.Store.ReadAsync());
        var again = await Assert.ThrowsAsync<PermissionException>(() => ActivateAsync(code));
        // The refusal's message is also kept on that session as its lock message.
        Assert.Equal(live.Message, install.Session.AccountLockMessage);
        Assert.Equal("Không có quyền truy cập phần mềm! Vui lòng liên hệ Admin.", again.Message);
        // The revoked device is marked deleted rather than removed from the state.
        Assert.True((await DeviceAsync(id)).GetProperty("isDeleted").GetBoolean());
    }

    [Fact]
    public async Task A_reset_device_is_told_device_reset_and_activates_again()
    {
        var (id, code) = await IssueAsync();
        var install = await ActivateAsync(code);
        await ChangeAsync($"devices/{id}", new DeviceMutation(Guid.Empty, (await DeviceAsync(id)).GetProperty("revision").GetInt64(), "reset"), Guid.NewGuid());
        // A restart on the reset device's remembered store, so it presents the old code and key.
        var restarted = Install(install.Remembered);
        Assert.Null(await restarted.Store.RestoreAsync()); // 409 device_reset: the client wipes its code and key
        // The saved key is cleared after the reset answer.
        Assert.Null(install.Remembered.Saved!.Key);
        // The same code activates again on the same remembered store and yields a new key.
        Assert.Equal(44, (await ActivateAsync(code, install.Remembered)).Remembered.Saved!.Key!.Length);
    }

    [Fact]
    public async Task A_device_under_its_required_version_is_told_to_update_until_the_requirement_is_cleared()
    {
        const string url = "https://updates.example.com/cymelio";
        var (id, code) = await IssueAsync();
        var install = await ActivateAsync(code);
        // The release is created and then published in a second call before a device is required
        // to run it.
        var release = (await ChangeAsync("releases", new ReleaseInput(Guid.Empty, "wpf", "production", "2.0.0", "200", 1, url), Guid.NewGuid())).GetProperty("id").GetInt64();
        await ChangeAsync("releases/publish", new PublishReleaseRequest(Guid.Empty, release), Guid.NewGuid());
        // Local helper: sets a device's required release from the current revision; null clears
        // the requirement.
        async Task Require(long? releaseId) => await ChangeAsync($"devices/{id}", new DeviceMutation(Guid.Empty, (await DeviceAsync(id)).GetProperty("revision").GetInt64(), "require-version", "", releaseId), Guid.NewGuid());
        await Require(release);
        var live = await Assert.ThrowsAsync<PermissionException>(() => install.Store.ReadAsync());
        // The session records both the lock message and the update address of the required
        // release.
        Assert.Equal(("Cần cập nhật ứng dụng để tiếp tục sử dụng.", url), (install.Session.AccountLockMessage, install.Session.RequiredUpdateUrl));
        var restarted = Install(install.Remembered); // the restarted app activates again with its saved key
        // A restart with the saved key is refused with the same message and is given the same
        // address.
        var refused = await Assert.ThrowsAsync<PermissionException>(() => restarted.Store.RestoreAsync());
        Assert.Equal((live.Message, url), (refused.Message, restarted.Session.RequiredUpdateUrl));
        await Require(null);
        // Once the requirement is cleared, a restart restores the admin session.
        Assert.Equal("admin", (await Install(install.Remembered).Store.RestoreAsync())!.UserName);
    }

    [Fact]
    public async Task The_same_request_id_gets_the_same_answer()
    {
        var requestId = Guid.NewGuid();
        var first = await IssueAsync(requestId);
        // The same request id sent again must return the first answer, with the same id and code.
        var again = await IssueAsync(requestId);
        Assert.Equal(first, again);
        // Only two devices exist, the admin's and the one issued once, so the repeat created
        // nothing.
        Assert.Equal(2, (await _admin.DeviceRequestAsync<JsonElement>("state")).GetProperty("devices").GetArrayLength());
    }

    [Fact]
    public async Task A_non_admin_is_refused_the_device_admin_state()
    {
        // Users are created through the admin's store and the admin install's session.
        var users = new UserService(_admin, _installs[0].Session, new VietnamClock(), _audit, _audit, new PasswordHasher());
        // User type 3 is not an admin, and the test relies on that.
        var clerk = await users.SaveWithResultAsync(new AppUser { UserName = "nv1", FullName = "Nhân viên", UserTypeId = 3 }, "Password1");
        // The clerk gets the WPF platform permission, enough to activate on this platform.
        await users.SavePermissionsWithResultAsync(clerk.Id, [(int)AppPlatform.Wpf]);
        // A device is issued for the clerk rather than for the admin.
        var created = await ChangeAsync("devices", new CreateDeviceRequest(Guid.Empty, clerk.Id), Guid.NewGuid());
        var install = await ActivateAsync((await DeviceAsync(created.GetProperty("id").GetInt64())).GetProperty("code").GetString()!);
        // The client refuses before sending; the stand-in refuses too, asked with the clerk's own session.
        await Assert.ThrowsAsync<PermissionException>(() => install.Store.DeviceRequestAsync<JsonElement>("state"));
        // A raw HTTP call bypasses the client check so the server's own refusal is tested.
        using var http = new HttpClient { BaseAddress = new Uri(_server.Urls.First()) };
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/sync/device-admin/state");
        // The clerk's saved stamp serves as the bearer token.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", install.Remembered.Saved!.AuthenticationStamp);
        // The session id header ties the call to the clerk's live server session.
        request.Headers.Add("X-Session-Id", install.Session.ServerSessionId.ToString("D"));
        using var response = await http.SendAsync(request);
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        // The 403 body carries the refusal text in a message property.
        Assert.Equal("Chỉ Admin được sử dụng tính năng này.", JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("message").GetString());
    }
}
