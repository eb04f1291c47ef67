/*
 * Builds the shell the way the app's startup does and signs in through the shell's own activation
 * page instead of the base login. A single Windows object answers every dialog, file-share,
 * connectivity and transfer-journal interface. One test opens a receipt from a worker's attendance
 * history, moves it to yesterday and then deletes it through the detail view, checking that the
 * history rows follow each change. The other checks that logout clears the top bar and raises
 * change notifications for its bound properties.
 */
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Infrastructure.Security;
using CymeLio.Presentation;
using CymeLio.Presentation.Modules;
using CymeLio.Wpf.Services;
using CymeLio.Wpf.ViewModels;

namespace CymeLio.Wpf.Tests;

/// <summary>The shell as App.OnStartup composes it, activated from its own login page against the server stand-in;
/// only its windows (DetailWindow, WorkerAttendanceWindow) and its DPAPI journal, which need Windows, are stood in by <see cref="Windows"/>.</summary>
public sealed class ShellViewModelTests : StandInTest
{
    /// <summary>
    /// One object passed for several PresentationContext parameters and as the transfer journal, so
    /// all of them share its state.
    /// </summary>
    private readonly Windows _windows = new();
    private PresentationContext _ui = null!;
    private ShellViewModel _shell = null!;

    /// <summary>
    /// Read by the base initialization and set on RemoteAppStore, so journaled remote calls go into
    /// the dictionary held by Windows.
    /// </summary>
    protected override IWorkerTransferJournal TransferJournal => _windows;

    protected override async Task SignInAsync()
    {
        // Replaces the base sign-in: the shell has to exist before login, because activation is
        // done through its Content page.
        var auth = new AuthenticationService(_store, new PasswordHasher(), _sessions, _session, _clock, _tracking, _device);
        var navigator = new DesktopNavigator();
        _ui = new PresentationContext(navigator, _windows, _windows, _session, _clock, _tracking, _device, _windows, _tracking)
            { WorkerAttendanceDialogs = _windows };
        // The same instance is stored in _shell and given to the navigator in one assignment.
        _shell = navigator.Shell = new ShellViewModel(auth, new WorkerService(_store, _session, _clock, _tracking, _device),
            new AttendanceHistoryService(_store, _session, _clock, _tracking, _device), _ui, detailDialogs: _windows);
        // Begins the app.start action before initialization, as the base sign-in does before
        // LoginAsync.
        _session.BeginAction("app.start");
        await _shell.InitializeAsync();
        // The first content after initialization is expected to be the activation page; entering
        // the server's device code ADMIN1 signs in.
        var activation = Assert.IsType<ActivationViewModel>(_shell.Content);
        activation.Code = "ADMIN1";
        await activation.ActivateCommand.ExecuteAsync();
        // An empty error and IsSignedIn true confirm activation succeeded before any test body
        // runs.
        Assert.Equal(("", true), (activation.Error, _shell.IsSignedIn));
    }

