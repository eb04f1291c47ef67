/*
 * Permission categories; unlike both menu enums, zero here is a named member.
 */
namespace CymeLio.Core.Navigation;

public enum PermissionArea
{
    Platforms = 0,
    MobileMenus = 1,
    WpfMenus = 2,
    Actions = 3,
    WpfAttendance = 4
}
