/*
 * Drives the desktop shell: it decides which menus the signed-in user may see, opens pages or
 * modal detail dialogs for them, and keeps the title, selected menu and displayed page in step.
 * Startup goes through InitializeAsync, which either restores a session into ShowMainAsync or
 * falls back to ShowLoginAsync. Both of those reset the cached page view models, so pages are
 * rebuilt for whoever is signed in. Menu selection and all other navigation end in OpenAsync,
 * which checks permission through CanOpenMenu and routes either to a cached list page or to a
 * dialog. Results from dialogs flow back through ApplyDetailResultAsync, which patches the cached
 * lists.
 */
using System.Collections.ObjectModel;
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Navigation;
using CymeLio.Core.Models;
using CymeLio.Core.Rules;
using CymeLio.Presentation;
using CymeLio.Presentation.Modules;
using CymeLio.Wpf.Reports;
using CymeLio.Wpf.Views;

namespace CymeLio.Wpf.ViewModels;

/// <summary>
/// The optional services default to null. A null service either removes the menus that depend on
/// it, through CanOpenMenu and ShowMainAsync, or makes OpenAsync throw when its page is requested.
/// </summary>
public class ShellViewModel(
    AuthenticationService auth,
    WorkerService workers,
    AttendanceHistoryService history,
    PresentationContext ui,
    Application.Services.CatalogService? catalogs = null,
    Services.IDesktopDetailDialogs? detailDialogs = null,
    WpfReportServices? reports = null,
    IWorkImportCreation? workImport = null,
    IProductLotStore? productLots = null) : ViewModelBase(ui)
{
    private readonly AuthenticationService _auth = auth;
    /// <summary>
    /// Holds attendance history pages per menu, so returning to a menu reuses the same page. It is
    /// cleared on every sign-in and sign-out.
    /// </summary>
    private readonly Dictionary<MenuId, AttendanceHistoryViewModel> _histories = [];
    /// <summary>
    /// Holds the worker, catalog and product lot list pages. Each is created on first open and
    /// reset to null when the session is rebuilt.
    /// </summary>
    private WorkersViewModel? _workers;
    private CatalogsViewModel? _catalogs;
    private ProductLotsViewModel? _productLots;
    /// <summary>
    /// Report pages are keyed by menu. The value is a PayrollViewModel, StockReportsViewModel or
    /// WorkImportCheckingViewModel, depending on the menu.
    /// </summary>
    private readonly Dictionary<MenuId, ViewModelBase> _reports = [];
    private readonly WorkerService _workerService = workers;
    private readonly AttendanceHistoryService _historyService = history;
    private readonly CatalogService? _catalogService = catalogs;
    private readonly WpfReportServices? _reportServices = reports;
    private readonly IWorkImportCreation? _imports = workImport;
    private readonly IProductLotStore? _productLotStore = productLots;
    private ViewModelBase? _content;
    private NavigationItem? _selectedMenu;
    private bool _signedIn;
    private bool _menuExpanded = true;
    /// <summary>
    /// When no dialog service is injected, one is built on the context's dialog service. It shows
    /// every detail and receipt dialog and is also handed to the report pages.
    /// </summary>
    private readonly Services.IDesktopDetailDialogs _dialogs =
        detailDialogs ?? new Services.DesktopDetailDialogs(ui.Dialogs);
    private string _title = "Quản lý chấm công";
    /// <summary>
    /// Null until the first UpdateViewport call, so that first call always sets IsMenuExpanded.
    /// </summary>
    private bool? _compactLayout;
    private string _auditWarning = "";
    /// <summary>
    /// Stops OpenAsync from stacking a second receipt dialog while one is still awaited. It is
    /// reset in a finally block.
    /// </summary>
    private bool _receiptDialogOpen;

    public string AuditWarning
    {
        get => _auditWarning;
        set
        {
            // HasAuditWarning is raised only when the value actually changed.
            if (Set(ref _auditWarning, value)) Changed(nameof(HasAuditWarning));
        }
    }

    public bool HasAuditWarning => !string.IsNullOrEmpty(AuditWarning);

    public ObservableCollection<NavigationItem> Menus { get; } = [];
    public ViewModelBase? Content
    {
        get => _content;
        protected set
        {
            // Leaving an attendance list releases its receipt details, and leaving a product lot
            // page cancels its pending read. The ReferenceEquals checks skip this when OpenAsync
            // reassigns the same cached page.
            if (_content is AttendanceHistoryViewModel history && !ReferenceEquals(_content, value))
                history.ReleaseReceiptDetails();
            if (_content is ProductLotsViewModel stampInventory && !ReferenceEquals(_content, value))
                stampInventory.CancelRead();
            // The handler moves from the old page to the new one, so title and factory changes are
            // observed only for the displayed page.
            if (_content is not null) _content.PropertyChanged -= ContentChanged;
            Set(ref _content, value);
            if (value is not null) value.PropertyChanged += ContentChanged;
            Changed(nameof(ActiveScope));
            Changed(nameof(HasActiveScope));
        }
    }

    /// <summary>
    /// Copies the history page's title into the shell, and refreshes the scope badge whenever the
    /// displayed page changes factory.
    /// </summary>
    private void ContentChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(ViewModelBase.Title) && Content is AttendanceHistoryViewModel history)
        {
            Title = history.Title;
        }
        if (args.PropertyName == nameof(ViewModelBase.FactoryId))
        {
            Changed(nameof(ActiveScope));
            Changed(nameof(HasActiveScope));
        }
    }

    /// <summary>
    /// With factory null, the per-grant branches pass if any granted factory passes; with a factory
    /// given, only that grant counts. A null user makes the Any-based branches false, because `is
    /// true` rejects a null result. Product lots, import creation, import checking and attendance
    /// menus also need a non-empty DatabaseId.
    /// </summary>
    private bool CanOpenMenu(MenuId menu, long? factory = null)
    {
        var actor = Ui.Session.User;
        if (menu == MenuId.ProductLots)
            return _productLotStore is not null
                && Ui.Session.DatabaseId != Guid.Empty
                && actor?.FactoryGrants.Any(g =>
                    (factory is null || factory == g.FactoryId)
                    && ProductLots.CanView(actor, Ui.Session.Platform, g.FactoryId)) is true;
        if (menu == MenuId.WorkImportCreate)
            return _imports is not null
                && Ui.Session.DatabaseId != Guid.Empty
                && (factory is > 0
                    ? WorkImportService.CanCreateAt(actor, AppPlatform.Wpf, factory.Value)
                    : actor?.FactoryGrants.Any(g =>
                        WorkImportService.CanCreateAt(actor, AppPlatform.Wpf, g.FactoryId)) is true);
        if (menu == MenuId.WorkImportList)
            return _reportServices is not null && (StockReportsViewModel.MayRead(Ui.Session, menu, factory)
                || CanOpenMenu(MenuId.WorkImportCreate, factory));
        if (menu == MenuId.WorkImportChecking)
            return _imports is IWorkImportOperations
                && Ui.Session.DatabaseId != Guid.Empty
                && Access.Can(actor, menu, AppPlatform.Wpf, factory);
        // Attendance menus are checked grant by grant only when a database is selected. Otherwise
        // the generic check below applies with the given factory.
        if (Ui.Session.DatabaseId != Guid.Empty && MenuCatalog.IsAttendance(menu))
            return actor?.FactoryGrants.Any(g =>
                (factory is null || factory == g.FactoryId)
                && Access.Can(actor, menu, AppPlatform.Wpf, g.FactoryId)) is true;
        return Access.Can(actor, menu, AppPlatform.Wpf, factory);
    }

    public string Title
    {
        get => _title;
        protected set => Set(ref _title, value);
    }

    public bool IsSignedIn
    {
        get => _signedIn;
        private set => Set(ref _signedIn, value);
    }

    public bool IsMenuExpanded
    {
        get => _menuExpanded;
        private set => Set(ref _menuExpanded, value);
    }

    public string UserName => Ui.Session.User?.FullName ?? "";
    /// <summary>
    /// Non-empty only when the displayed page's FactoryId is 1 or 5. Any other value, including 0,
    /// yields "" and hides the scope.
    /// </summary>
    public string ActiveScope => Content is { FactoryId: 1 or 5 } current ? current.FactoryName : "";
    public bool HasActiveScope => ActiveScope.Length > 0;
    public string Initials => Ui.Session.User?.Initials ?? "TN";
    public bool CanManageApplicationVersions =>
        Ui.Session.User?.IsAdmin == true && _auth.DeviceAdministration is not null;
    public AsyncCommand AccountUtilitiesCommand => Command(() =>
    {
        // The admin condition is checked again when the command runs. The window opens modally
        // over the main window.
        if (!CanManageApplicationVersions)
            throw new PermissionException("Chỉ Admin được sử dụng tính năng này.");
        new DeviceAdministrationWindow(_auth.DeviceAdministration!, Ui.Session)
        { Owner = System.Windows.Application.Current.MainWindow }.ShowDialog();
        return Task.CompletedTask;
    });

    public string Today => Ui.Clock.Now.ToString("dddd, dd/MM/yyyy", Display.Vietnam);

    public string DataSourceLabel => _auth.UsesServer ? "Dữ liệu từ máy chủ" : "Dữ liệu trên máy tính này";

    public NavigationItem? SelectedMenu
    {
        get => _selectedMenu;
        set
        {
            // Only a real change to a non-null item starts navigation. Other code writes
            // _selectedMenu directly to move the highlight without navigating.
            if (Set(ref _selectedMenu, value) && value is not null)
                RunAsync(() => SelectMenuAsync(value), null, nameof(SelectedMenu));
        }
    }

    public AsyncCommand ToggleMenuCommand => ReadCommand(() =>
    {
        IsMenuExpanded = !IsMenuExpanded;
        return Task.CompletedTask;
    });

    public AsyncCommand RefreshCommand => ReadCommand(async () =>
    {
        // Worker editors are skipped; every other page reloads through LoadAsync.
        if (Content is not null and not WorkerEditViewModel) await Content.LoadAsync();
    });

    public AsyncCommand SaveWorkerCommand => Command(async () =>
    {
        if (Content is WorkerEditViewModel editor) await editor.SaveCommand.ExecuteAsync();
    });

    public void UpdateViewport(double width)
    {
        // The layout switches only when the width crosses 1320. For example, 1400 then 1300
        // collapses the menu once, and a later 1250 keeps any manual toggle because compact is
        // unchanged.
        var compact = width < 1320;
        if (_compactLayout == compact) return;
        _compactLayout = compact;
        IsMenuExpanded = !compact;
    }

    public AsyncCommand BackCommand => Command(async () =>
    {
        if (await CanLeaveEditorAsync()) await BackAsync();
    });

    public AsyncCommand LogoutCommand => Command(async () =>
    {
        // Logout is ignored while the page is busy or the account is blocked. It is also ignored
        // when the user declines to leave an open editor.
        if (!IsSignedIn || Content?.IsBusy == true || Ui.Session.AccountBlocked || !await CanLeaveEditorAsync()) return;
        await _auth.LogoutAsync();
        await ShowLoginAsync();
    });

    private bool _startupFailed;
    public bool CanRetryStartup => _startupFailed && !IsSignedIn;
    /// <summary>
    /// Each read of this property creates a new command wrapping InitializeAsync.
    /// </summary>
    public AsyncCommand RetryStartupCommand => new(InitializeAsync);

    public async Task InitializeAsync()
    {
        if (IsBusy) return;
        _startupFailed = false;
        Changed(nameof(CanRetryStartup));
        await RunAsync(async () =>
        {
            // A non-null result means a stored session was restored.
            if (await _auth.RestoreAsync() is not null)
                await ShowMainAsync();
            else
                await ShowLoginAsync();
        });
        // After RunAsync, retry is offered only if an error is recorded and the user is still
        // signed out.
        _startupFailed = HasError && !IsSignedIn;
        Changed(nameof(CanRetryStartup));
    }

    private async Task SelectMenuAsync(NavigationItem item)
    {
        // If the user refuses to leave, the highlight returns to the menu that owns the displayed
        // page. It is written to the field so the setter does not navigate again. Page types not
        // listed map to null, which leaves no menu selected.
        if (!await CanLeaveEditorAsync())
        {
            MenuId? previous = Content switch
            {
                WorkerEditViewModel => MenuId.Workers,
                CatalogEditViewModel => MenuId.Parts,
                AttendanceHistoryViewModel history => history.Menu,
                PayrollViewModel => MenuId.Reports,
                WorkImportCheckingViewModel => MenuId.WorkImportChecking,
                StockReportsViewModel stock => stock.IsReconciliation
                    ? MenuId.WorkImportResults
                    : MenuId.WorkImportList,
                _ => null
            };
            _selectedMenu = Menus.FirstOrDefault(menu => menu.Id == previous);
            Changed(nameof(SelectedMenu));
            return;
        }
        await OpenAsync(ForMenu(item.Id));
    }

    /// <summary>
    /// Every default request has id 0. All report and import menus share the KhoReport kind and are
    /// told apart by Menu. Any other menu is treated as attendance history.
    /// </summary>
    private static PageRequest ForMenu(MenuId menu) => menu switch
    {
        MenuId.Workers => new(PageKind.Workers, 0, MenuId.Workers),
        MenuId.Parts => new(PageKind.Catalogs, 0, MenuId.Parts, CatalogKind.Works),
        MenuId.ProductLots => new(PageKind.ProductLots, 0, MenuId.ProductLots),
        MenuId.Reports or MenuId.WorkImportList or MenuId.WorkImportResults or MenuId.WorkImportChecking or MenuId.WorkImportCreate =>
            new(PageKind.KhoReport, 0, menu),
        _ => new(PageKind.AttendanceHistory, 0, menu)
    };

    /// <summary>
    /// With no page shown, leaving is always allowed.
    /// </summary>
    public Task<bool> CanLeaveEditorAsync() => Content?.ConfirmLeaveAsync() ?? Task.FromResult(true);
    public void NotifyPayrollChanged()
    {
        // Each payroll page is told to refresh without being awaited.
        foreach (var payroll in _reports.Values.OfType<PayrollViewModel>())
            _ = payroll.NotifyJournalChangedAsync();
    }

    public async Task ShowMainAsync()
    {
        // Runs before anything is cleared, so if it throws, the current menus and caches stay as
        // they were.
        await _auth.ValidateSessionAsync();
        _histories.Clear(); _workers = null; _catalogs = null; _productLots = null; _reports.Clear();
        Menus.Clear();
        foreach (var definition in PermissionCatalog.WpfMenus)
        {
            // Users and WorkImportCreate never get a menu entry. Creation is reached through the
            // import list, as the WorkImportCreate redirect in OpenAsync shows.
            if (definition.Menu is not { } menu || menu == MenuId.Users || menu == MenuId.WorkImportCreate
                || !CanOpenMenu(menu))
                continue;
            // Payroll and reconciliation pages need report services, so without them those entries
            // are dropped.
            if (_reportServices is null && (menu == MenuId.Reports || menu == MenuId.WorkImportResults)) continue;
            Menus.Add(new NavigationItem(menu, menu == MenuId.WorkImportList ? "Quản lý phiếu nhập kho" : definition.Title));
        }
        IsSignedIn = true;
        Changed(nameof(UserName));
        Changed(nameof(Initials));
        Changed(nameof(CanManageApplicationVersions));
        // With no permitted menu, no page is shown and the platform denial message is set as the
        // error instead of throwing.
        if (Menus.Count == 0)
        {
            Content = null;
            Title = "Tài khoản chưa được cấp quyền";
            Error = Access.PlatformDeniedMessage(AppPlatform.Wpf);
            return;
        }
        // The first menu is highlighted through the field, so the setter's background navigation
        // is avoided; OpenAsync is awaited directly instead.
        _selectedMenu = Menus[0];
        Changed(nameof(SelectedMenu));
        await OpenAsync(ForMenu(Menus[0].Id));
    }

    public Task ShowLoginAsync()
    {
        IsSignedIn = false;
        _selectedMenu = null;
        Menus.Clear();
        _histories.Clear(); _workers = null; _catalogs = null; _productLots = null; _reports.Clear();
        Title = "Quản lý chấm công";
        Changed(nameof(UserName));
        Changed(nameof(Initials));
        Changed(nameof(CanManageApplicationVersions));
        // Signing out always ends on the activation page.
        Content = new ActivationViewModel(_auth, Ui);
        return Task.CompletedTask;
    }

    public async Task OpenAsync(PageRequest request)
    {
        // Account, permission and version pages are rejected before any session work is done.
        if (request.Kind is PageKind.VersionUploads or PageKind.Account or PageKind.Permissions
            || request.Menu == MenuId.Users)
            throw new InvalidOperationException("Quản lý tài khoản và phân quyền chỉ có trên ứng dụng Mobile.");
        // This identity is captured before the first await. OwnerConfirmed compares it with the
        // live user, server session, database and device, so work that finishes after any of them
        // changes is dropped.
        var routeOwner = (Ui.Session.User?.Id, Ui.Session.ServerSessionId, Ui.Session.DatabaseId, Ui.Device.Get().DeviceId);
        bool OwnerConfirmed() => routeOwner == (
            Ui.Session.User?.Id, Ui.Session.ServerSessionId, Ui.Session.DatabaseId, Ui.Device.Get().DeviceId);

        // Receipt details, and history lists under scoped reads, only need a local user. Every
        // other page validates the session first.
        var user = request.Kind == PageKind.AttendanceHistoryDetail
                   || (_historyService.UsesScopedReads && request.Kind == PageKind.AttendanceHistory)
            ? Ui.Session.User ?? throw new PermissionException("Phiên đăng nhập đã hết hiệu lực.")
            : await _auth.ValidateSessionAsync();
        if (!OwnerConfirmed())
            return;
        if (request.Kind == PageKind.Backup)
            throw new InvalidOperationException("WPF chỉ hỗ trợ xem và xóa chấm công.");

        var activeMenu = request.Kind switch
        {
            PageKind.Workers or PageKind.WorkerEdit or PageKind.WorkerEdit => MenuId.Workers,
            PageKind.Catalogs or PageKind.CatalogEdit => MenuId.Parts,
            PageKind.ProductLots => MenuId.ProductLots,
            _ => request.Menu
        };
        // When no database is selected and the user has no grants, no factory is passed. Otherwise
        // a positive request factory narrows the check, and 0 means any factory.
        long? permissionFactory = Ui.Session.DatabaseId == Guid.Empty && user.FactoryGrants.Length == 0
            ? null : request.FactoryId > 0 ? request.FactoryId : null;
        if (!CanOpenMenu(activeMenu, permissionFactory))
            throw new PermissionException(Access.PlatformDeniedMessage(AppPlatform.Wpf));
        // The import list opens for all factories first. The create command for factory 1 or 5
        // runs only if that list is still shown to the same owner; any other factory just opens
        // the list.
        if (request.Kind == PageKind.KhoReport && request.Menu == MenuId.WorkImportCreate)
        {
            await OpenAsync(request with { Menu = MenuId.WorkImportList, FactoryId = 0 });
            if (OwnerConfirmed() && Content is StockReportsViewModel report && !report.IsReconciliation)
            {
                if (request.FactoryId == 1) await report.CreateX1Command.ExecuteAsync();
                if (request.FactoryId == 5) await report.CreateX5Command.ExecuteAsync();
            }
            return;
        }
        if (request.Kind is PageKind.CatalogEdit or PageKind.Catalogs && request.Catalog != CatalogKind.Works)
            throw new InvalidOperationException("Chọn danh mục sản phẩm chấm công.");
        if (request.Kind == PageKind.AttendanceHistoryDetail)
        {
            // A receipt request while a receipt dialog is open, or while the account is blocked,
            // is dropped silently.
            if (_receiptDialogOpen || Ui.Session.AccountBlocked) return;
            var detail = new AttendanceHistoryDetailViewModel(
                request.Menu, request.Id, _historyService, Ui)
            {
                FactoryId = request.FactoryId
            };
            string receiptTitle = "Chi tiết chấm công · " + MenuCatalog.Get(request.Menu).Title;
            var origin = Content;
            // The loader calls this before and during loading. Reading is allowed only if the
            // owner is unchanged, the account is not blocked, the origin page is still displayed
            // and permission still holds.
            bool CurrentReceiptOwnerCanRead() => OwnerConfirmed()
                && !Ui.Session.AccountBlocked && ReferenceEquals(Content, origin)
                && CanOpenMenu(activeMenu, permissionFactory);
            _receiptDialogOpen = true;
            try
            {
                await PresentReceiptAsync(detail, receiptTitle, async cancellation =>
                    await detail.LoadForDialogAsync(async () =>
                    {
                        if (!_historyService.UsesScopedReads)
                            await _auth.ValidateSessionAsync();
                        cancellation.ThrowIfCancellationRequested();
                        if (!CurrentReceiptOwnerCanRead())
                            throw new PermissionException("Phạm vi xem phiếu chấm công đã thay đổi.");
                        await detail.TrackPageAsync(request, receiptTitle, true);
                        cancellation.ThrowIfCancellationRequested();
                        // If the dialog came from the history list of the same menu, that list
                        // supplies a snapshot of the receipt; otherwise null is returned.
                        return origin is AttendanceHistoryViewModel listSnapshot
                            && listSnapshot.Menu == request.Menu
                            ? listSnapshot.GetReceiptSnapshot(request.Id, request.FactoryId)
                            : null;
                    }, CurrentReceiptOwnerCanRead, cancellation));
                if (OwnerConfirmed()) await ApplyDetailResultAsync(detail);
            }
            finally
            {
                _receiptDialogOpen = false;
            }
            return;
        }
        if (request.Kind is PageKind.WorkerEdit or PageKind.WorkerEdit or PageKind.CatalogEdit)
        {
            // Each editor receives its list page's EditorSnapshot when that list has been created.
            ViewModelBase detail = request.Kind == PageKind.CatalogEdit
                ? new CatalogEditViewModel(request.Catalog, request.Id, request.PartId,
                    _catalogService ?? throw new InvalidOperationException("Chưa cấu hình dịch vụ sản phẩm."), Ui, _catalogs?.EditorSnapshot)
                : new WorkerEditViewModel(request.Id, _workerService, Ui, _workers?.EditorSnapshot);
            string title = request.Kind == PageKind.CatalogEdit
                ? request.Id == 0 ? "Thêm sản phẩm chấm công" : "Thông tin sản phẩm chấm công"
                : request.Id == 0 ? "Thêm công nhân" : "Thông tin công nhân";
            detail.FactoryId = request.FactoryId;
            var origin = Content;
            await detail.TrackPageAsync(request, title, true);
            // The same check follows every await. A changed owner, a blocked account, or another
            // page replacing the origin abandons the editor before it is shown.
            if (!OwnerConfirmed() || Ui.Session.AccountBlocked || !ReferenceEquals(Content, origin)) return;
            await detail.LoadAsync();
            if (!OwnerConfirmed() || Ui.Session.AccountBlocked || !ReferenceEquals(Content, origin)) return;
            await PresentDetailAsync(detail, title);
            if (OwnerConfirmed()) await ApplyDetailResultAsync(detail);
            return;
        }

        // The highlight is moved through the field, so the setter does not start another
        // navigation.
        _selectedMenu = Menus.FirstOrDefault(item => item.Id == activeMenu);
        Changed(nameof(SelectedMenu));
        switch (request.Kind)
        {
            case PageKind.KhoReport when request.Menu is MenuId report:
                if (report == MenuId.WorkImportChecking && _imports is IWorkImportOperations operations)
                {
                    // One checking page is created per menu and reused. A positive factory id
                    // overrides the page's current factory.
                    if (!_reports.TryGetValue(request.Menu, out var importing))
                        importing = _reports[request.Menu] = new WorkImportCheckingViewModel(
                            operations, Ui, _dialogs, _reportServices?.Files);
                    if (request.FactoryId > 0) importing.FactoryId = request.FactoryId;
                    Content = importing;
                    Title = MenuCatalog.Get(request.Menu).Title;
                    break;
                }
                if (report is not (MenuId.Reports or MenuId.WorkImportList or MenuId.WorkImportResults))
                    throw new InvalidOperationException("Màn hình chưa được hỗ trợ trên Windows.");
                if (_reportServices is null) throw new InvalidOperationException("Báo cáo WPF cần kết nối CRM.");
                // Payroll and stock report pages are built once per menu. Results versus list is
                // passed as a flag to StockReportsViewModel.
                if (!_reports.TryGetValue(request.Menu, out var editor))
                    _reports[request.Menu] = editor = report == MenuId.Reports
                        ? new PayrollViewModel(_reportServices.Source, _reportServices.Files, _reportServices.Journal, _dialogs, Ui)
                        : new StockReportsViewModel(report == MenuId.WorkImportResults, _reportServices.Source, _reportServices.Files,
                            _dialogs, Ui, _imports as IWorkImportOperations, _imports);
                Content = editor;
                Title = report == MenuId.Reports ? "In lương theo tháng"
                    : report == MenuId.WorkImportList ? "Quản lý phiếu nhập kho"
                    : "Kết quả đối soát";
                break;
            case PageKind.Workers:
                _workers ??= new WorkersViewModel(_workerService, Ui);
                Content = _workers; Title = "Công nhân"; break;
            case PageKind.Catalogs:
                if (request.Catalog != CatalogKind.Works) throw new InvalidOperationException("Chọn danh mục sản phẩm chấm công.");
                _catalogs ??= new(CatalogKind.Works, 0,
                    _catalogService ?? throw new InvalidOperationException("Chưa cấu hình dịch vụ sản phẩm."), Ui);
                Content = _catalogs; Title = "Sản phẩm chấm công"; break;
            case PageKind.ProductLots:
                // Built once, on first open.
                Content = _productLots ??= new(_productLotStore!, _dialogs, Ui);
                Title = MenuCatalog.Get(MenuId.ProductLots).Title; break;
            case PageKind.AttendanceHistory:
                // Each attendance menu gets its own history page, created on first open.
                if (!_histories.TryGetValue(request.Menu, out var history))
                    _histories.Add(request.Menu, history = new(request.Menu, _historyService, Ui));
                Content = history; Title = history.Title; break;
            default: throw new InvalidOperationException("Màn hình chưa được hỗ trợ trên Windows.");
        }
        var page = Content!;
        // A positive requested factory overrides the page's own; 0 keeps the page's previous
        // value.
        if (request.FactoryId > 0) page.FactoryId = request.FactoryId;
        var factory = page.FactoryId;
        // For an attendance list with no factory, the single allowed factory is used when there is
        // exactly one. Take(2) is enough to tell one factory from several: with allowed grants 3
        // and 7 the pattern fails and factory stays 0.
        if (factory == 0 && page is AttendanceHistoryViewModel)
        {
            long[] allowed = [.. user.FactoryGrants
                .Where(grant => Access.Can(user, activeMenu, AppPlatform.Wpf, grant.FactoryId))
                .Select(grant => grant.FactoryId).Take(2)];
            if (allowed is [var only]) factory = only;
        }
        await page.TrackPageAsync(request with { FactoryId = factory }, Title, true);
        // Loading stops if another navigation replaced the page or the session owner changed
        // during tracking.
        if (!ReferenceEquals(Content, page) || !OwnerConfirmed())
            return;
        // List pages go through EnsureLoadedAsync; report and other pages call LoadAsync on every
        // open.
        if (page is WorkersViewModel workerList) await workerList.EnsureLoadedAsync();
        else if (page is AttendanceHistoryViewModel attendanceList)
        {
            await attendanceList.EnsureLoadedAsync();
            // The title is copied only if this page is still displayed after loading.
            if (ReferenceEquals(Content, attendanceList)) Title = attendanceList.Title;
        }
        else if (page is CatalogsViewModel catalogList) await catalogList.EnsureLoadedAsync();
        else await page.LoadAsync();
    }

    /// <summary>
    /// These hooks can be overridden; by default they delegate to the dialog service.
    /// </summary>
    protected virtual Task PresentDetailAsync(ViewModelBase detail, string title) =>
        _dialogs.ShowAsync(detail, title);

    protected virtual Task PresentReceiptAsync(
        AttendanceHistoryDetailViewModel detail, string title, Func<CancellationToken, Task> load) =>
        _dialogs.ShowReceiptAsync(detail, title, load);

    /// <summary>
    /// Going back only closes the current dialog; the displayed page is unchanged.
    /// </summary>
    public virtual Task BackAsync()
    {
        _dialogs.Close();
        return Task.CompletedTask;
    }

    protected async Task ApplyDetailResultAsync(ViewModelBase detail)
    {
        // A confirmed worker transfer reloads the whole worker list; otherwise a saved worker is
        // patched into it.
        if (detail is WorkerEditViewModel { TransferConfirmed: true } &&
            _workers is not null) await _workers.LoadAsync();
        else if (detail is WorkerEditViewModel { SavedResult: { } result })
            _workers?.ApplySavedWorker(result);
        if (detail is CatalogEditViewModel { SavedResult: { } savedCatalog })
            _catalogs?.ApplySavedItem(savedCatalog);
        // Deleted receipts are removed from every cached history list, not only the one that
        // opened the dialog.
        if (detail is AttendanceHistoryDetailViewModel { DeletedReceiptIds: { Length: > 0 } deleted })
            foreach (var history in _histories.Values) history.ApplyDeletedReceipts(deleted);
        // A saved date reloads only the history page of the receipt's menu, and only while the
        // receipt still has its current owner.
        if (detail is AttendanceHistoryDetailViewModel { SavedDate: { } date } receipt &&
            receipt.HasCurrentReceiptOwner &&
            _histories.TryGetValue(receipt.Menu, out var current))
            await current.ReloadAfterDateEditAsync(date);
        // An open worker attendance dialog gets the same deletions, and a reload after a date
        // edit.
        if (detail is AttendanceHistoryDetailViewModel workerReceipt && Ui.WorkerAttendanceDialogs?.Current is { } workerHistory)
        {
            workerHistory.ApplyDeletedReceipts(workerReceipt.DeletedReceiptIds);
            if (workerReceipt is { SavedDate: not null, HasCurrentReceiptOwner: true }) await workerHistory.ReloadAfterDateEditAsync();
        }
    }

    /// <summary>
    /// Asks whether the editor may be left, and if so closes the dialog, all inside RunAsync.
    /// </summary>
    public Task CancelEditorAsync() => RunAsync(async () =>
    {
        if (await CanLeaveEditorAsync()) await BackAsync();
    }, null, nameof(CancelEditorAsync), false, false);
}
