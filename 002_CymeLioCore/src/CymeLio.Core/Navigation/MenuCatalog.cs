/*
 * Maps menu identifiers to display definitions and sorts menus by role and factory. All holds the
 * definitions, each with a title, a glyph and an optional part code, and Get looks one up by id.
 * The predicates decide which menus are attendance screens, which belong only to factory 1, and
 * which need a group receipt. EntryProductCode gives the entry product code for Cutting and
 * Stamping, with a longer code when factoryCatalog is set, and null for every other menu.
 */
namespace CymeLio.Core.Navigation;

public sealed record MenuDefinition(MenuId Id, string Title, string Glyph, string? PartCode = null);

public static class MenuCatalog
{
    public const string CuttingProductCode = "CB01";
    public const string StampingProductCode = "DB01";

    public static string? EntryProductCode(MenuId menu, bool factoryCatalog = false) => menu switch
    {
        MenuId.Cutting => factoryCatalog ? "CB001" : CuttingProductCode,
        MenuId.Stamping => factoryCatalog ? "DB001" : StampingProductCode,
        _ => null
    };

    /// <summary>
    /// Single throws when the id is missing from All or listed more than once.
    /// </summary>
    public static MenuDefinition Get(MenuId id) => All.Single(item => item.Id == id);

    public static bool IsAttendance(MenuId id) => id is MenuId.Sorting or MenuId.DayRemoval or MenuId.NightRemoval or MenuId.Cutting or MenuId.SmallCutting or MenuId.Stamping or MenuId.Packing or MenuId.FlourHandling;

    public static bool IsX1Only(MenuId id) => id is MenuId.SmallCutting or MenuId.FlourHandling;

    /// <summary>
    /// Pattern `or` binds inside each `is`, and &amp;&amp; binds before ||. So Cutting, Stamping
    /// and Packing need a receipt at any factory, while DayRemoval, NightRemoval and FlourHandling
    /// need one only at factory 1. For example, DayRemoval at factory 5 gives false.
    /// </summary>
    public static bool RequiresGroupReceipt(MenuId id, long factoryId) =>
        id is MenuId.Cutting or MenuId.Stamping or MenuId.Packing ||
        (factoryId == 1 && id is MenuId.DayRemoval or MenuId.NightRemoval or MenuId.FlourHandling);

    /// <summary>
    /// Menus that are not X1-only are supported at every factory; SmallCutting and FlourHandling
    /// pass only when factoryId is 1.
    /// </summary>
    public static bool SupportsFactory(MenuId id, long factoryId) => !IsX1Only(id) || factoryId == 1;
    /// <summary>
    /// The fourth value is the part code; report, catalog and import menus leave it null.
    /// </summary>
    public static IReadOnlyList<MenuDefinition> All { get; } =
    [
        new(MenuId.Workers, "Công nhân", "♙"), new(MenuId.Sorting, "Lựa bánh", "◉", "LB"),
        new(MenuId.DayRemoval, "Gỡ bánh ngày", "☀", "GBN"), new(MenuId.NightRemoval, "Gỡ bánh đêm", "☾", "GBD"),
        new(MenuId.Cutting, "Cắt bánh", "✂", "CB"), new(MenuId.SmallCutting, "Cắt bánh nhỏ", "✂", "CBN"),
        new(MenuId.Stamping, "Dập bánh", "▣", "DB"), new(MenuId.Packing, "Đóng gói", "⬡", "DG"),
        new(MenuId.FlourHandling, "Xổ bột", "▦", "XB"), new(MenuId.Reports, "Thống kê chấm công", "▥"),
        new(MenuId.Parts, "Sản phẩm chấm công", "▦"), new(MenuId.Machines, "Máy", "⚙"),
        new(MenuId.Serials, "Serial", "▤"), new(MenuId.Groups, "Nhóm công nhân", "♧"),
        new(MenuId.TemporaryLeave, "Tạm nghỉ theo nhóm", "◷"), new(MenuId.Users, "Tài khoản người dùng", "♙"),
        new(MenuId.WorkImportCreate, "Tạo phiếu nhập kho", "⇥"),
        new(MenuId.WorkImportList, "Danh sách phiếu nhập kho", "▤"),
        new(MenuId.WorkImportChecking, "Đối soát nhập kho", "⇄"),
        new(MenuId.WorkImportResults, "Kết quả đối soát", "✓"),
        new(MenuId.DepartmentCatalog, "Bộ phận", "▦"),
        new(MenuId.ProductLots, "Quản lý Lô sản phẩm", "▤")
    ];
}

public sealed record PermissionDefinition(int Id, string Title, MenuId? Menu = null);
