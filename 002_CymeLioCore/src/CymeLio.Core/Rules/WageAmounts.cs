/*
 * Drops the fractional part toward zero, so 12.9 becomes 12 and -12.9 becomes -12.
 */
namespace CymeLio.Core.Rules;

public static class WageAmounts
{
    public static decimal WholeDong(decimal amount) => decimal.Truncate(amount);
}
