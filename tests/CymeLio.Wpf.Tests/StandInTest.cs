using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;
using CymeLio.Infrastructure.Security;
using CymeLio.Infrastructure.Tracking;
using CymeLio.Infrastructure.Transport;
using CymeLio.Stubs;
using CymeLio.Wpf.Services;
using Microsoft.AspNetCore.Builder;

namespace CymeLio.Wpf.Tests;

/// <summary>A test against the server stand-in started in-process, wired as App wires it: a temp folder, a Windows session
/// (at <paramref name="factory"/>, none by default) and a RemoteAppStore signed in with device code ADMIN1 (see <see cref="SignInAsync"/>).</summary>
public abstract class StandInTest(long factory = 0) : IAsyncLifetime
{
    protected readonly string _folder = Directory.CreateTempSubdirectory("cymelio-standin-").FullName;
    protected readonly CurrentSession _session = new(AppPlatform.Wpf) { FactoryId = factory };
    protected readonly VietnamClock _clock = new();
    protected WebApplication _server = null!;
    protected WindowsSessionStore _sessions = null!;
    protected WindowsDeviceContext _device = null!;
    protected TrackingClient _tracking = null!;
    protected RemoteAppStore _store = null!;

    /// <summary>The stand-in's arguments besides its address and device code, e.g. a --state file written before it starts.</summary>
    protected virtual Task<string[]> ArgumentsAsync() => Task.FromResult<string[]>([]);

    /// <summary>
    /// Null by default, so the store is built without a transfer journal unless a test overrides
    /// this.
    /// </summary>
    protected virtual IWorkerTransferJournal? TransferJournal => null;

    protected virtual Task SignInAsync()
    {
        _session.BeginAction("app.start");
        return new AuthenticationService(_store, new PasswordHasher(), _sessions, _session, _clock, _tracking, _device).LoginAsync("ADMIN1", "", false);
    }

    public virtual async Task InitializeAsync()
    {
        // Port 0 lets the system choose a free port; the real address is only known from
        // _server.Urls once StartAsync has returned.
        _server = StubHost.Build(["--urls", "http://127.0.0.1:0", "--device-code", "ADMIN1", .. await ArgumentsAsync()]);
        await _server.StartAsync();
        _sessions = new WindowsSessionStore(_folder);
        _device = new WindowsDeviceContext(_folder);
        _tracking = new TrackingClient(Path.Combine(_folder, "tracking"), () => Task.FromResult(new TrackingConnection("", "", null)));
        _store = new RemoteAppStore(_server.Urls.First(), _session, _sessions) { DeviceMetadata = _device.Get(), TransferJournal = TransferJournal };
        await SignInAsync();
    }

    public async Task DisposeAsync()
    {
        // Store and tracking are disposed before the server, and the folder is deleted last
        // because the session, device and tracking files live in it.
        _store.Dispose();
        _tracking.Dispose();
        await _server.DisposeAsync();
        Directory.Delete(_folder, true);
    }
}
