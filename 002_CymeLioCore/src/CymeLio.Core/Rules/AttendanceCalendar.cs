/*
 * The default attendance date is the date of vietnamNow, or the previous day for NightRemoval at
 * factory 1.
 */
using CymeLio.Core.Navigation;

namespace CymeLio.Core.Rules;

public static class AttendanceCalendar
{
    public static DateOnly DefaultDate(MenuId menu, long factoryId, DateTime vietnamNow)
    {
        var today = DateOnly.FromDateTime(vietnamNow);
        return factoryId == 1 && menu == MenuId.NightRemoval
            ? today.AddDays(-1)
            : today;
    }
}
