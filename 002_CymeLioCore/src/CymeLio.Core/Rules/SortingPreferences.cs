/*
 * Keeps a short list of recent ids as text: reading splits leniently on brackets, separators,
 * whitespace and quotes, and writing produces a bracketed comma list of at most five.
 */
using System.Globalization;

namespace CymeLio.Core.Rules;

public static class SortingPreferences
{
    public const int RecentLimit = 5;

    public static long[] Read(string? note3) =>
        (note3 ?? "")
            .Split(['[', ']', ',', ';', '|', ' ', '\t', '\r', '\n', '"'], StringSplitOptions.RemoveEmptyEntries)
            .Select(value => long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var id) ? id : 0)
            .Where(id => id > 0)
            .Distinct()
            .ToArray();

    public static string Write(IEnumerable<long> ids) =>
        "[" + string.Join(",", ids.Distinct().Take(RecentLimit)
            .Select(id => id.ToString(CultureInfo.InvariantCulture))) + "]";
}
