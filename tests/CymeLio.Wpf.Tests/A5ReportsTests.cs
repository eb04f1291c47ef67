using CymeLio.Wpf.Reports;
using PdfSharp.Fonts;

namespace CymeLio.Wpf.Tests;

public sealed class A5ReportsTests
{
    /// <summary>
    /// Runs once for the class. A resolver that is already set is kept.
    /// </summary>
    static A5ReportsTests()
    {
        // Segoe UI exists only on Windows; elsewhere the layout measures with DejaVu Sans.
        if (!OperatingSystem.IsWindows() && GlobalFontSettings.FontResolver is null)
            GlobalFontSettings.FontResolver = new DejaVuFonts();
        else if (OperatingSystem.IsWindows() && GlobalFontSettings.FontResolver is null)
            GlobalFontSettings.FontResolver = new WindowsFontResolver();
    }

    [Fact]
    public void Import_OfThirtyLines_BreaksAfterRowTwentyThreeAndRepeatsTheHeads()
    {
        // Thirty lines numbered 1 to 30; each row's number is its first cell.
        var lines = Enumerable.Range(1, 30).Select(i => new ImportLine(i, "SP" + i, "Hàng " + i, i)).ToArray();
        var report = new ImportReport(7, new DateOnly(2025, 3, 1), new DateTimeOffset(2025, 3, 1, 1, 0, 0, TimeSpan.Zero),
            "Lan", null, "", 0, lines);

        var document = A5Reports.Import(report);

        // Page 1: heading 25, metadata to 87, creator paragraph to 101, table header to 120,
        // then rows of 19 pt while one more line fits above 563.3 - 7: rows 1-23 (the last ends at 557).
        // Page 2: heading and metadata to 87, the repeated table header to 106, rows 24-30.
        Assert.Equal(2, document.Pages.Count);
        // Row numbers are the integer texts left of x 30 and at y 100 or below, which leaves out
        // the heading and metadata.
        string[] FirstCells(ReportPage page) => [.. page.Text.Where(t => t.X < 30 && t.Y >= 100 && int.TryParse(t.Text, out _)).Select(t => t.Text)];
        Assert.Equal(Enumerable.Range(1, 23).Select(i => i.ToString()), FirstCells(document.Pages[0]));
        Assert.Equal(Enumerable.Range(24, 7).Select(i => i.ToString()), FirstCells(document.Pages[1]));
        foreach (var page in document.Pages)
        {
            Assert.Contains(page.Text, t => t.Text == "PHIẾU NHẬP KHO" && t.Y == 25);
            Assert.Contains(page.Text, t => t.Text == "STT" && t.Bold);
        }
        // On page 2 the table header sits 4 pt under the metadata, which ends at 87.
        Assert.Equal(87 + 4, document.Pages[1].Text.Single(t => t.Text == "STT").Y);
        // The footer is the last text on each page and carries the page count.
        Assert.Equal(["Tân Nhiên · Trang 1/2", "Tân Nhiên · Trang 2/2"],
            document.Pages.Select(p => p.Text.Last().Text));
    }

    private sealed class DejaVuFonts : IFontResolver
    {
        public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic) =>
            new(bold ? "DejaVuSans-Bold" : "DejaVuSans");

        /// <summary>
        /// Reads DejaVu from the usual Linux font folder, so the fonts must be installed there.
        /// </summary>
        public byte[]? GetFont(string faceName) =>
            File.ReadAllBytes(Path.Combine("/usr/share/fonts/truetype/dejavu", faceName + ".ttf"));
    }
}
