using System.Net;
using System.Text.Json;
using CymeLio.Infrastructure.Transport;

namespace CymeLio.Tests.Infrastructure;

public class RemoteAccountWatchTests
{
    private static async Task<(List<string> Events, AnswerHandler Handler)> PollOnce(Func<HttpRequestMessage, HttpResponseMessage> answer)
    {
        var events = new List<string>();
        var done = new TaskCompletionSource();
        var handler = new AnswerHandler(answer);
        var session = Guid.NewGuid();
        using var watch = new RemoteAccountWatch(new Uri("http://127.0.0.1:5080/"), "tok", session, "dev-1",
            state => { lock (events) events.Add("state:" + state); done.TrySetResult(); }, handler,
            update => { lock (events) events.Add("update:" + update.GetProperty("updateUrl").GetString()); },
            stamp => { lock (events) events.Add("stamp:" + stamp); });
        watch.Start();
        await done.Task.WaitAsync(TimeSpan.FromSeconds(10));
        var request = Assert.Single(handler.Requests);
        Assert.Equal("/api/sync/account-state", request.RequestUri!.AbsolutePath);
        Assert.Equal("Bearer tok", request.Headers.Authorization!.ToString());
        Assert.Equal(session.ToString("D"), request.Headers.GetValues("X-Session-Id").Single());
        Assert.Equal("dev-1", request.Headers.GetValues("X-Device-Id").Single());
        return (events, handler);
    }

    [Fact]
    public async Task Active_account_reports_its_permission_stamp_then_its_state()
    {
        var (events, _) = await PollOnce(_ => AnswerHandler.Json(HttpStatusCode.OK, "{\"state\":\"active\",\"permissionStamp\":\"ab12\"}"));
        Assert.Equal(["stamp:ab12", "state:active"], events);
    }

    [Fact]
    public async Task Update_object_comes_before_the_update_state_and_headers_win_over_the_body()
    {
        var (update, _) = await PollOnce(_ => AnswerHandler.Json(HttpStatusCode.UpgradeRequired, "{\"update\":{\"updateUrl\":\"https://u\"}}"));
        Assert.Equal(["update:https://u", "state:update"], update);
        var (locked, _) = await PollOnce(_ => AnswerHandler.Json(HttpStatusCode.Forbidden, "{}", ("X-Account-Locked", "1")));
        Assert.Equal(["state:locked"], locked);
        var (down, _) = await PollOnce(_ => AnswerHandler.Json(HttpStatusCode.BadGateway, "<html>"));
        Assert.Equal(["state:unverified"], down);
    }
}
