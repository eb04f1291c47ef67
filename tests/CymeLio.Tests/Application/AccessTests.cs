/*
 * Checks the permission rules of Access, AttendanceDeletion and PayrollAccess against users built
 * by TestUsers.Make, which gives each user delegate ids, an admin flag and permission grants per
 * factory. Each test builds its own users and state, so no test depends on another.
 */
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;

namespace CymeLio.Tests.Application;

internal static class TestUsers
{
    /// <summary>
    /// The id is always 7; admin picks user type 1, otherwise 2; each (Factory, Ids) tuple becomes
    /// one FactoryGrant holding those permission ids.
    /// </summary>
    public static AppUser Make(int[] delegates, bool admin = false, params (long Factory, int[] Ids)[] grants) => new()
    {
        Id = 7, UserTypeId = admin ? 1 : 2, DelegateIds = delegates,
        FactoryGrants = grants.Select(g => new FactoryGrant { FactoryId = g.Factory, PermissionIds = g.Ids }).ToArray()
    };
}

public class AccessTests
{
    [Fact]
    public void Permission_stamp_ignores_order_and_follows_grants()
    {
        // a and b hold the same ids in a different order, so equal stamps show that order does not
        // count; c lacks 150 in its factory 1 grant, so its stamp differs, and every stamp is 64
        // characters long.
        var a = TestUsers.Make([100, 1], false, (1, [150, 100]));
        var b = TestUsers.Make([1, 100], false, (1, [100, 150]));
        var c = TestUsers.Make([1, 100], false, (1, [100]));
        Assert.Equal(Access.PermissionStamp(a), Access.PermissionStamp(b));
        Assert.NotEqual(Access.PermissionStamp(a), Access.PermissionStamp(c));
        Assert.Equal(64, Access.PermissionStamp(a).Length);
    }

    [Fact]
    public void Platform_needs_its_delegate_id_and_a_live_account()
    {
        // The same delegate list opens Mobile but not Wpf, and a copy marked IsDeleted = 1 is
        // refused even on Mobile.
        var user = TestUsers.Make([1]);
        Assert.True(Access.CanUsePlatform(user, AppPlatform.Mobile));
        Assert.False(Access.CanUsePlatform(user, AppPlatform.Wpf));
        Assert.False(Access.CanUsePlatform(user with { IsDeleted = 1 }, AppPlatform.Mobile));
    }

    [Fact]
    public void Menus_follow_delegate_ids_users_menu_is_admin_only()
    {
        // The Users menu stays closed whatever the delegate ids; only the admin flag opens it.
        var user = TestUsers.Make([1, 100, 750]);
        Assert.True(Access.Can(user, MenuId.Workers, AppPlatform.Mobile));
        Assert.False(Access.Can(user, MenuId.Sorting, AppPlatform.Mobile));
        Assert.False(Access.Can(user, MenuId.Users, AppPlatform.Mobile));
        Assert.True(Access.Can(TestUsers.Make([1], true), MenuId.Users, AppPlatform.Mobile));
    }

    [Fact]
    public void Factory_grants_scope_menus_and_x1_only_menus_stay_at_x1()
    {
        // A grant at factory 1 opens Workers there but not at 5. SmallCutting stays refused at 5
        // even with 325 granted there, yet a factory 1 grant of 325 opens it when no factory is
        // passed.
        var user = TestUsers.Make([1], false, (1, [100]), (5, [325]));
        Assert.True(Access.Can(user, MenuId.Workers, AppPlatform.Mobile, 1));
        Assert.False(Access.Can(user, MenuId.Workers, AppPlatform.Mobile, 5));
        Assert.False(Access.Can(user, MenuId.SmallCutting, AppPlatform.Mobile, 5));
        Assert.True(Access.Can(TestUsers.Make([1], false, (1, [325])), MenuId.SmallCutting, AppPlatform.Mobile));
    }

    [Fact]
    public void Wpf_attendance_menu_needs_the_winapp_create_grant()
    {
        // At factory 1 both ids are needed; 10050 alone is refused.
        Assert.True(Access.Can(TestUsers.Make([2], false, (1, [10050, 21500])), MenuId.Sorting, AppPlatform.Wpf, 1));
        Assert.False(Access.Can(TestUsers.Make([2], false, (1, [10050])), MenuId.Sorting, AppPlatform.Wpf, 1));
        var fullAtX1 = TestUsers.Make([2], false, (1, [10050, 20350]), (5, [10050, 21500]));
        Assert.True(Access.Can(fullAtX1, MenuId.Sorting, AppPlatform.Wpf, 5)); // X5's own grant decides at X5
    }

    [Fact]
    public void Winapp_actions_are_refused_on_mobile_even_for_admin()
    {
        // Even an admin holding both delegates is refused PrintPayroll on Mobile.
        var admin = TestUsers.Make([1, 2], true);
        Assert.False(Access.CanPerform(admin, ActionPermission.PrintPayroll, AppPlatform.Mobile));
        Assert.True(Access.CanPerform(admin, ActionPermission.PrintPayroll, AppPlatform.Wpf));
    }

