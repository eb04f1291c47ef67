using CymeLio.Application;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;
using CymeLio.Infrastructure.Tracking;
using CymeLio.Infrastructure.Transport;
using CymeLio.Stubs;
using CymeLio.Tests.Infrastructure;
using Microsoft.AspNetCore.Builder;

namespace CymeLio.Tests.Stubs;

/// <summary>A test against the server stand-in started in-process (admin / <see cref="Password"/>, device code ADMIN1), joined as App.cs
/// joins it: a session of the given platform and factory remembered in memory, a RemoteAppStore over it, the action "app.start" begun
/// (the program begins one before its services read), then <see cref="SignInAsync"/> (none by default). A temp folder is kept for the
/// test's files and the <see cref="Tracking"/> client, made on first use.</summary>
public abstract class StandInTest(AppPlatform platform, long factory = 0) : IAsyncLifetime
{
    protected const string Password = "Admin@2026";
    protected readonly string _folder = Directory.CreateTempSubdirectory("cymelio-standin-").FullName;
    protected readonly CurrentSession _session = new(platform) { FactoryId = factory };
    private protected readonly MemorySessionStore _remembered = new();
    protected readonly VietnamClock _clock = new();
    protected WebApplication _server = null!;
    protected RemoteAppStore _store = null!;
    private TrackingClient? _tracking;

    /// <summary>
    /// Made on first use, so tests that never track open no queue in the temp folder; DisposeAsync
    /// disposes it only if it was made.
    /// </summary>
    protected TrackingClient Tracking => _tracking ??= new(Path.Combine(_folder, "tracking"), () => Task.FromResult(new TrackingConnection("", "")));

    /// <summary>The stand-in's arguments besides its address and admin, e.g. a --users file written before it starts.</summary>
    protected virtual string[] Arguments() => [];

    protected virtual Task SignInAsync() => Task.CompletedTask;

    public virtual async Task InitializeAsync()
    {
        _server = StubHost.Build(["--urls", "http://127.0.0.1:0", "--admin-user", "admin", "--admin-password", Password, "--device-code", "ADMIN1", .. Arguments()]);
        await _server.StartAsync();
        _store = new RemoteAppStore(_server.Urls.First(), _session, _remembered);
        // Begun before SignInAsync so the sign-in calls already run inside an action.
        _session.BeginAction("app.start");
        await SignInAsync();
    }

    public virtual async Task DisposeAsync()
    {
        // The store and tracking client are disposed before the server stops, and the temp folder
        // is deleted last, once nothing writes to it.
        _store.Dispose();
        _tracking?.Dispose();
        await _server.DisposeAsync();
        Directory.Delete(_folder, true);
    }
}
