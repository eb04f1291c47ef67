using System.Globalization;
using System.Windows;
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Rules;
using CymeLio.Wpf.ViewModels;
using CymeLio.Wpf.Views;

namespace CymeLio.Wpf.Reports;

/// <summary>
/// The worker's code may be null and its part list may be null.
/// </summary>
public sealed record ReportWorker(
    long Id,
    string? Code,
    string Name,
    bool Active,
    long[ ]? PartIds )
{
    /// <summary>
    /// Defaults to an empty array rather than null, but an initializer can still set null.
    /// </summary>
    public long[ ]? FactoryIds { get; init; } = Array.Empty<long>( );
}

public readonly record struct PayrollMonth( int Year, int Month )
{
    /// <summary>
    /// DateOnly throws if Month is outside 1..12, so a bad month fails here and in every member
    /// built on Start.
    /// </summary>
    public DateOnly Start => new( Year, Month, 1 );
    /// <summary>
    /// AddMonths rolls the year over, so month 12 ends on January 1 of the next year.
    /// </summary>
    public DateOnly EndExclusive => Start.AddMonths( 1 );
    /// <summary>
    /// Invariant culture and a zero-padded month keep keys stable across locales and sortable as
    /// text.
    /// </summary>
    public string Key => Start.ToString( "yyyy-MM", CultureInfo.InvariantCulture );
    public override string ToString() => $"Tháng {Month} năm {Year}";
    public static PayrollMonth From( DateTime now ) => new( now.Year, now.Month );
}

public sealed record PayrollBatchOutcome( PayrollPrintJob Job, PayrollBatchInfo Batch, bool Paused );

/// <summary>Ensures a reopened detached payroll report can read only the database, factory-free data, or factory that created it.</summary>
internal static class ReportFactoryScope
{
    /// <summary>
    /// A scope is "database/user/device/factory". A non-numeric id, an id other than 1 or 5, or any
    /// other segment count all give 0.
    /// </summary>
    public static long Factory( string scope )
    {
        var parts = scope.Split( '/' );
        return parts is [_, _, _, var id] && long.TryParse( id, out var value ) && value is 1 or 5 ? value : 0;
    }
    /// <summary>
    /// Needs exactly four segments, the owner written as the user's decimal id, the same device,
    /// and a known factory segment.
    /// </summary>
    public static bool Owned( string scope, long user, string device ) =>
        scope.Split( '/' ) is [_, var owner, var oldDevice, _] && owner == user.ToString( ) && oldDevice == device && Known( scope );
    /// <summary>
    /// Only the literal text counts, so "01" is rejected even though Factory would read it as 1.
    /// </summary>
    private static bool Known( string scope ) => scope.Split( '/' ) is [_, _, _, "0" or "1" or "5"];
    public static bool Current( string scope, CurrentSession session, string? device = null )
    {
        // With no database attached, every scope is accepted.
        if ( session.DatabaseId == Guid.Empty ) return true;
        if ( !Known( scope ) ) return false;
        var parts = scope.Split( '/' );
        // With no user, the null id never equals the segment. A null device skips the device
        // check. A "0" scope needs active factory 0.
        return Guid.TryParse( parts[ 0 ], out var database ) && database == session.DatabaseId &&
               parts[ 1 ] == session.User?.Id.ToString( ) && ( device is null || parts[ 2 ] == device ) &&
               Factory( scope ) == session.ActiveFactoryId;
    }
    /// <summary>
    /// Switches first so Current compares against the scope's factory. On mismatch the switch is
    /// disposed before throwing. On success the caller owns the returned switch.
    /// </summary>
    public static IDisposable Enter( string scope, CurrentSession session, string? device = null )
    {
        var factory = Factory( scope );
        var switched = session.UseFactory( factory );
        if ( Current( scope, session, device ) ) return switched;
        switched.Dispose( );
        throw new PermissionException( "Bộ lương thuộc cơ sở dữ liệu, tài khoản, thiết bị hoặc xưởng khác." );
    }
}

/// <summary>Resolves prepared-report ownership against the state that exists after awaited work.</summary>
public static class PreparedReportAccess
{
    /// <summary>Allows only the currently connected session for its lifetime; factory-free records remain neutral.</summary>
    public static bool Allows( CurrentSession session, Guid sessionId, DateTimeOffset until, long factoryId = 0, Guid databaseId = default ) =>
        ( session.DatabaseId == Guid.Empty || ( databaseId == session.DatabaseId && factoryId is 0 or 1 or 5 ) ) &&
        sessionId != Guid.Empty && sessionId == session.ServerSessionId && DateTimeOffset.UtcNow < until &&
        session.AccountLockMessage is null &&
        PayrollAccess.CanView( session.User, factoryId, session.DatabaseId == Guid.Empty );
    /// <summary>
    /// Null unless the window's shell is currently showing payroll.
    /// </summary>
    public static PayrollViewModel? Payroll( Window window ) =>
        ( window.DataContext as ShellViewModel )?.Content as PayrollViewModel;
    /// <summary>
    /// Owners are checked recursively. Any other window type is refused.
    /// </summary>
    public static bool AllowsDialog( Window window ) => window switch
    {
        // A prepared report is a second top-level report detail view whose only legitimate content is a payroll report.
        DetailWindow { DataContext: MonthlyAttendanceViewModel m } => m.CanUsePreparedData,
        DetailWindow { DataContext: WorkUniformListViewModel m } => m.CanUsePreparedData,
        DetailWindow { DataContext: WorkPunishmentListViewModel m } => m.CanUsePreparedData,
        DetailWindow { DataContext: WorkAdvanceListViewModel m } => m.CanUsePreparedData,
        DetailWindow { DataContext: WorkTaxListViewModel m } => m.CanUsePreparedData,
        DetailWindow { DataContext: WorkSupportListViewModel m } => m.CanUsePreparedData,
        DetailWindow { DataContext: WorkBonusListViewModel m } => m.CanUsePreparedData,
        DetailWindow { DataContext: WorkRewardListViewModel m } => m.CanUsePreparedData,
        // The print dialog inherits its owner's only payroll set; its queue must use the same ownership observation.
        ReportPrintWindow { Owner: { } owner } => Payroll( owner )?.CanUsePreparedData == true || AllowsDialog( owner ),
        // Confirmation dialogs are trusted only through their owner. A bare message dialog has no ownership authority.
        MessageDialog { Owner: { } owner } => Payroll( owner )?.CanUsePreparedData == true || AllowsDialog( owner ),
        _ => false
    };
}
