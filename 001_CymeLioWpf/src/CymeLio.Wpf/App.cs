/*
 * Starts the WPF desktop client, keeps it running and shuts it down. OnStartup picks a data
 * directory and takes a named mutex for that directory. It then chooses the sync server URL and
 * builds the remote store, tracking, audit and activity trackers, report services and the shell
 * view model. After that it shows the main window and starts a background update download and
 * payroll sync. The fields hold these objects so the activation handlers, the three
 * unhandled-exception handlers and OnExit can reach them. OnExit stops background work under short
 * timeouts, records the close event before disposing tracking, and releases the mutex only if this
 * process owns it.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Globalization;
using System.Text;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using Velopack;
using System.Runtime.CompilerServices;
using System.Net.NetworkInformation;
using System.Net.Http;
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Navigation;
using CymeLio.Wpf.Reports;
using CymeLio.Wpf.Services;
using CymeLio.Wpf.ViewModels;
using CymeLio.Core.Models;
using CymeLio.Core.Rules;
using CymeLio.Infrastructure.Storage;
using CymeLio.Infrastructure.Security;
using CymeLio.Infrastructure.Transport;
using CymeLio.Infrastructure.Tracking;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CymeLio.Wpf;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Compared with a COMException's HResult in the dispatcher handler; unchecked is needed
    /// because the hex literal does not fit a signed int.
    /// </summary>
    private const int RenderThreadFailure = unchecked((int)0x88980406);
    private Mutex? _instance;
    /// <summary>
    /// True only when this process created the mutex with initial ownership; OnExit calls
    /// ReleaseMutex only then, because releasing a mutex the thread does not own throws.
    /// </summary>
    private bool _ownsInstance;
    private IIssueWriter? _issues;
    private Presentation.PresentationContext? _ui;
    private InternetConnection? _internet;
    private TrackingClient? _tracking;
    private AppActivityTracker? _activity;
    private DesktopAuditObserver? _interactionAudit;
    /// <summary>
    /// _trackVisibility turns on foreground and background records only after startup finishes and
    /// is cleared at exit. _handlingDispatcherError blocks nested dispatcher error handling while
    /// an alert is open. _renderFailed silences every later dispatcher error once a render failure
    /// has begun shutdown.
    /// </summary>
    private bool _trackVisibility, _handlingDispatcherError, _renderFailed;
    private RemoteAppStore? _remote;
    private DesktopAccountGate? _accountGate;
    private ServerReportSource? _reportSource;
    private PayrollSyncPump? _payrollSync;
    private CancellationTokenSource? _pdfCleanupStop;
    private Task? _pdfCleanup;
    private CancellationTokenSource? _updateStop;
    private Task? _updateDownload;
    private readonly IVietnamClock _clock;

    public App() : this(new VietnamClock()) { }
    /// <summary>
    /// Lets a different IVietnamClock be passed in; the public constructor uses VietnamClock.
    /// </summary>
    internal App(IVietnamClock clock) => _clock = clock;

    /// <summary>
    /// async void, so every startup failure must be caught below; any exception logs, shows an
    /// alert and ends the process with exit code 1.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        try
        {
            base.OnStartup(e);
            CultureInfo.DefaultThreadCurrentCulture = Presentation.Display.Vietnam;
            CultureInfo.DefaultThreadCurrentUICulture = Presentation.Display.Vietnam;
            // OverrideMetadata can run only once per type, so this belongs in startup; it makes
            // WPF bindings format with vi-VN instead of the default en-US.
            FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage("vi-VN")));

        var root = WindowsPaths.DataDirectory(e.Args);
        Directory.CreateDirectory(root);
        // The first 24 hex characters of SHA-256 over the upper-cased path; the same directory
        // written with different letter case gives the same mutex name, while different
        // directories get different names.
        var scope = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(root.ToUpperInvariant()))).Substring(0, 24);
        // The Local\ prefix limits the mutex to the current Windows session, so only a second copy
        // in the same session using the same data directory is turned away.
        _instance = new Mutex(true, "Local\\CymeLio.Wpf." + scope, out _ownsInstance);
        if (!_ownsInstance)
        {
            DesktopMessages.Alert("Quản lý chấm công đang mở", "Vui lòng sử dụng cửa sổ Quản lý chấm công hiện có.", Views.DialogTone.Information);
            Shutdown();
            return;
        }
        var updater = DesktopUpdater.FromInstalledApp();
        // When TryApplyOnStartup returns true, the app exits before any service is built; OnExit
        // still releases the mutex, because it is owned by then.
        if (DesktopUpdater.TryApplyOnStartup(e.Args))
        {
            Shutdown();
            return;
        }
        var clock = _clock;
        var session = new CurrentSession(AppPlatform.Wpf);
        session.AccountAccessChanged += () => // máy chủ bắt buộc cập nhật: tải từ đường dẫn của nó, áp dụng khi mở lại
        {
            // Runs on every access change but starts a download only when both a lock message and
            // a required-update URL are present; it shares _updateStop so OnExit can cancel it.
            if (session.AccountLockMessage is not null && session.RequiredUpdateUrl is { } source && DesktopUpdater.FromInstalledApp(source) is { } required)
                _updateDownload = Task.Run(() => required.DownloadAsync((_updateStop ??= new CancellationTokenSource()).Token));
        };
        var syncPath = Path.Combine(root, "sync-url.txt");
        var bundledUrl = Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == "CymeLioDefaultSyncUrl")?.Value ?? "";
        // Order of precedence: the environment variable, then the trimmed sync-url.txt, then the
        // assembly metadata value. A sync-url.txt that exists but is blank wins over the bundled
        // URL and leads to the exception below.
        var configuredUrl = Environment.GetEnvironmentVariable("CYMELIO_SYNC_URL") ??
                            (File.Exists(syncPath) ? File.ReadAllText(syncPath).Trim() : bundledUrl);
        if (string.IsNullOrWhiteSpace(configuredUrl))
            throw new InvalidOperationException("Vui lòng cấu hình máy chủ CRM trong sync-url.txt hoặc CYMELIO_SYNC_URL để kích hoạt ứng dụng.");
        // Sessions are kept apart per server by a folder named with the full 64-character hex
        // SHA-256 of the normalized URL.
        var serverRoot = string.IsNullOrWhiteSpace(configuredUrl) ? root : Path.Combine(root, "server-sessions", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(RemoteAppStore.NormalizeServerUrl(configuredUrl)))));
        Directory.CreateDirectory(serverRoot);
        var sessionStore = new WindowsSessionStore(serverRoot);
        IAppStore store = string.IsNullOrWhiteSpace(configuredUrl)
            ? new FileAppStore(Path.Combine(root, "cymelio-v1.json"), clock)
            : new RemoteAppStore(configuredUrl, session, sessionStore);
        var deviceStore = new WindowsDeviceContext(root);
        if (store is RemoteAppStore remoteStore)
        {
            remoteStore.DeviceMetadata = deviceStore.Get();
            remoteStore.TransferJournal = new WindowsWorkerTransferJournal(Path.Combine(serverRoot, "worker-transfers"), 65536, "chuyển xưởng");
            remoteStore.WorkImportJournal = new WindowsWorkerTransferJournal(Path.Combine(serverRoot, "work-import"), requestName: "nhập kho");
        }
        // The lambda reads the environment variables and session id on each call, so a server
        // session id set after login is sent, and Guid.Empty becomes null.
        var tracking = _tracking = new TrackingClient(Path.Combine(root, "tracking"),
            () => Task.FromResult(new TrackingConnection(
                Environment.GetEnvironmentVariable("CYMELIO_TRACKING_URL") ?? "",
                Environment.GetEnvironmentVariable("CYMELIO_TRACKING_COLLECTOR_KEY") ?? "",
                session.ServerSessionId == Guid.Empty ? null : session.ServerSessionId.ToString("D"))));
        tracking.Start();
        NetworkChange.NetworkAvailabilityChanged += OnTrackingNetworkChanged;
        if (store is RemoteAppStore serverStore) serverStore.CommandAudit = tracking;
        // The tracking client also writes the issues recorded by LogFatal and the dispatcher
        // handler.
        _issues = tracking;
        _interactionAudit = new DesktopAuditObserver(tracking, session, clock, deviceStore);
        _interactionAudit.Start();
        _activity = new AppActivityTracker(tracking, session, clock, deviceStore,
            Path.Combine(root, "tracking-session.txt"));

        var auth = new AuthenticationService(store, new PasswordHasher(), sessionStore, session, clock, tracking, deviceStore);
        var navigator = new DesktopNavigator();
        _internet = new InternetConnection();
        var ui = new Presentation.PresentationContext(navigator,
            new WindowsDialogs(_interactionAudit.Decision),
            new WindowsFileShare(), session, clock, tracking, deviceStore, _internet, tracking)
        { TableExport = new WindowsTableExportService(), QueueReadObservation = _interactionAudit.Enqueue };
        ui.AttendanceCreation = store is RemoteAppStore attendanceStore
            ? new AttendanceCreationDialogs(attendanceStore, () => _ui!, Path.Combine(serverRoot, "attendance-entry"))
            : null;
        ui.WorkerAttendanceDialogs = new WorkerAttendanceDialogs(
            new WorkerAttendanceService(store, session, clock, tracking, deviceStore), () => _ui!);
        _ui = ui;
        WpfReportServices? reports = null;
        if (store is RemoteAppStore reportsSource)
        {
            var journal = new PayrollJournal(Path.Combine(serverRoot, "payroll-journal"));
            var pdfStore = new PrintPdfStore(Path.Combine(serverRoot, "print-pdfs"));
            // Process-wide setting; it must be in place before any report PDF is rendered.
            PdfSharp.Fonts.GlobalFontSettings.FontResolver = new Reports.WindowsFontResolver();
            _pdfCleanupStop = new();
            // Keeps running until _pdfCleanupStop is cancelled in OnExit, which waits at most one
            // second for it.
            _pdfCleanup = pdfStore.MaintainAsync(journal, _pdfCleanupStop.Token);
            var serverReports = _reportSource = new ServerReportSource(
                new WpfReportTransport(reportsSource), session, journal,
                Path.Combine(serverRoot, "report-cache"), deviceId: deviceStore.Get().DeviceId);
            var files = new WindowsReportFiles(
                journal, session, serverReports, Path.Combine(serverRoot, "payroll-batches"), pdfStore, tracking, deviceStore);
            reports = new WpfReportServices(serverReports, files, journal);
        }
        var shell = new ShellViewModel(auth,
            new WorkerService(store, session, clock, tracking, deviceStore),
            new AttendanceHistoryService(store, session, clock, tracking, deviceStore),
            ui,
            new CatalogService(store, session, clock, tracking, deviceStore),
            new DesktopDetailDialogs(ui.Dialogs),
            reports,
            store as IWorkImportCreation, store as IProductLotStore);
        navigator.Shell = shell;
        // The event may arrive off the UI thread, so the update is marshalled through the
        // Dispatcher; a null warning clears the banner.
        tracking.StorageHealthChanged += warning => Dispatcher.BeginInvoke(
            () => shell.AuditWarning = warning ?? "");
        // These handlers are attached only after the services exist; anything that fails earlier
        // reaches the catch below instead.
        DispatcherUnhandledException += OnUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        MainWindow = new MainWindow { DataContext = shell };
        if (store is RemoteAppStore remote)
        {
            _remote = remote;
            _accountGate = new DesktopAccountGate(session);
            remote.EnableAccountMonitoring();
        }
        var workArea = SystemParameters.WorkArea;
        // Minimum sizes are first capped to the work area so a small screen does not force a
        // window larger than the screen. Example: a 1366×728 work area gives a width of min(1440,
        // 1256.72) = 1256.72 and a height of min(900, 669.76) = 669.76, unless the minimums are
        // larger. These become the restore bounds after maximizing.
        MainWindow.MinWidth = Math.Min(MainWindow.MinWidth, workArea.Width);
        MainWindow.MinHeight = Math.Min(MainWindow.MinHeight, workArea.Height);
        MainWindow.Width = Math.Max(MainWindow.MinWidth, Math.Min(1440, workArea.Width * 0.92));
        MainWindow.Height = Math.Max(MainWindow.MinHeight, Math.Min(900, workArea.Height * 0.92));
        MainWindow.Show();
        MainWindow.WindowState = WindowState.Maximized;
        if (updater != null)
        {
            // Reuses the token source the access-change handler may have created, so one Cancel in
            // OnExit stops either download.
            _updateStop ??= new CancellationTokenSource();
            var updateToken = _updateStop.Token;
            _updateDownload = Task.Run(() => updater.DownloadAsync(updateToken));
        }
        await shell.InitializeAsync();
        if (_reportSource != null)
        {
            // Built only in server mode and only after the shell has initialized; sync errors go
            // to report diagnostics under the WPF.Payroll.AutoSync operation name.
            _payrollSync = new PayrollSyncPump(_reportSource, session,
                shell.NotifyPayrollChanged, error => Reports.ReportDiagnostics.WriteAsync(_ui, error, "WPF.Payroll.AutoSync", false));
            _payrollSync.Start();
        }
        await _activity.RecordAsync("app.start", "Mở ứng dụng WPFApp");
        // Turned on only after app.start has been recorded, so activations during startup produce
        // no foreground events.
        _trackVisibility = true;
        } catch (Exception error)
        {
            LogFatal(error, "WPF.Startup");
            // _ui is still null if startup failed early; the alert then falls back to the raw
            // exception message, and LogFatal skipped logging.
            var message = _ui == null ? null : await ConnectionErrors.MessageAsync(error, _ui.Internet, _ui.Session.Platform);
            DesktopMessages.Alert("Không thể mở ứng dụng", message ?? error.Message, Views.DialogTone.Error);
            Shutdown(1);
        }
    }

    protected override void OnActivated(EventArgs e)
    {
        // Resumes the account checks suspended on deactivation and asks tracking to sync; the
        // activity record is started without being awaited.
        _remote?.RecheckAccount();
        _tracking?.RequestSync();
        if (_trackVisibility)
            _activity?.RecordAsync("app.foreground", "Quay lại ứng dụng WPF");
        base.OnActivated(e);
    }

    protected override void OnDeactivated(EventArgs e)
    {
        _remote?.SuspendAccountMonitoring();
        if (_trackVisibility)
            _activity?.RecordAsync("app.background", "Rời cửa sổ ứng dụng WPF");
        base.OnDeactivated(e);
    }

    private void OnTrackingNetworkChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        if (e.IsAvailable) _tracking?.RequestSync();
    }

    /// <summary>
    /// Used where the process may be ending, so it blocks for at most two seconds. Task.Run keeps
    /// WriteAsync's continuations off the dispatcher thread that Wait blocks. A timeout or any
    /// error is ignored.
    /// </summary>
    private void LogFatal(Exception exception, string operation)
    {
        if (_issues == null || _ui == null) return;
        try
        {
            var issue = ClientIssues.Create(exception, operation,
                _ui.Session, _ui.Clock, _ui.Device);
            Task.Run(() => _issues.WriteAsync(issue)).Wait(TimeSpan.FromSeconds(2));
        }
        catch { }
    }

    private async void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Always marked handled so the dispatcher keeps running; only the render-thread failure
        // ends the app.
        e.Handled = true;
        if (_renderFailed) return;
        if (e.Exception is COMException { HResult: RenderThreadFailure })
        {
            _renderFailed = true;
            LogFatal(e.Exception, "WPF.RenderThread");
            Shutdown(1);
            return;
        }
        // A second error raised while the first is still being logged or shown is dropped without
        // logging.
        if (_handlingDispatcherError) return;
        _handlingDispatcherError = true;
        try
        {
            if (_issues != null && _ui != null)
            {
                try
                {
                    await _issues.WriteAsync(ClientIssues.Create(e.Exception, "WPF",
                        _ui.Session, _ui.Clock, _ui.Device));
                }
                catch (Exception writeError) when (
                    writeError is IOException or UnauthorizedAccessException)
                { }
            }
            var friendly = _ui == null ? null :
                await ConnectionErrors.MessageAsync(e.Exception, _ui.Internet, _ui.Session.Platform);
            // Checked again because a render failure can arrive during the awaits above.
            if (!_renderFailed)
                DesktopMessages.Alert("Không hoàn tất thao tác", friendly ?? e.Exception.Message, Views.DialogTone.Error);
        }
        finally
        {
            _handlingDispatcherError = false;
        }
    }

    private void OnUnhandledException(object? sender, UnhandledExceptionEventArgs args)
    {
        // AppDomain exceptions cannot be handled here, only logged before the runtime ends the
        // process.
        if (args.ExceptionObject is Exception error)
            LogFatal(error, "WPF.AppDomain");
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs args)
    {
        LogFatal(args.Exception, "WPF.UnobservedTask");
        // Marks the exception observed so TaskScheduler does not escalate it.
        args.SetObserved();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Stops foreground and background records from being queued while shutdown runs.
        _trackVisibility = false;
        if (_updateStop != null)
        {
            _updateStop.Cancel();
            var download = _updateDownload;
            if (download != null)
                _ = download.ContinueWith(_ => _updateStop.Dispose(), TaskScheduler.Default);
            else
                _updateStop.Dispose();
        }
        NetworkChange.NetworkAvailabilityChanged -= OnTrackingNetworkChanged;
        _pdfCleanupStop?.Cancel();
        if (_pdfCleanup != null)
        {
            try { _pdfCleanup.Wait(TimeSpan.FromSeconds(1)); }
            catch (AggregateException) { }
        }
        _pdfCleanupStop?.Dispose();
        if (_reportSource != null)
        {
            try
            {
                // Payroll sync is stopped before releasing unused report data; the inner
                // three-second token and the outer four-second wait cap how long exit can hang.
                _ = Task.Run(async () =>
                {
                    if (_payrollSync != null) await _payrollSync.StopAsync();
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                    await _reportSource.ReleaseUnusedAsync(false, timeout.Token);
                }).Wait(TimeSpan.FromSeconds(4));
            }
            catch (Exception) { }
        }
        _accountGate?.Dispose();
        _remote?.Dispose();
        _interactionAudit?.StopAsync().Wait(TimeSpan.FromSeconds(3));
        // Recorded before _tracking is disposed so the close event can still be written.
        if (_activity != null)
            _ = Task.Run(() => _activity.RecordAsync("app.close", "Đóng ứng dụng WPFApp"))
                .Wait(TimeSpan.FromSeconds(2));
        _tracking?.Dispose();
        // Released before Dispose so another instance can start as soon as this one is gone.
        if (_ownsInstance) _instance?.ReleaseMutex();
        _instance?.Dispose();
        _internet?.Dispose();
        base.OnExit(e);
    }
}
