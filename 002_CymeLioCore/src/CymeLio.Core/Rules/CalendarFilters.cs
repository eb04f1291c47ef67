/*
 * Holds the shared validation exceptions, a UTC+7 clock, date helpers and strict parsing of typed
 * quantities and unit prices. Quantities and UnitPrices both delegate to DecimalInput.Parse. It
 * returns 0 for blank text and accepts either a comma or a dot as the decimal separator. It throws
 * ValidationException for any input it would otherwise have to round or reinterpret.
 */
using System;
using System.Linq;
using CymeLio.Core.Navigation;

namespace CymeLio.Core.Rules;

public class ValidationException(string message, string? field = null) : Exception(message)
{
    public string? Field { get; } = field;
}

public sealed class DataConflictException(string message) : ValidationException(message);

public sealed class PermissionException(string message) : Exception(message);

public sealed class VietnamClock : IVietnamClock
{
    /// <summary>
    /// Vietnam uses no daylight saving, so a fixed seven hours from UTC gives local time. The
    /// Unspecified kind keeps the value from being read as UTC or machine-local.
    /// </summary>
    public DateTime Now => DateTime.SpecifyKind(DateTime.UtcNow.AddHours(7), DateTimeKind.Unspecified);
}

public static class VietnamTime
{
    public static TimeOnly PackingResumeTime { get; } = new(6, 30);

    public static DateTime NextPackingResume(DateTime now)
    {
        var today = now.Date.Add(PackingResumeTime.ToTimeSpan());
        // At 05:00 this returns 06:30 the same day. At exactly 06:30 or later it returns 06:30 the
        // next day.
        return now < today ? today : today.AddDays(1);
    }

    // [dateFrom; dateTo + 1 ngày) — đến hết ngày dateTo.
    public static (DateTime From, DateTime To) DateRange(DateOnly from, DateOnly to)
    {
        if (from > to)
        {
            throw new ValidationException("Từ ngày phải trước hoặc bằng đến ngày.");
        }
        return (from.ToDateTime(TimeOnly.MinValue), to.AddDays(1).ToDateTime(TimeOnly.MinValue));
    }
}

public static class Quantities
{
    public static decimal Parse(string? input)
    {
        return DecimalInput.Parse(input, 2, maximum: null,
            "Nhập số lượng không âm, tối đa 2 chữ số thập phân.", "");
    }
}

public static class UnitPrices
{
    public static decimal Parse(string? input)
    {
        return WageAmounts.WholeDong(DecimalInput.Parse(input, 6, maximum: 999_999_999_999.999999m,
            "Nhập đơn giá không âm, tối đa 6 chữ số thập phân.", "Đơn giá vượt giới hạn cho phép."));
    }
}

internal static class DecimalInput
{
    public static decimal Parse(string? input, int decimalPlaces, decimal? maximum,
        string invalidMessage, string limitMessage)
    {
        var raw = input?.Trim();
        if (string.IsNullOrEmpty(raw))
        {
            return 0;
        }

        // Chấp nhận dấu phẩy và dấu chấm đều như dấu thập phân; hai dấu cùng lúc
        // thì từ chối.
        if (raw.Contains(',') && raw.Contains('.'))
        {
            throw new ValidationException("Không dùng dấu phân cách hàng nghìn khi nhập số.");
        }
        var normalized = raw.Replace(',', '.');
        // A negative value can only come from a leading minus and is rejected. The rounding check
        // enforces decimalPlaces, so 1.234 fails when two places are allowed.
        if (!decimal.TryParse(normalized,
                System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture, out var value)
            || value < 0 || decimal.Round(value, decimalPlaces) != value
            // Từ chối "1e3", số quá dài... thay vì lặng lẽ làm tròn chữ số.
            || CanonicalDigits(normalized) != value.ToString("0." + new string('#', 28),
                System.Globalization.CultureInfo.InvariantCulture))
        {
            throw new ValidationException(invalidMessage);
        }
        // A null maximum skips the limit check entirely.
        if (maximum is { } max && value > max)
        {
            throw new ValidationException(limitMessage);
        }
        return value;
    }

    /// <summary>
    /// This runs only after TryParse has succeeded, so the text holds at most one dot and splits
    /// into one or two parts.
    /// </summary>
    private static string CanonicalDigits(string text)
    {
        // Bỏ dấu và số 0 vô nghĩa ở mỗi đầu, rồi nối lại: "014.50" và
        // "14.5" cùng là 14.5 nhưng giá trị quá 28 chữ số thật bị từ chối.
        var parts = text.TrimStart('+', '-').Split('.');
        // For example, "+007.500" gives whole "7" and frac "5", producing "7.5", which matches the
        // formatted value. ".5" gives an empty whole, which becomes "0.5".
        var whole = parts[0].TrimStart('0');
        var frac = parts.Length == 2 ? parts[1].TrimEnd('0') : "";
        return (whole.Length == 0 ? "0" : whole) + (frac.Length == 0 ? "" : "." + frac);
    }
}
