using CymeLio.Core;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;
using CymeLio.Core.Seed;

namespace CymeLio.Tests.Core;

public class AttendanceCalculatorTests
{
    [Fact]
    public void Splits_whole_dong_total_and_gives_the_remainder_to_the_first_worker()
    {
        var result = AttendanceCalculator.Calculate([new(1, 2.5m, 1001m), new(2, 1m, 0.7m)], 3);
        // 2.5*1001 + 0.7 = 2503.2 -> 2503; floor(2503/3) = 834, remainder 1
        Assert.Equal(3.5m, result.Quantity);
        Assert.Equal(2503m, result.Total);
        // The one-dong remainder goes to the first share, so the shares sum back to exactly 2503.
        Assert.Equal([835m, 834m, 834m], result.Shares);
        Assert.Equal([333m, 0m], result.UnitPrices);
    }

    [Fact]
    public void Refuses_bad_input()
    {
        // Refused, in order: zero workers, zero quantity, no lines, three decimals, a negative
        // quantity, a zero price, and a product beyond the allowed total.
        Assert.Throws<ValidationException>(() => AttendanceCalculator.Calculate([new(1, 1m, 10m)], 0));
        Assert.Throws<ValidationException>(() => AttendanceCalculator.Calculate([new(1, 0m, 10m)], 1));
        Assert.Throws<ValidationException>(() => AttendanceCalculator.Calculate([], 1));
        Assert.Throws<ValidationException>(() => AttendanceCalculator.Calculate([new(1, 1.005m, 10m)], 1));
        Assert.Throws<ValidationException>(() => AttendanceCalculator.Calculate([new(1, -1m, 10m)], 1));
        Assert.Throws<ValidationException>(() => AttendanceCalculator.Calculate([new(1, 1m, 0m)], 1));
        Assert.Throws<ValidationException>(() => AttendanceCalculator.Calculate([new(1, 10_000m, 1_000_000_000_000_000m)], 1));
    }
}

public class CalendarTests
{
    [Fact]
    public void Night_removal_at_X1_defaults_to_the_day_before()
    {
        var now = new DateTime(2026, 3, 1, 5, 0, 0);
        // At 05:00, night removal at factory 1 takes the previous day, even across a month end.
        // Factory 5 and day removal keep today.
        Assert.Equal(new DateOnly(2026, 2, 28), AttendanceCalendar.DefaultDate(MenuId.NightRemoval, 1, now));
        Assert.Equal(new DateOnly(2026, 3, 1), AttendanceCalendar.DefaultDate(MenuId.NightRemoval, 5, now));
        Assert.Equal(new DateOnly(2026, 3, 1), AttendanceCalendar.DefaultDate(MenuId.DayRemoval, 1, now));
    }

    [Fact]
    public void Date_range_runs_to_the_end_of_the_last_day_and_refuses_a_reversed_range()
    {
        var (from, to) = VietnamTime.DateRange(new DateOnly(2026, 1, 30), new DateOnly(2026, 1, 31));
        Assert.Equal(new DateTime(2026, 1, 30), from);
        // The end is exclusive: midnight after the last day, here rolling into the next month.
        Assert.Equal(new DateTime(2026, 2, 1), to);
        Assert.Throws<ValidationException>(() => VietnamTime.DateRange(new DateOnly(2026, 2, 1), new DateOnly(2026, 1, 31)));
    }

    [Fact]
    public void Packing_resumes_at_half_past_six()
    {
        Assert.Equal(new DateTime(2026, 5, 2, 6, 30, 0), VietnamTime.NextPackingResume(new DateTime(2026, 5, 2, 6, 29, 0)));
        // Exactly 06:30 moves to the next day, so the resume time is always strictly later than
        // the input.
        Assert.Equal(new DateTime(2026, 5, 3, 6, 30, 0), VietnamTime.NextPackingResume(new DateTime(2026, 5, 2, 6, 30, 0)));
    }

