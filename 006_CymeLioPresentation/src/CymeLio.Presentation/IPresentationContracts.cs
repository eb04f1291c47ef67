/*
 * Declares the page kinds and the service contracts that view models use to navigate, export
 * tables, open attendance dialogs and share files, plus the shape of a searchable list page. Every
 * service method is asynchronous and returns a Task.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CymeLio.Application;
using CymeLio.Application.Reporting;
using CymeLio.Core.Navigation;

namespace CymeLio.Presentation;

public enum PageKind
{
    Home,
    Workers,
    WorkerDetail,
    WorkerEdit,
    Attendance,
    Reports,
    ReportWorkers,
    ReportDetail,
    Catalogs,
    CatalogEdit,
    Groups,
    GroupEdit,
    LeaveGroups,
    LeaveMembers,
    Users,
    UserEdit,
    Permissions,
    Settings,
    AttendanceHistory,
    AttendanceHistoryDetail,
    PlatformPermissions,
    WpfPermissions,
    ActionPermissions,
    SortingAttendance,
    ProductLots,
    KhoReport,
    Account,
    VersionUploads,
    Backup,
    Creation
}

public interface IAppNavigator
{
    /// <summary>
    /// Opening a page, going back and switching between the main and login shells are all awaited.
    /// </summary>
    Task OpenAsync(PageRequest request);

    Task BackAsync();

    Task ShowMainAsync();

    Task ShowLoginAsync();
}

public interface ITableExportService
{
    /// <summary>
    /// The result is nullable, so callers must handle a call that returns no path.
    /// </summary>
    Task<string?> SaveAsync(TableExportDocument document);
}

public interface IAttendanceCreationDialogs
{
    /// <summary>
    /// The dialog is tied to one menu and one factory id and returns an AttendanceResult to the
    /// caller.
    /// </summary>
    Task<AttendanceResult> ShowAsync(MenuId menu, long factoryId);
}

public interface IWorkerAttendanceDialogs
{
    Task ShowAsync(long workerId);

    /// <summary>The history window open now, to which a receipt opened from it applies its delete or date change.</summary>
    Modules.WorkerAttendanceHistoryViewModel? Current { get; }
}

public interface IFileShare
{
    Task ShareAsync(string path, string title);
}

/// <summary>
/// Property changes are raised through INotifyPropertyChanged so bound views can track search,
/// busy, ready and error state.
/// </summary>
public interface IEntityListViewModel : INotifyPropertyChanged
{
    string Title { get; }

    string Search { get; set; }

    bool IncludeInactive { get; set; }

    bool CanAdd { get; }

    bool IsBusy { get; }

    bool IsReady { get; }

    bool HasError { get; }

    string Error { get; }

    /// <summary>
    /// An ObservableCollection lets bound lists follow rows as they are added or removed.
    /// </summary>
    ObservableCollection<ListRow> Rows { get; }

    AsyncCommand AddCommand { get; }
}
