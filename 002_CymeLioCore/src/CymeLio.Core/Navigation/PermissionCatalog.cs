/*
 * Defines every permission the application knows, split into five areas: platform access, mobile
 * menus, desktop menus, actions and desktop attendance. Each entry pairs a numeric id with a
 * display title and, for menu entries, the MenuId it guards. Callers look up a whole area with
 * For, the permission guarding one menu on one platform with MenuPermission, or the full id set
 * with AllIds.
 */
using System.Linq;

namespace CymeLio.Core.Navigation;

public static class PermissionCatalog
{
    /// <summary>
    /// Ids 1 and 2 carry no menu, so MenuPermission never returns them.
    /// </summary>
    public static IReadOnlyList<PermissionDefinition> Platforms { get; } =
    [
        new(1, "Được sử dụng Mobile App"),
        new(2, "Được sử dụng WPF App")
    ];

    /// <summary>
    /// Built from MenuCatalog rather than listed by hand, so each mobile permission id is the
    /// integer value of its MenuId and new menus appear automatically, except the two excluded
    /// here.
    /// </summary>
    public static IReadOnlyList<PermissionDefinition> MobileMenus { get; } = MenuCatalog.All
        .Where(menu => menu.Id is not MenuId.DepartmentCatalog and not MenuId.ProductLots)
        .Select(menu => new PermissionDefinition((int)menu.Id, menu.Title, menu.Id)).ToArray();

    /// <summary>
    /// Desktop ids are fixed in the 10000 range and are not listed in numeric order, so code must
    /// search by menu or id rather than rely on position; the ProductLots title comes from
    /// MenuCatalog to stay identical to the menu.
    /// </summary>
    public static IReadOnlyList<PermissionDefinition> WpfMenus { get; } =
    [
        new(10000, "Công nhân", MenuId.Workers),
        new(10050, "Lựa bánh", MenuId.Sorting),
        new(10100, "Cắt bánh", MenuId.Cutting),
        new(10600, "Cắt bánh nhỏ", MenuId.SmallCutting),
        new(10150, "Dập bánh", MenuId.Stamping),
        new(10200, "Gỡ bánh ngày", MenuId.DayRemoval),
        new(10250, "Gỡ bánh đêm", MenuId.NightRemoval),
        new(10300, "Đóng gói", MenuId.Packing),
        new(10650, "Xổ bột", MenuId.FlourHandling),
        new(10350, "Phân quyền", MenuId.Users),
        new(10400, "Sản phẩm chấm công", MenuId.Parts),
        new(10800, MenuCatalog.Get(MenuId.ProductLots).Title, MenuId.ProductLots),
        new(10450, "In lương theo tháng", MenuId.Reports),
        new(10700, "Tạo phiếu nhập kho", MenuId.WorkImportCreate),
        new(10500, "Phiếu nhập kho", MenuId.WorkImportList),
        new(10750, "Đối soát nhập kho", MenuId.WorkImportChecking),
        new(10550, "Kết quả đối soát", MenuId.WorkImportResults)
    ];

    /// <summary>
    /// Ids sit in the 20000–21850 range and are also not sorted; for example 21650 and 21700 follow
    /// 20100.
    /// </summary>
    public static IReadOnlyList<PermissionDefinition> Actions { get; } =
    [
        new(20000, "Sửa công nhân"),
        new(20050, "Xóa công nhân"),
        new(20100, "Xóa chấm công 3 ngày gần nhất"),
        new(21650, "Xóa chấm công 7 ngày gần nhất"),
        new(21700, "Xóa chấm công 45 ngày gần nhất"),
        new(20150, "Sửa sản phẩm chấm công"),
        new(20200, "Xóa sản phẩm chấm công"),
        new(20250, "Thêm công nhân"),
        new(20300, "Thêm sản phẩm chấm công"),
        new(20350, "Tạo chấm công Mobile"),
        new(20400, "Tạo phiếu nhập kho"),
        new(20450, "Xóa phiếu nhập kho"),
        new(20500, "Xác nhận nhập kho"),
        new(20550, "Xóa phiếu đối soát"),
        new(20600, "In lương (WPF)"),
        new(20650, "Tạo mua đồng phục (WPF)"),
        new(20700, "Xóa mua đồng phục (WPF)"),
        new(20750, "Tạo phạt vi phạm (WPF)"),
        new(20800, "Xóa phạt vi phạm (WPF)"),
        new(20850, "Tạo tạm ứng (WPF)"),
        new(20900, "Xóa tạm ứng (WPF)"),
        new(20950, "Tạo đóng Thuế TNCN (WPF)"),
        new(21000, "Xóa đóng Thuế TNCN (WPF)"),
        new(21050, "Tạo tiền hỗ trợ (WPF)"),
        new(21100, "Xóa tiền hỗ trợ (WPF)"),
        new(21150, "Tạo tiền Bonus (WPF)"),
        new(21200, "Xóa tiền Bonus (WPF)"),
        new(21250, "Tạo tiền thưởng (WPF)"),
        new(21300, "Xóa tiền thưởng (WPF)"),
        new(21350, "Sửa ngày chấm công"),
        new(21400, "Tạo Serial"),
        new(21450, "Sửa Serial"),
        new(21750, "Tạo lô sản phẩm (WPF)"),
        new(21800, "Sửa lô sản phẩm (WPF)"),
        new(21850, "Xóa lô sản phẩm (WPF)")
    ];

    public static IReadOnlyList<PermissionDefinition> WpfAttendance { get; } =
    [
        new(21500, "Tạo chấm công WinApp"),
        new(21550, "Chỉ xem công nhân và sản phẩm trên WinApp"),
        new(21600, "Xem lịch sử chấm công WinApp")
    ];

    /// <summary>
    /// An area value outside the five handled cases throws ArgumentOutOfRangeException instead of
    /// returning an empty list.
    /// </summary>
    public static IReadOnlyList<PermissionDefinition> For(PermissionArea area) => area switch
    {
        PermissionArea.Platforms => Platforms,
        PermissionArea.MobileMenus => MobileMenus,
        PermissionArea.WpfMenus => WpfMenus,
        PermissionArea.Actions => Actions,
        PermissionArea.WpfAttendance => WpfAttendance,
        _ => throw new ArgumentOutOfRangeException(nameof(area))
    };

    /// <summary>
    /// Takes the first entry guarding the menu, so MenuId.Sorting on Wpf gives 10050; returns null
    /// for a menu absent from that platform's list, such as DepartmentCatalog on Mobile, or for any
    /// other platform.
    /// </summary>
    public static int? MenuPermission(AppPlatform platform, MenuId menu) => platform switch
    {
        AppPlatform.Mobile => MobileMenus.FirstOrDefault(item => item.Menu == menu)?.Id,
        AppPlatform.Wpf => WpfMenus.FirstOrDefault(item => item.Menu == menu)?.Id,
        _ => null
    };

    /// <summary>
    /// Only Wpf maps to the desktop permission; Mobile and every other platform value get
    /// CreateAttendance.
    /// </summary>
    public static ActionPermission AttendanceCreate(AppPlatform platform) =>
        platform == AppPlatform.Wpf ? ActionPermission.CreateWpfAttendance : ActionPermission.CreateAttendance;

    /// <summary>
    /// Must stay below the five lists, since static initializers run in textual order and an
    /// earlier AllIds would read null lists; ids are concatenated without removing duplicates.
    /// </summary>
    public static int[] AllIds { get; } = Platforms.Concat(MobileMenus).Concat(WpfMenus).Concat(Actions)
        .Concat(WpfAttendance).Select(item => item.Id).ToArray();
}
