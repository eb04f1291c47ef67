using System.Net;
using CymeLio.Application;
using CymeLio.Core.Models;

namespace CymeLio.Tests.Infrastructure;

/// <summary>An HttpMessageHandler that answers every request with the given function and keeps the requests it saw.</summary>
internal sealed class AnswerHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    /// <summary>
    /// Requests are kept in the order they were sent.
    /// </summary>
    public List<HttpRequestMessage> Requests { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Add(request);
        var response = answer(request);
        // HttpClient links each response to its request. Without this, code that reads
        // RequestMessage would see null.
        response.RequestMessage ??= request;
        return Task.FromResult(response);
    }

    public static HttpResponseMessage Json(HttpStatusCode status, string json, params (string Name, string Value)[] headers)
    {
        var response = new HttpResponseMessage(status) { Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json") };
        // These go to response headers, where content headers such as Content-Type are rejected.
        foreach (var (name, value) in headers) response.Headers.Add(name, value);
        return response;
    }
}

/// <summary>
/// Holds one session, and each save replaces the previous one.
/// </summary>
internal sealed class MemorySessionStore : IRememberedSessionStore
{
    public RememberedSession? Saved { get; set; }
    public Task<RememberedSession?> ReadAsync() => Task.FromResult(Saved);
    public Task SaveAsync(RememberedSession session) { Saved = session; return Task.CompletedTask; }
}

/// <summary>
/// ExportAsync always returns null, and Get always returns the same device context.
/// </summary>
internal sealed class ListAuditWriter : IAuditWriter, IDeviceContextProvider
{
    public List<AuditEntry> Entries { get; } = [];
    public Task WriteAsync(AuditEntry entry) { Entries.Add(entry); return Task.CompletedTask; }
    public Task<string?> ExportAsync() => Task.FromResult<string?>(null);
    public DeviceContext Get() => new("1.0", "test", Guid.Empty.ToString("D"), "Windows");
}

internal sealed class FixedClock(DateTime now) : CymeLio.Core.Rules.IVietnamClock
{
    /// <summary>
    /// Time never advances, so window and default-date checks are repeatable.
    /// </summary>
    public DateTime Now => now;
}

/// <summary>
/// Keeps one call per scope. Writing replaces it, and completing removes it so later reads return
/// null.
/// </summary>
internal sealed class MemoryJournal : IWorkerTransferJournal
{
    public Dictionary<string, RemoteCall> Calls { get; } = [];
    public Task<RemoteCall?> ReadAsync(string scope) => Task.FromResult(Calls.GetValueOrDefault(scope));
    public Task WriteAsync(string scope, RemoteCall call) { Calls[scope] = call; return Task.CompletedTask; }
    public Task CompleteAsync(string scope) { Calls.Remove(scope); return Task.CompletedTask; }
}
