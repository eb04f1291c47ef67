/*
 * Builds and checks serial codes. These include production lot codes made from shift, machine and
 * day, daily codes yyyyMMdd-01 to -08, and a looser rule for any stored code. ProductionLots lists
 * morning lots and then evening lots for each machine of a factory, and the lot pattern recognises
 * the codes it makes.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace CymeLio.Core.Rules;

/// <summary>Generated production Lot codes are SHIFT + MACHINE + DAY, for example S0131.</summary>
public static class SerialCodes
{
    public const int DailyCount = 8;
    public const string ValidationMessage = "Mã Serial gồm 6 ký tự hoặc yyyyMMdd-01 đến yyyyMMdd-08 với ngày hợp lệ.";
    public const string FixedDailyCodeMessage = "Không đổi mã Serial theo ngày. Có thể sửa tên hoặc trạng thái sử dụng.";

    /// <summary>
    /// Accepts S or T, machine 01 to 04 and a day 01 to 31, in either case; it does not check that
    /// the day exists in a month.
    /// </summary>
    private static readonly Regex LotPattern = new("\\A[ST]0[1-4](0[1-9]|[12][0-9]|3[01])\\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static bool IsAutomaticLot(string code) => LotPattern.IsMatch(code);

    public static IEnumerable<(string Code, string Name)> ProductionLots(DateOnly day, long factory)
    {
        // Factory 1 has four machines, factory 5 has two, and any other factory yields nothing.
        // Example: factory 5 on day 07 gives S0107, S0207, T0107, T0207.
        var machines = factory switch { 1 => 4, 5 => 2, _ => 0 };
        foreach (var (prefix, shift) in new[] { ('S', "Sáng"), ('T', "Tối") })
            for (var machine = 1; machine <= machines; machine++)
                yield return (
                    FormattableString.Invariant($"{prefix}{machine:00}{day:dd}"),
                    FormattableString.Invariant($"{shift} - Máy {machine:00} - {day:dd/MM/yyyy}"));
    }

    public static string ForDay(DateOnly day, int number)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(number, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(number, DailyCount);
        // Number 3 gives the suffix "-03"; numbers outside 1 to 8 throw.
        return day.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "-" + number.ToString("00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Requires length 11, a dash, a number 01 to 08 and a real calendar date in the first eight
    /// characters.
    /// </summary>
    public static bool IsDaily(string code) =>
        code.Length == 11 && code[8] == '-' && code[9] == '0' && code[10] is >= '1' and <= '8' &&
        DateOnly.TryParseExact(code[..8], "yyyyMMdd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out _);

    /// <summary>
    /// Takes up to 64 characters and accepts any 6-character code, a daily code, or the unchanged
    /// original compared ignoring case.
    /// </summary>
    public static bool Valid(string code, string? original = null) =>
        code.Length is > 0 and <= 64
        && (code.Length == 6
            || IsDaily(code)
            || string.Equals(code, original, StringComparison.OrdinalIgnoreCase));
}
