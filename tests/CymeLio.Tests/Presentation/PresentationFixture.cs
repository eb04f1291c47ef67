/*
 * Builds the shared setting for the view model tests. It takes the seeded default data, adds admin
 * user 7 and three workers (one of them deleted), and lets a test change that state before the
 * in-memory store is created. It then signs the admin in. UiStandIns implements every window-side
 * interface at once, so one instance fills all the interface slots of the store and of the
 * presentation context. Its lists and counters let tests check navigation and confirmations.
 */
using CymeLio.Application;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;
using CymeLio.Core.Seed;
using CymeLio.Infrastructure.Storage;
using CymeLio.Presentation;

namespace CymeLio.Tests.Presentation;

/// <summary>
/// The WPF shell's setting for a view model: an admin signed in on the WPF platform with a grant for factory 1,
/// the project's MemoryAppStore seeded from DefaultData plus three workers, and recording stand-ins for the
/// window-side services (navigator, dialogs).
/// </summary>
internal sealed class PresentationFixture
{
    /// <summary>
    /// The single fixed time used as "now" by both the store and the view models through
    /// UiStandIns.Now.
    /// </summary>
    public static readonly DateTime Now = new(2026, 1, 5, 8, 0, 0);
    public readonly CurrentSession Session = new(AppPlatform.Wpf);
    public readonly MemoryAppStore Store;
    public readonly UiStandIns Ui = new();
    public readonly PresentationContext Context;

    public PresentationFixture(Action<AppState>? seed = null)
    {
        var state = DefaultData.Create();
        // The admin has a grant for factory 1 only. Tests set FactoryId = 1 on editors to match
        // it.
        var admin = new AppUser
        {
            Id = 7, UserTypeId = 1, UserName = "admin", FullName = "Quản trị", DelegateIds = [2],
            FactoryGrants = [new FactoryGrant { FactoryId = 1 }]
        };
        state.Users.Add(admin);
        state.Workers.Add(new Worker { Id = 1, Code = "CN000001", FullName = "Nguyễn Văn An", PartId = 1 });
        state.Workers.Add(new Worker { Id = 2, Code = "CN000002", FullName = "Trần Thị Bình", PartId = 4 });
        // Worker 3 is deleted, so it is hidden from default lists and shows only when inactive
        // workers are included.
        state.Workers.Add(new Worker { Id = 3, Code = "CN000003", FullName = "Lê Văn Cường", PartId = 1, IsDeleted = 1 });
        // Runs after the defaults and workers are added but before the store exists, so a test's
        // changes become part of the initial state.
        seed?.Invoke(state);
        // The UI object serves as the store's clock here.
        Store = new MemoryAppStore(state, Ui);
        // Sign-in comes after the store is built and uses the same user object that was added to
        // the state.
        Session.SignIn(admin);
        // All nine context slots are filled by the same UiStandIns instance.
        Context = new PresentationContext(Ui, Ui, Ui, Session, Ui, Ui, Ui, Ui, Ui);
    }
}

/// <summary>Window-side services: confirms every dialog, records navigation and log entries.</summary>
internal sealed class UiStandIns : IAppNavigator, IUserDialogs, IFileShare, IVietnamClock, IIssueWriter,
    IDeviceContextProvider, IInternetConnection, IAuditWriter
{
    /// <summary>
    /// Every navigation request in order, so tests can assert which page was opened.
    /// </summary>
    public List<PageRequest> Opened { get; } = [];
    /// <summary>
    /// Counts back-navigations. Editors are expected to go back once after a successful save.
    /// </summary>
    public int Backs { get; private set; }
    public List<string> Confirmations { get; } = [];
    public DateTime Now => PresentationFixture.Now;

    public Task OpenAsync(PageRequest request) { Opened.Add(request); return Task.CompletedTask; }
    public Task BackAsync() { Backs++; return Task.CompletedTask; }
    public Task ShowMainAsync() => Task.CompletedTask;
    public Task ShowLoginAsync() => Task.CompletedTask;
    public Task AlertAsync(string title, string message) => Task.CompletedTask;
    /// <summary>
    /// Every confirmation is accepted, and its message is kept for assertions.
    /// </summary>
    public Task<bool> ConfirmAsync(string title, string message, string accept = "Xác nhận")
    {
        Confirmations.Add(message);
        return Task.FromResult(true);
    }
    /// <summary>
    /// Multi-select always returns no ids, whatever options are offered.
    /// </summary>
    public Task<long[]> SelectManyAsync(string title, IReadOnlyList<SelectionOption> options, int maximum = int.MaxValue) =>
        Task.FromResult(Array.Empty<long>());
    public Task ShareAsync(string path, string title) => Task.CompletedTask;
    /// <summary>
    /// Issue and audit writes are discarded; nothing is recorded.
    /// </summary>
    public Task WriteAsync(ErrorIssue issue) => Task.CompletedTask;
    public Task WriteAsync(AuditEntry entry) => Task.CompletedTask;
    public Task<string?> ExportAsync() => Task.FromResult<string?>(null);
    /// <summary>
    /// A fixed device context whose id is the all-zero GUID.
    /// </summary>
    public DeviceContext Get() => new("1.0", "test", Guid.Empty.ToString("D"), "Windows");
    /// <summary>
    /// The connection always reports as available, so no view model takes its offline path.
    /// </summary>
    public Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);
}
