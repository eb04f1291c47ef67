/*
 * Holds fixed factory and department data and the code rules built on it. A department code is the
 * plain kind at factory 1 and the kind plus "X5" at factory 5. DepartmentKind reverses that
 * mapping when no kind is stored, and managed and worker codes are checked by trimmed length.
 */
using CymeLio.Core.Models;

namespace CymeLio.Core.Rules;

public static class FactoryCatalog
{
    public const string WorkerCodeMessage = "Mã công nhân phải gồm 8–20 ký tự.";
    public const string ManagedCodeMessage = "Mã phải có từ 5 đến 12 ký tự.";
    public static IReadOnlyList<FixedDepartment> Departments { get; } =
    [
        new("LB", "Lựa bánh", 1), new("CB", "Cắt bánh", 2), new("DB", "Dập bánh", 3),
        new("GBN", "Gỡ bánh ngày", 4), new("GBD", "Gỡ bánh đêm", 5), new("DG", "Đóng gói", 6)
    ];

    public static List<Factory> CreateFactories() => [new() { Id = 1, Code = "X1", Name = "Xưởng 1" }, new() { Id = 5, Code = "X5", Name = "Xưởng 5" }];

    /// <summary>
    /// Example: Code("CB", 5) gives "CBX5". An unknown kind, or any factory other than 1 or 5,
    /// throws.
    /// </summary>
    public static string Code(string kind, long factoryId) => factoryId switch
    {
        1 when Departments.Any(d => d.Kind == kind) => kind,
        5 when Departments.Any(d => d.Kind == kind) => kind + "X5",
        _ => throw new ArgumentException("Bộ phận hoặc xưởng không hợp lệ.")
    };

    /// <summary>
    /// A blank kind is recovered from the code, so "DBX5" gives "DB". A code that matches no
    /// department gives an empty string.
    /// </summary>
    public static string DepartmentKind(string kind, string code) =>
        string.IsNullOrWhiteSpace(kind)
            ? Departments.FirstOrDefault(d => d.Kind == code || d.Kind + "X5" == code)?.Kind ?? ""
            : kind;

    public static bool ValidManagedCode(string code) => code.Trim().Length is >= 5 and <= 12;

    public static bool ValidWorkerCode(string code) => code.Trim().Length is >= 8 and <= 20;
}