    [Fact]
    public void Require_signs_out_a_missing_or_platform_denied_user()
    {
        // With no users in the state, Require throws and signs the session out; with the user
        // present but Wpf not allowed, it throws the WinApp message and also signs out.
        var session = new CurrentSession(AppPlatform.Mobile);
        session.SignIn(TestUsers.Make([1]));
        Assert.Throws<PermissionException>(() => Access.Require(new AppState(), session));
        Assert.Null(session.User);

        var wpf = new CurrentSession(AppPlatform.Wpf);
        var user = TestUsers.Make([1]);
        wpf.SignIn(user);
        var error = Assert.Throws<PermissionException>(() => Access.Require(new AppState { Users = [user] }, wpf));
        Assert.Equal("Bạn không có quyền sử dụng trên WinApp", error.Message);
        Assert.Null(wpf.User);
    }
}

public class AttendanceDeletionTests
{
    [Fact]
    public void Allowed_days_take_the_widest_permission()
    {
        // With both extra ids the result is 45, and with 21650 alone it is 7, so the larger
        // allowance wins; with no such id, RequireDays throws.
        Assert.Equal(45, AttendanceDeletion.AllowedDays(TestUsers.Make([1, 21650, 21700]), AppPlatform.Mobile, null));
        Assert.Equal(7, AttendanceDeletion.AllowedDays(TestUsers.Make([1, 21650]), AppPlatform.Mobile, null));
        Assert.Equal(3, AttendanceDeletion.AllowedDays(TestUsers.Make([2, 20100]), AppPlatform.Wpf, null));
        Assert.Throws<PermissionException>(() => AttendanceDeletion.RequireDays(TestUsers.Make([1]), AppPlatform.Mobile, null));
    }

    [Fact]
    public void Window_counts_calendar_days_back_from_today()
    {
        // With a 3-day window, a time late on the day two calendar days back passes and one late
        // three days back fails, so whole days are counted, not hours. A future day, a default
        // time or an empty list also fail.
        var now = new DateTime(2026, 3, 10, 8, 0, 0);
        Assert.True(AttendanceDeletion.IsWithinWindow([new DateTime(2026, 3, 8, 23, 0, 0)], now, 3));
        Assert.False(AttendanceDeletion.IsWithinWindow([new DateTime(2026, 3, 7, 23, 0, 0)], now, 3));
        Assert.False(AttendanceDeletion.IsWithinWindow([new DateTime(2026, 3, 11)], now, 3));
        Assert.False(AttendanceDeletion.IsWithinWindow([default], now, 45));
        Assert.False(AttendanceDeletion.IsWithinWindow([], now, 45));
        Assert.Throws<ValidationException>(() => AttendanceDeletion.RequireWindow([new DateTime(2026, 3, 3)], now, 7));
    }

    [Fact]
    public void Group_receipt_brings_every_row_and_the_header_time()
    {
        // For a row in a group receipt, each row's creation time comes first in row order, then
        // the header's time; a row with no group yields only its own time.
        DateTime t0 = new(2026, 3, 1), t1 = new(2026, 3, 2), t2 = new(2026, 3, 3);
        var state = new AppState
        {
            WorkGroupData = [new WorkGroupData { Id = 9, CreatedDateTime = t0 }],
            WorkData = [new WorkData { Id = 1, WorkGroupDataId = 9, CreatedDateTime = t1 }, new WorkData { Id = 2, WorkGroupDataId = 9, CreatedDateTime = t2 }]
        };
        Assert.Equal([t1, t2, t0], AttendanceDeletion.CreationTimes(state, state.WorkData[0]));
        Assert.Equal([t1], AttendanceDeletion.CreationTimes(state, new WorkData { Id = 3, CreatedDateTime = t1 }));
    }
}

public class PayrollAccessTests
{
    [Fact]
    public void View_and_print_follow_the_factory_grants()
    {
        // One granted id at factory 1 allows viewing only there; a second id is needed to print.
        var viewer = TestUsers.Make([2], false, (1, [10450]));
        var printer = TestUsers.Make([2], false, (1, [10450, 20600]));
        Assert.True(PayrollAccess.CanView(viewer, 1));
        Assert.False(PayrollAccess.CanView(viewer, 5));
        Assert.False(PayrollAccess.CanPrint(viewer, 1));
        Assert.True(PayrollAccess.CanPrint(printer, 1));
    }

    [Fact]
    public void Both_factories_need_grants_at_x1_and_x5()
    {
        // Factory 0 stands for both factories: grants at factory 1 alone do not let the user view,
        // while the same grants at 1 and at 5 let the user view and print.
        Assert.False(PayrollAccess.CanView(TestUsers.Make([2], false, (1, [10450, 20600])), 0));
        var both = TestUsers.Make([2], false, (1, [10450, 20600]), (5, [10450, 20600]));
        Assert.True(PayrollAccess.CanView(both, 0));
        Assert.True(PayrollAccess.CanPrint(both, 0));
    }
}
