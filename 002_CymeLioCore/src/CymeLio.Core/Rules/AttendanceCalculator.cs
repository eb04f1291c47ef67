/*
 * Validates a worker group's quantity lines and prices them. The total wage is the sum of quantity
 * times unit price, passed through WageAmounts.WholeDong, and is split evenly across the people.
 * Each line also gets its own unit price divided per person. Every rejected input becomes a
 * ValidationException.
 */
using CymeLio.Core.Models;

namespace CymeLio.Core.Rules;

public sealed record QuantityLine(long WorkId, decimal Number, decimal UnitPrice);

public sealed record CostCalculation(decimal Quantity, decimal Total, decimal[] Shares, decimal[] UnitPrices);

public static class AttendanceCalculator
{
    public static CostCalculation Calculate(IReadOnlyList<QuantityLine> lines, int people)
    {
        if (people < 1)
        {
            throw new ValidationException("Chưa chọn công nhân đang làm.");
        }
        if (lines.Count == 0 || lines.All(line => line.Number == 0))
        {
            throw new ValidationException("Cần nhập ít nhất một số lượng lớn hơn 0.");
        }
        // The rounding comparison caps quantities at two decimal places, so 1.234 is rejected
        // while 1.23 passes.
        if (lines.Any(line => line.Number < 0 || decimal.Round(line.Number, 2) != line.Number))
        {
            throw new ValidationException("Số lượng phải không âm và có tối đa 2 chữ số thập phân.");
        }
        if (lines.Any(line => line.UnitPrice <= 0))
        {
            throw new ValidationException("Cần cập nhật đơn giá sản phẩm trước khi chấm công.");
        }
        decimal total, quantity;
        // Decimal arithmetic throws OverflowException rather than wrapping, so an oversized
        // product or sum surfaces as the same over-limit error as the explicit cap below.
        try
        {
            total = WageAmounts.WholeDong(lines.Sum(line => line.Number * line.UnitPrice));
            quantity = lines.Sum(line => line.Number);
        }
        catch (OverflowException)
        {
            throw new ValidationException("Tổng tiền vượt giới hạn.");
        }
        if (total > 9_999_999_999_999_999m)
        {
            throw new ValidationException("Tổng tiền vượt giới hạn.");
        }
        // The remainder goes to the first share. For example, total 100 with 3 people gives
        // baseShare 33 and extraDong 1, so the shares are 34, 33 and 33.
        var baseShare = decimal.Floor(total / people);
        var extraDong = (int)(total - baseShare * people);
        return new CostCalculation(
            quantity,
            total,
            Enumerable.Range(0, people).Select(index => baseShare + (index == 0 ? extraDong : 0)).ToArray(),
            lines.Select(line => WageAmounts.WholeDong(line.UnitPrice / people)).ToArray());
    }
}
