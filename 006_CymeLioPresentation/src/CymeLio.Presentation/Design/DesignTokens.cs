/*
 * Holds the app's shared colour values as hex strings, plus two drawing sizes, and exposes most of
 * the colours through a name-keyed lookup for code that selects a colour by string.
 */
namespace CymeLio.Presentation.Design;

public static class BrandPalette
{
    /// <summary>
    /// Being const, these values are copied into each calling assembly at compile time, so changing
    /// one needs those callers rebuilt.
    /// </summary>
    public const string Blue = "#2563EB";
    public const string Ink = "#20334D";
    public const string Muted = "#526780";
    public const string Danger = "#DC2626";
    public const string Line = "#DCE5F0";
    public const string GlassWhite = "#F5FFFFFF";
    public const string Surface = "#FFFFFF";
    public const string Success = "#15803D";
    public const string SuccessSurface = "#ECFDF3";
    public const string Warning = "#92400E";
    public const string WarningSurface = "#FFF7E6";
    public const string OutlineWhite = "#AFFFFFFF";
    public const string OutlineLine = "#BFDBFE";
    public const string Selected = "#DBEAFE";
    public const string Hover = "#EFF6FF";
    public const string Flyout = "#F3F8FF";
    public const string BackgroundStart = "#F8FAFD";
    public const string BackgroundMiddle = "#EEF4FD";
    public const string BackgroundEnd = "#F6F9FD";

    /// <summary>
    /// These two sizes are not in Colors and are typed differently (double and float), so callers
    /// must read them directly.
    /// </summary>
    public const double ButtonRadius = 14;
    public const float IconStroke = 1.6f;

    /// <summary>
    /// Keys come from nameof, so renaming a constant renames its key. The Background* values are
    /// left out, so a lookup holds only these 16 entries.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Colors { get; } = new Dictionary<string, string>
    {
        [nameof(Blue)] = Blue,
        [nameof(Ink)] = Ink,
        [nameof(Muted)] = Muted,
        [nameof(Danger)] = Danger,
        [nameof(Line)] = Line,
        [nameof(GlassWhite)] = GlassWhite,
        [nameof(OutlineWhite)] = OutlineWhite,
        [nameof(OutlineLine)] = OutlineLine,
        [nameof(Selected)] = Selected,
        [nameof(Hover)] = Hover,
        [nameof(Flyout)] = Flyout,
        [nameof(Surface)] = Surface,
        [nameof(Success)] = Success,
        [nameof(SuccessSurface)] = SuccessSurface,
        [nameof(Warning)] = Warning,
        [nameof(WarningSurface)] = WarningSurface
    };
}
