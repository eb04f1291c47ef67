/*
 * Decides what a signed-in user may open or do, by checking the user's delegate ids and
 * per-factory grants against the platform and the active factory. Require and RequireAction load
 * the current user from AppState on each call and throw PermissionException on failure. Can
 * handles menus and CanPerform handles actions, and both first pass through CanUsePlatform.
 * PermissionStamp hashes the same inputs so that a change to any of them can be detected.
 */
using System.Security.Cryptography;
using System.Text;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;

namespace CymeLio.Application.Services;

public static class Access
{
    public static string PermissionStamp(AppUser user)
    {
        // Ids and grants are sorted so the same permissions give the same stamp whatever their
        // stored order. The result is the 64-character uppercase hex form of a SHA-256 digest.
        var ids = string.Join(',', user.DelegateIds.Order());
        var grants = string.Join(';', user.FactoryGrants.OrderBy(grant => grant.FactoryId).Select(grant =>
            $"{grant.FactoryId}:{string.Join(',', grant.PermissionIds.Order())}"));
        var payload = $"{user.Id}/{user.UserTypeId}/{ids}/{grants}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
    }

    public static AppUser Require(AppState state, CurrentSession session, MenuId? menu = null, bool adminOnly = false)
    {
        // The user is looked up again in state, so deactivating or removing them takes effect on
        // the next check. A missing or inactive user ends the session before the throw.
        var user = state.Users.FirstOrDefault(item => item.Id == session.User?.Id && item.IsActive);
        if (user is null)
        {
            session.SignOut();
            throw new PermissionException("Phiên đăng nhập đã hết hiệu lực. Vui lòng đăng nhập lại.");
        }
        if (!CanUsePlatform(user, session.Platform))
        {
            session.SignOut();
            throw new PermissionException(PlatformDeniedMessage(session.Platform));
        }
        // An admin-only failure throws without signing out, unlike the two failures above.
        if (adminOnly && !user.IsAdmin) throw new PermissionException(PlatformDeniedMessage(session.Platform));
        // An active factory id of zero or less becomes null, which means no factory filter.
        if (menu is not null && !Can(user, menu.Value, session.Platform, session.ActiveFactoryId <= 0 ? null : session.ActiveFactoryId))
            throw new PermissionException(PlatformDeniedMessage(session.Platform));
        return user;
    }

    /// <summary>
    /// Access to a platform is granted when the platform's numeric enum value appears among the
    /// user's delegate ids.
    /// </summary>
    public static bool CanUsePlatform(AppUser? user, AppPlatform platform) =>
        user is not null && user.IsDeleted == 0 && Enum.IsDefined(platform) && user.DelegateIds.Contains((int)platform);

    public static string PlatformDeniedMessage(AppPlatform platform) =>
        "Bạn không có quyền sử dụng trên " + (platform == AppPlatform.Wpf ? "WinApp" : "app Mobile");

    public static bool Can(this AppUser user, MenuId menu, AppPlatform platform = AppPlatform.Mobile, long? factoryId = null)
    {
        if (!CanUsePlatform(user, platform)) return false;
        if (menu == MenuId.Users) return user.IsAdmin;
        // Menus with no permission id for this platform are denied to everyone, admins included.
        if (PermissionCatalog.MenuPermission(platform, menu) is not { } activeMenuPermission) return false;
        if (menu == MenuId.TaskList)
            return user.IsAdmin || user.DelegateIds.Contains(activeMenuPermission);

        // Attendance menus on WPF for users with factory grants need a grant for the menu
        // permission and a create permission. When the factory filter is null or 0, any factory
        // that supports the menu counts.
        if (platform == AppPlatform.Wpf && MenuCatalog.IsAttendance(menu) && user.FactoryGrants.Length > 0)
        {
            var grants = user.FactoryGrants.Where(g =>
                (!factoryId.HasValue || factoryId.Value == 0 || g.FactoryId == factoryId.Value) &&
                MenuCatalog.SupportsFactory(menu, g.FactoryId) &&
                (user.IsAdmin || g.PermissionIds.Contains(activeMenuPermission)));
            // If any matching grant holds CreateAttendance, that permission is required; otherwise
            // CreateWpfAttendance is required.
            var required = grants.Any(g => g.PermissionIds.Contains((int)ActionPermission.CreateAttendance))
                ? ActionPermission.CreateAttendance : ActionPermission.CreateWpfAttendance;
            return grants.Any(g => user.IsAdmin || g.PermissionIds.Contains((int)required));
        }

        // An X1-only menu with no factory chosen is checked as factory 1.
        if (MenuCatalog.IsX1Only(menu) && (!factoryId.HasValue || factoryId.Value == 0)) factoryId = 1;
        // With a factory set, even an admin needs a grant for that exact factory.
        if (factoryId is > 0)
            return MenuCatalog.SupportsFactory(menu, factoryId.Value) &&
                user.FactoryGrants.Any(g => g.FactoryId == factoryId && (user.IsAdmin || g.PermissionIds.Contains(activeMenuPermission)));
        return user.IsAdmin || user.DelegateIds.Contains(activeMenuPermission) || user.FactoryGrants.Any(g => g.PermissionIds.Contains(activeMenuPermission));
    }