    [Fact]
    public void Quantities_and_prices_parse_comma_or_dot_and_refuse_the_rest()
    {
        // Blank reads as zero, and leading zeros with a comma decimal are accepted. A thousands
        // separator, three decimals, a sign or an exponent is refused. UnitPrices truncates the
        // fraction instead of refusing it.
        Assert.Equal(0m, Quantities.Parse("  "));
        Assert.Equal(14.5m, Quantities.Parse("014,50"));
        Assert.Throws<ValidationException>(() => Quantities.Parse("1,000.5"));
        Assert.Throws<ValidationException>(() => Quantities.Parse("1.005"));
        Assert.Throws<ValidationException>(() => Quantities.Parse("-1"));
        Assert.Throws<ValidationException>(() => Quantities.Parse("1e3"));
        Assert.Equal(12m, UnitPrices.Parse("12.999999"));
        var limit = Assert.Throws<ValidationException>(() => UnitPrices.Parse("1000000000000"));
        Assert.Equal("Đơn giá vượt giới hạn cho phép.", limit.Message);
    }
}

public class SerialCodesTests
{
    [Fact]
    public void Production_lots_are_shift_machine_day_per_factory()
    {
        var lots = SerialCodes.ProductionLots(new DateOnly(2026, 7, 9), 5).ToArray();
        // Codes run shift letter, machine 01–02, then day of month, with S before T. Factory 1
        // yields 8 lots and factory 2 none. IsAutomaticLot accepts lowercase.
        Assert.Equal(["S0109", "S0209", "T0109", "T0209"], lots.Select(l => l.Code));
        Assert.Equal("Tối - Máy 02 - 09/07/2026", lots[3].Name);
        Assert.Equal(8, SerialCodes.ProductionLots(new DateOnly(2026, 7, 9), 1).Count());
        Assert.Empty(SerialCodes.ProductionLots(new DateOnly(2026, 7, 9), 2));
        Assert.True(SerialCodes.IsAutomaticLot("t0431"));
        Assert.False(SerialCodes.IsAutomaticLot("S0532"));
    }

    [Fact]
    public void Daily_codes_and_validity()
    {
        Assert.Equal("20260709-08", SerialCodes.ForDay(new DateOnly(2026, 7, 9), 8));
        // The daily sequence tops out at 08; 09 throws in ForDay and fails IsDaily, as does an
        // impossible date. The two-argument Valid accepts a value matching its second argument
        // apart from case.
        Assert.Throws<ArgumentOutOfRangeException>(() => SerialCodes.ForDay(new DateOnly(2026, 7, 9), 9));
        Assert.True(SerialCodes.IsDaily("20260709-01"));
        Assert.False(SerialCodes.IsDaily("20260230-01"));
        Assert.False(SerialCodes.IsDaily("20260709-09"));
        Assert.True(SerialCodes.Valid("ABCDEF"));
        Assert.False(SerialCodes.Valid("ABCDE"));
        Assert.True(SerialCodes.Valid("old-code", "OLD-CODE"));
        Assert.False(SerialCodes.Valid(""));
    }
}

public class SmallRulesTests
{
    [Fact]
    public void Wage_amounts_drop_the_fraction_of_a_dong()
    {
        // Truncates toward zero, so -12.99 becomes -12, not -13.
        Assert.Equal(12m, WageAmounts.WholeDong(12.99m));
        Assert.Equal(-12m, WageAmounts.WholeDong(-12.99m));
    }

    [Fact]
    public void Sorting_preferences_read_any_separator_and_keep_five()
    {
        // Any non-digit separates and quotes are dropped. Zero, negatives and repeats are dropped
        // too, so only 3, 7 and 9 remain. Write removes duplicates and keeps the first five.
        Assert.Equal([3L, 7L, 9L], SortingPreferences.Read("[3, 7;x|3 \"9\" -2 0]"));
        Assert.Empty(SortingPreferences.Read(null));
        Assert.Equal("[1,2,3,4,5]", SortingPreferences.Write([1, 2, 2, 3, 4, 5, 6]));
    }

    [Fact]
    public void Person_initials_take_first_and_last_word()
    {
        // Surrounding and doubled spaces are ignored and letters upper-cased. One word gives one
        // letter, and blank gives "?".
        Assert.Equal("NA", PersonName.Initials("  nguyễn văn  an "));
        Assert.Equal("B", PersonName.Initials("bình"));
        Assert.Equal("?", PersonName.Initials("   "));
    }
}

