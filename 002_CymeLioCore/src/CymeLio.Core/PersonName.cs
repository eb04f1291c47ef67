/*
 * Turns a name into upper-case initials: the first letters of its first and last space-separated
 * words, one letter for a single word, or "?" when blank.
 */
namespace CymeLio.Core;

public static class PersonName
{
    public static string Initials(string name)
    {
        var parts = (name ?? "").Normalize(System.Text.NormalizationForm.FormC)
            .Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        return parts.Length switch
        {
            0 => "?",
            1 => parts[0][..1].ToUpperInvariant(),
            _ => (parts[0][..1] + parts[^1][..1]).ToUpperInvariant(),
        };
    }
}