    public static bool CanPerform(this AppUser user, ActionPermission action, AppPlatform platform = AppPlatform.Mobile, long? factoryId = null)
    {
        if (!CanUsePlatform(user, platform) || !Enum.IsDefined(action)) return false;
        if (action == ActionPermission.ApproveAttendance && platform != AppPlatform.Mobile) return false;
        var isWpfAttendanceAction = action is ActionPermission.WpfReadOnlyCatalogs or
            ActionPermission.CreateWpfAttendance or ActionPermission.UpdateAttendance or ActionPermission.DeleteAttendance or
            ActionPermission.ExportAttendance;
        if (isWpfAttendanceAction && platform != AppPlatform.Wpf) return false;
        // For non-admin WPF users with factory grants, the basic actions need a grant holding the
        // action but not WpfReadOnlyCatalogs. For example, a grant holding both Browse and
        // WpfReadOnlyCatalogs does not allow Browse.
        if (platform == AppPlatform.Wpf && !user.IsAdmin && user.FactoryGrants.Length > 0 &&
            action is ActionPermission.Browse or ActionPermission.Create or ActionPermission.Update or
                ActionPermission.Delete or ActionPermission.Print or ActionPermission.Export)
        {
            return user.FactoryGrants.Any(g =>
                (!factoryId.HasValue || factoryId.Value == 0 || g.FactoryId == factoryId.Value) &&
                g.PermissionIds.Contains((int)action) &&
                !g.PermissionIds.Contains((int)ActionPermission.WpfReadOnlyCatalogs));
        }
        // Actions whose values fall in the WinApp range are only allowed on WPF.
        var isWinAppOnlyAction = action is >= ActionPermission.FirstWinAppAction and <= ActionPermission.LastWinAppAction;
        if (isWinAppOnlyAction && platform != AppPlatform.Wpf) return false;
        if (factoryId is > 0)
            return user.FactoryGrants.Any(g => g.FactoryId == factoryId && (user.IsAdmin || g.PermissionIds.Contains((int)action)));
        return user.IsAdmin || user.DelegateIds.Contains((int)action) || user.FactoryGrants.Any(g => g.PermissionIds.Contains((int)action));
    }

    public static AppUser RequireAction(AppState state, CurrentSession session, ActionPermission action)
    {
        var user = Require(state, session);
        if (!CanPerform(user, action, session.Platform, session.ActiveFactoryId <= 0 ? null : session.ActiveFactoryId))
        {
            // The denial message uses the lowercased catalog title of the action, or a generic
            // phrase if the action is not in either catalog.
            var label = PermissionCatalog.Actions.Concat(PermissionCatalog.WpfAttendance).FirstOrDefault(item => item.Id == (int)action)?.Title.ToLowerInvariant()
                        ?? "thực hiện thao tác này";
            throw new PermissionException("Bạn không có quyền " + label + ".");
        }
        return user;
    }
}
