using System.Net;
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;
using CymeLio.Infrastructure.Transport;

namespace CymeLio.Tests.Infrastructure;

public class RemoteAppStoreTests
{
    [Theory]
    [InlineData("https://crm.example.com/base", "https://crm.example.com/base/")]
    [InlineData("http://127.0.0.1:5080", "http://127.0.0.1:5080/")]
    [InlineData("http://localhost:5080/", "http://localhost:5080/")]
    public void Server_url_is_https_or_loopback_http(string url, string normalized)
        => Assert.Equal(normalized, RemoteAppStore.NormalizeServerUrl(url));

    [Theory]
    [InlineData("http://crm.example.com")]
    [InlineData("https://user:secret@crm.example.com")]
    [InlineData("https://crm.example.com/?db=1")]
    [InlineData("https://crm.example.com/#top")]
    [InlineData("ftp://127.0.0.1")]
    [InlineData("crm.example.com")]
    public void Server_url_refuses_plain_http_user_info_query_and_fragment(string url)
        => Assert.Throws<ArgumentException>(() => RemoteAppStore.NormalizeServerUrl(url));

    private static (RemoteAppStore Store, CurrentSession Session, AnswerHandler Handler) Create(Func<HttpRequestMessage, HttpResponseMessage> answer)
    {
        var handler = new AnswerHandler(answer);
        var session = new CurrentSession(AppPlatform.Wpf);
        return (new RemoteAppStore("http://127.0.0.1:5080", session, new MemorySessionStore(), new HttpClient(handler)), session, handler);
    }

    private static Task Invoke(RemoteAppStore store) => store.InvokeAsync(new RemoteCall("workers.save"));

    [Theory]
    [InlineData(HttpStatusCode.Unauthorized)]
    [InlineData(HttpStatusCode.Forbidden)]
    public async Task Unauthorized_and_forbidden_become_permission_errors_with_the_server_message(HttpStatusCode status)
    {
        var (store, _, _) = Create(_ => AnswerHandler.Json(status, "{\"message\":\"Không có quyền\"}"));
        var error = await Assert.ThrowsAsync<PermissionException>(() => Invoke(store));
        Assert.Equal("Không có quyền", error.Message);
    }

    [Theory]
    [InlineData(HttpStatusCode.BadRequest)]
    [InlineData(HttpStatusCode.Conflict)]
    public async Task Bad_request_and_conflict_become_validation_errors_naming_the_field(HttpStatusCode status)
    {
        var (store, _, _) = Create(_ => AnswerHandler.Json(status, "{\"message\":\"Mã đã tồn tại\"}", ("X-CymeLio-Field", "Code")));
        var error = await Assert.ThrowsAsync<ValidationException>(() => Invoke(store));
        Assert.Equal("Mã đã tồn tại", error.Message);
        Assert.Equal("Code", error.Field);
    }

    [Fact]
    public async Task Upgrade_required_locks_the_session_and_keeps_the_update_url()
    {
        var (store, session, _) = Create(_ => AnswerHandler.Json(HttpStatusCode.UpgradeRequired, "{\"update\":{\"updateUrl\":\"https://u.example.com/setup\"}}"));
        await Assert.ThrowsAsync<PermissionException>(() => Invoke(store));
        Assert.Equal("https://u.example.com/setup", session.RequiredUpdateUrl);
        Assert.Equal("Cần cập nhật ứng dụng để tiếp tục sử dụng.", session.AccountLockMessage);
    }

    [Fact]
    public async Task Locked_account_header_locks_the_session_and_later_calls_are_not_sent()
    {
        var (store, session, handler) = Create(_ => AnswerHandler.Json(HttpStatusCode.Forbidden, "{}", ("X-Account-Locked", "1")));
        var error = await Assert.ThrowsAsync<PermissionException>(() => Invoke(store));
        Assert.StartsWith("Tất cả các thiết bị bạn đang sử dụng đã bị khóa!", error.Message);
        Assert.Equal(error.Message, session.AccountLockMessage);
        await Assert.ThrowsAsync<PermissionException>(() => Invoke(store));
        Assert.Single(handler.Requests);
    }

    [Fact]
    public async Task Revoked_device_header_locks_the_session()
    {
        var (store, session, _) = Create(_ => AnswerHandler.Json(HttpStatusCode.Forbidden, "{}", ("X-Device-Revoked", "1")));
        var error = await Assert.ThrowsAsync<PermissionException>(() => Invoke(store));
        Assert.Equal("Không có quyền truy cập phần mềm! Vui lòng liên hệ Admin.", error.Message);
        Assert.Equal(error.Message, session.AccountLockMessage);
    }

    [Fact]
    public async Task Busy_crm_is_told_apart_from_other_unavailable_answers()
    {
        var (busy, _, _) = Create(_ => AnswerHandler.Json(HttpStatusCode.ServiceUnavailable, "{}", ("X-CymeLio-Crm-Busy", "1")));
        await Assert.ThrowsAsync<CrmBusyException>(() => Invoke(busy));
        var (down, session, _) = Create(_ => AnswerHandler.Json(HttpStatusCode.ServiceUnavailable, "{}"));
        await Assert.ThrowsAsync<HttpRequestException>(() => Invoke(down));
        Assert.Null(session.AccountLockMessage);
    }

    [Fact]
    public async Task Commands_carry_bearer_session_and_scope_headers()
    {
        var (store, _, handler) = Create(_ => AnswerHandler.Json(HttpStatusCode.OK, "{\"id\":4}"));
        var reply = await store.InvokeAsync(new RemoteCall("workers.save"));
        var request = Assert.Single(handler.Requests);
        Assert.Equal("http://127.0.0.1:5080/api/sync/commands", request.RequestUri!.AbsoluteUri);
        Assert.Equal("Bearer", request.Headers.Authorization!.Scheme);
        Assert.Equal(Guid.Empty.ToString("D"), request.Headers.GetValues("X-Session-Id").Single());
        Assert.Equal("0", request.Headers.GetValues("X-Factory-Id").Single());
        Assert.Equal(4, reply.Id);
    }

    [Fact]
    public async Task Wpf_work_import_owner_check_passes_only_with_the_wpf_create_right_at_that_factory()
    {
        var (store, session, _) = Create(_ => AnswerHandler.Json(HttpStatusCode.OK, "{}"));
        store.WorkImportJournal = new MemoryJournal();
        session.ServerSessionId = Guid.NewGuid();
        session.DatabaseId = Guid.NewGuid();
        // 10700 = WPF menu "Tạo phiếu nhập kho", 20400 = CreateWorkImport.
        session.SignIn(CymeLio.Tests.Application.TestUsers.Make([2], false, (1, [10700, 20400])));
        Assert.Null(await store.ReadPendingWorkImportAsync(1));
        await Assert.ThrowsAsync<PermissionException>(() => store.ReadPendingWorkImportAsync(5));
        session.SignIn(CymeLio.Tests.Application.TestUsers.Make([2], false, (1, [10700])));
        await Assert.ThrowsAsync<PermissionException>(() => store.ReadPendingWorkImportAsync(1));
    }
}
