/*
 * Builds the application's WPF brush dictionary from two colour tables plus one shared button
 * corner radius.
 */
using System.Windows;
using System.Windows.Media;
using CymeLio.Presentation.Design;

namespace CymeLio.Wpf.Resources;

public sealed class BrandResources : ResourceDictionary
{
    private static readonly (string Key, string Hex)[] DesktopColors =
    [
        ("Blue", "#2458C6"), ("DialogCloseBlue", "#92ACE3"), ("Ink", "#142B49"),
        ("Muted", "#50637C"), ("GlassWhite", "#FFFFFF"), ("OutlineWhite", "#FFFFFF"),
        ("Line", "#D4DFEF"), ("OutlineLine", "#B7C8DF"), ("PageBackground", "#F3F7FE"),
        ("SidebarSurface", "#F5F8FE"), ("DialogHeaderSurface", "#F4F8FF"),
        ("FooterSurface", "#F6F9FD"), ("TableHeaderSurface", "#EAF0F9"),
        ("InfoSurface", "#EFF4FC"), ("Hover", "#F0F5FC"), ("Selected", "#DDE9FF"),
        ("Success", "#196345"), ("SuccessSurface", "#E5F3E9"),
        ("Warning", "#80520C"), ("WarningSurface", "#FFF0CD"),
        ("Danger", "#A62F33"), ("DangerSurface", "#FEF0EF")
    ];

    public BrandResources()
    {
        // Add throws on a duplicate key, so BrandPalette must not repeat a key. The desktop table
        // below uses the indexer instead, which overrides any palette entry with the same name.
        foreach (var (key, value) in BrandPalette.Colors) Add(key, new SolidColorBrush(Parse(value)));
        foreach (var (key, value) in DesktopColors)
        {
            var brush = new SolidColorBrush(Parse(value));
            // Frozen brushes cannot change and can be shared across threads. The palette brushes
            // added above are left unfrozen.
            brush.Freeze();
            this[key] = brush;
        }
        // One geometry contract for every button: Save, Close and
        // destructive actions must not invent their own rounding.
        Add("ButtonCornerRadius", new CornerRadius(5));
    }

    /// <summary>
    /// A six-digit value like "#2458C6" yields an opaque colour. A string the converter rejects
    /// throws while the dictionary is being constructed.
    /// </summary>
    private static Color Parse(string value) => (Color)ColorConverter.ConvertFromString(value);
}
