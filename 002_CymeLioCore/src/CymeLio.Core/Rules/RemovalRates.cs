/*
 * Picks the two priced products that pay day or night removal at factory 1 and splits quantities
 * between them. For builds the rates and switches to support product codes when a worker based in
 * another part is assigned to this part as a sub-part. PriceLines then pays the first 240 units at
 * the first rate and the rest at the excess rate.
 */
using CymeLio.Core.Models;

namespace CymeLio.Core.Rules;

public sealed record RemovalRates(bool HasSupport, Work First, Work Excess)
{
    public const decimal Threshold = 240m;
    public decimal FirstRate => First.Price;
    public decimal ExcessRate => Excess.Price;

    public static RemovalRates? For(Part part, IEnumerable<Worker> eligibleWorkers, IEnumerable<Work> products)
    {
        // Other factories and departments get null, meaning no removal rates apply.
        if (!(part.FactoryId == 1 && part.DepartmentCode is "GBN" or "GBD")) return null;

        var hasSupport = eligibleWorkers.Any(w => w.PartId != part.Id && w.SubPartId == part.Id);
        // Example: GBN with support needs GBNHT240X1 and GBNHT241X1; without support it needs
        // GBN240X1 and GBN241X1.
        var prefix = part.DepartmentCode + (hasSupport ? "HT" : "");
        return new RemovalRates(
            hasSupport,
            Need("240X1"),
            Need("241X1"));

        Work Need(string suffix)
        {
            var code = prefix + suffix;
            var item = products.SingleOrDefault(w => w.FactoryId == part.FactoryId && w.PartId == part.Id && w.IsActive &&
                string.Equals(w.Code, code, StringComparison.OrdinalIgnoreCase));
            // A missing or inactive product, or one priced at zero or less, throws
            // ValidationException. Two matches make SingleOrDefault throw.
            return item is not null && item.Price > 0m ? item : throw new ValidationException($"Kiểm tra sản phẩm {code}: cần đang sử dụng và có đơn giá lớn hơn 0.");
        }
    }

    public IEnumerable<QuantityLine> PriceLines(IEnumerable<QuantityLine> lines)
    {
        // The 240 allowance is shared across all lines of one call, in order. Example: lines of
        // 200 and 100 give 200 at the first rate, then 40 at the first rate and 60 at the excess
        // rate.
        var remaining = Threshold;
        foreach (var line in lines)
        {
            var first = Math.Min(remaining, line.Number);
            if (first > 0) yield return line with { WorkId = First.Id, Number = first, UnitPrice = FirstRate };
            if (line.Number > first)
                yield return line with { WorkId = Excess.Id, Number = line.Number - first, UnitPrice = ExcessRate };
            remaining -= first;
        }
    }
}
