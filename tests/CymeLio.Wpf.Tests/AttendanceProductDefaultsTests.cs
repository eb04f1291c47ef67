/*
 * Checks AttendanceProductDefaults against a file in a temp folder, driven by a settable clock.
 * Saved product ids come back on the same day and are empty the next, and removing one id keeps
 * the rest.
 */
using CymeLio.Core.Rules;
using CymeLio.Wpf.Services;

namespace CymeLio.Wpf.Tests;

/// <summary>The products last used for attendance come back only on the same business day.</summary>
public sealed class AttendanceProductDefaultsTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("cymelio-products-").FullName;
    /// <summary>
    /// Starts at a fixed morning, which the same-day test then moves forward one day.
    /// </summary>
    private readonly Clock _clock = new() { Now = new DateTime(2026, 1, 5, 8, 0, 0) };
    private readonly AttendanceProductDefaults _defaults;

    public AttendanceProductDefaultsTests() =>
        _defaults = new(Path.Combine(_folder, new string('A', 64) + ".attendance-products.json"), _clock, () => { });

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task SavedProducts_ComeBackTheSameDayOnly()
    {
        await _defaults.SaveAsync([11, 12]);

        Assert.Equal(new long[] { 11, 12 }, await _defaults.ReadAsync());
        // One day later, the read is empty, although the file still holds the saved ids.
        _clock.Now = _clock.Now.AddDays(1);
        Assert.Empty(await _defaults.ReadAsync());
    }

    [Fact]
    public async Task RemovingAProduct_KeepsTheOthers()
    {
        await _defaults.SaveAsync([11, 12]);

        // Removing 11 from [11, 12] leaves only 12.
        await _defaults.RemoveAsync(11);

        Assert.Equal(new long[] { 12 }, await _defaults.ReadAsync());
    }

    private sealed class Clock : IVietnamClock
    {
        public DateTime Now { get; set; }
    }
}
