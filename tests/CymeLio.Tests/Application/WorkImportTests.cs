using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;

namespace CymeLio.Tests.Application;

public class WorkImportNumberTests
{
    [Fact]
    public void Parses_positive_numbers_with_at_most_two_decimals()
    {
        Assert.Equal(12.5m, WorkImportNumbers.Parse("12.5"));
        Assert.Equal(3m, WorkImportNumbers.Parse("3"));
        Assert.Equal("12.50", WorkImportNumbers.Format(12.5m));
        // Refused: null, zero, more than two decimals, negative, a comma decimal, text and empty.
        // Format always pads to two decimals.
        foreach (var bad in new[] { null, "0", "0.00", "1.234", "-1", "1,5", "abc", "" })
            Assert.Throws<ValidationException>(() => WorkImportNumbers.Parse(bad));
    }

    [Fact]
    public void Same_lines_ignores_order_but_not_numbers()
    {
        WorkImportLine[] expected = [new(1, "2"), new(2, "3")];
        // Lines are matched regardless of order, but 3 and 3.5 count as different.
        Assert.True(WorkImportInput.SameLines(expected, [new(2, "3"), new(1, "2")]));
        Assert.False(WorkImportInput.SameLines(expected, [new(2, "3.5"), new(1, "2")]));
    }

    [Fact]
    public void Create_is_allowed_only_at_x1_or_x5_with_menu_and_action()
    {
        // Factory 2 holds both ids and is still refused. Factory 1 has no grant at all, and the
        // last user lacks 20400.
        var user = TestUsers.Make([1], false, (5, [800, 20400]), (2, [800, 20400]));
        Assert.True(WorkImportService.CanCreateAt(user, AppPlatform.Mobile, 5));
        Assert.False(WorkImportService.CanCreateAt(user, AppPlatform.Mobile, 1));
        Assert.False(WorkImportService.CanCreateAt(user, AppPlatform.Mobile, 2));
        Assert.False(WorkImportService.CanCreateAt(TestUsers.Make([1], false, (5, [800])), AppPlatform.Mobile, 5));
    }
}