public class FactoryCatalogTests
{
    [Fact]
    public void Department_codes_per_factory()
    {
        // Factory 1 keeps the bare code and factory 5 appends "X5". An unknown department or
        // factory throws. With a blank first argument, DepartmentKind falls back to the second
        // without its suffix, or "" if unknown.
        Assert.Equal("LB", FactoryCatalog.Code("LB", 1));
        Assert.Equal("GBDX5", FactoryCatalog.Code("GBD", 5));
        Assert.Throws<ArgumentException>(() => FactoryCatalog.Code("XX", 1));
        Assert.Throws<ArgumentException>(() => FactoryCatalog.Code("LB", 2));
        Assert.Equal("CB", FactoryCatalog.DepartmentKind("", "CBX5"));
        Assert.Equal("", FactoryCatalog.DepartmentKind(" ", "ZZ"));
        Assert.Equal("DG", FactoryCatalog.DepartmentKind("DG", "anything"));
        Assert.Equal([1L, 5L], FactoryCatalog.CreateFactories().Select(f => f.Id));
        Assert.Equal(6, FactoryCatalog.Departments.Count);
    }

    [Fact]
    public void Code_lengths()
    {
        // The managed code is trimmed before its length check, and 13 characters is too long. A
        // worker code of 7 is too short where 8 passes.
        Assert.True(FactoryCatalog.ValidManagedCode(" ABCDE "));
        Assert.False(FactoryCatalog.ValidManagedCode("ABCDEFGHIJKLM"));
        Assert.True(FactoryCatalog.ValidWorkerCode("12345678"));
        Assert.False(FactoryCatalog.ValidWorkerCode("1234567"));
    }
}

public class NavigationCatalogTests
{
    [Fact]
    public void Menu_catalog_lookups()
    {
        Assert.Equal("GBD", MenuCatalog.Get(MenuId.NightRemoval).PartCode);
        // An id outside the catalog throws rather than returning null.
        Assert.Throws<InvalidOperationException>(() => MenuCatalog.Get((MenuId)1));
        Assert.Equal("CB001", MenuCatalog.EntryProductCode(MenuId.Cutting, true));
        Assert.Equal("DB01", MenuCatalog.EntryProductCode(MenuId.Stamping));
        Assert.Null(MenuCatalog.EntryProductCode(MenuId.Sorting));
        Assert.True(MenuCatalog.IsAttendance(MenuId.FlourHandling));
        Assert.False(MenuCatalog.IsAttendance(MenuId.Reports));
        // Whether a group receipt is needed depends on the factory as well as the menu.
        Assert.True(MenuCatalog.RequiresGroupReceipt(MenuId.DayRemoval, 1));
        Assert.False(MenuCatalog.RequiresGroupReceipt(MenuId.DayRemoval, 5));
        Assert.True(MenuCatalog.RequiresGroupReceipt(MenuId.Packing, 5));
        Assert.False(MenuCatalog.SupportsFactory(MenuId.SmallCutting, 5));
        Assert.True(MenuCatalog.SupportsFactory(MenuId.Cutting, 5));
    }

    [Fact]
    public void Permission_catalog_lookups()
    {
        // For Reports the Wpf id is the Mobile id plus 10000. An unknown platform yields null,
        // while an unknown PermissionArea throws.
        Assert.Equal(10450, PermissionCatalog.MenuPermission(AppPlatform.Wpf, MenuId.Reports));
        Assert.Equal(450, PermissionCatalog.MenuPermission(AppPlatform.Mobile, MenuId.Reports));
        Assert.Null(PermissionCatalog.MenuPermission(AppPlatform.Mobile, MenuId.ProductLots));
        Assert.Null(PermissionCatalog.MenuPermission((AppPlatform)9, MenuId.Reports));
        Assert.Equal(ActionPermission.CreateWpfAttendance, PermissionCatalog.AttendanceCreate(AppPlatform.Wpf));
        Assert.Equal(ActionPermission.CreateAttendance, PermissionCatalog.AttendanceCreate(AppPlatform.Mobile));
        Assert.Same(PermissionCatalog.Actions, PermissionCatalog.For(PermissionArea.Actions));
        Assert.Throws<ArgumentOutOfRangeException>(() => PermissionCatalog.For((PermissionArea)9));
        // Every permission id across the catalog must be unique.
        Assert.Equal(PermissionCatalog.AllIds.Length, PermissionCatalog.AllIds.Distinct().Count());
        Assert.Equal("Quản lý Lô sản phẩm", PermissionCatalog.WpfMenus.Single(m => m.Id == 10800).Title);
    }
}