    [Fact]
    public async Task A_receipt_opened_from_the_worker_history_is_moved_then_deleted_and_the_history_follows()
    {
        // The factory 1 scope lasts until the end of the test, covering the saves and every
        // history reload.
        using var scope = _session.UseFactory(1); // as the worker list opens the history at the worker's factory
        var worker = await new WorkerService(_store, _session, _clock, _tracking, _device).SaveAsync(new Worker { Code = "CN000001", FullName = "Lê Văn Cường" }, [1]);
        var product = await new CatalogService(_store, _session, _clock, _tracking, _device)
            .SaveAsync(new CatalogInput(CatalogKind.Works, 0, 1, "SP0001", "Sản phẩm 1", 1250m, 2, true));
        var receipt = (await new AttendanceService(_store, _session, _clock, _tracking, _device)
            .SaveAsync(new AttendanceInput(MenuId.Sorting, [worker], 0, 0, 0, [new AttendanceQuantity(product, 2m)], "", ""))).WorkDataIds.Single();
        // The history starts seven days back, so today's receipt is in the first load; the view is
        // also made Current on Windows.
        var history = _windows.Current = new WorkerAttendanceHistoryViewModel(worker,
            new WorkerAttendanceService(_store, _session, _clock, _tracking, _device), _ui) { From = _clock.Now.Date.AddDays(-7) };
        await history.LoadAsync();

        var yesterday = _clock.Now.Date.AddDays(-1);
        // Each OpenCommand reaches Windows.ShowAsync, which runs Receipt on the detail view model.
        // Here that moves the receipt's date to yesterday, and the reloaded row keeps the same id.
        _windows.Receipt = detail => { detail.NewAttendanceDate = yesterday; return detail.EditDateCommand.ExecuteAsync(); };
        await history.Rows.Single().OpenCommand.ExecuteAsync();
        Assert.Equal((receipt, yesterday, ""), (history.Rows.Single().Id, history.Rows.Single().AttendanceTime.Date, history.Error));

        // The second open deletes the receipt; ConfirmAsync answers true, so any confirmation is
        // accepted and the history ends with no rows.
        _windows.Receipt = detail => detail.DeleteCommand.ExecuteAsync();
        await history.Rows.Single().OpenCommand.ExecuteAsync();
        Assert.Equal((0, ""), (history.Rows.Count, history.Error));
    }

    [Fact]
    public async Task Logout_clears_the_top_bar()
    {
        var raised = new List<string?>();
        // Records every raised property name, to check that logout notifies the top bar's
        // bindings.
        _shell.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        await _shell.LogoutCommand.ExecuteAsync();
        Assert.Equal(("", false, ""), (_shell.Error, _shell.IsSignedIn, _shell.UserName));
        Assert.All(new[] { nameof(ShellViewModel.UserName), nameof(ShellViewModel.Initials), nameof(ShellViewModel.CanManageApplicationVersions) },
            name => Assert.Contains(name, raised));
    }

    /// <summary>The windows: a receipt's action is taken in its DetailWindow; the worker's history window is the one open.</summary>
    private sealed class Windows : IDesktopDetailDialogs, IWorkerAttendanceDialogs, IUserDialogs, IFileShare, IInternetConnection, IWorkerTransferJournal
    {
        /// <summary>
        /// Remote calls keyed by scope: WriteAsync stores or replaces one, ReadAsync returns it or
        /// null, CompleteAsync removes it.
        /// </summary>
        private readonly Dictionary<string, RemoteCall> _calls = [];
        public Func<AttendanceHistoryDetailViewModel, Task> Receipt = _ => Task.CompletedTask;
        public WorkerAttendanceHistoryViewModel? Current { get; set; }
        /// <summary>
        /// Only a detail view model is acted on; any other content completes at once.
        /// </summary>
        public Task ShowAsync(ViewModelBase content, string title) =>
            content is AttendanceHistoryDetailViewModel receipt ? Receipt(receipt) : Task.CompletedTask;
        public bool Close() => true;
        public Task ShowAsync(long workerId) => Task.CompletedTask;
        public Task AlertAsync(string title, string message) => Task.CompletedTask;
        public Task<bool> ConfirmAsync(string title, string message, string accept = "Xác nhận") => Task.FromResult(true);
        public Task<long[]> SelectManyAsync(string title, IReadOnlyList<SelectionOption> options, int maximum = int.MaxValue) =>
            Task.FromResult(Array.Empty<long>());
        public Task ShareAsync(string path, string title) => Task.CompletedTask;
        public Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);
        public Task<RemoteCall?> ReadAsync(string scope) => Task.FromResult(_calls.GetValueOrDefault(scope));
        public Task WriteAsync(string scope, RemoteCall call) { _calls[scope] = call; return Task.CompletedTask; }
        public Task CompleteAsync(string scope) { _calls.Remove(scope); return Task.CompletedTask; }
    }
}
