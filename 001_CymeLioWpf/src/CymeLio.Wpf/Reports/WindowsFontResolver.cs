using PdfSharp.Fonts;

namespace CymeLio.Wpf.Reports;

/// <summary>
/// The Core build of PDFsharp finds no Windows font by itself; the A5 reports write in Segoe UI,
/// read here from the Windows fonts folder.
/// </summary>
internal sealed class WindowsFontResolver : IFontResolver
{
    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic) =>
        new(bold ? "segoeuib" : "segoeui");

    public byte[]? GetFont(string faceName) =>
        File.ReadAllBytes(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), faceName + ".ttf"));
}
