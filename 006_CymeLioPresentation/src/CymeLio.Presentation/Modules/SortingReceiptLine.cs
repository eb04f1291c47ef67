/*
 * Holds one receipt line's code, name, quantity and unit price, and turns each into display text
 * through shared formatting helpers.
 */
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;

namespace CymeLio.Presentation.Modules;

public sealed record SortingReceiptLine(
    int Index,
    string Code,
    string Name,
    decimal Number,
    decimal Price)
{
    public string DisplayCode => StandardSortingProductChoice.FormatCode(Code);
    public string PriceText => Display.Rate(Price);
    public string QuantityText => Display.Quantity(Number);
    /// <summary>
    /// Recomputed on every read as quantity times unit price, e.g. 2 × 1.50 gives 3.00 before
    /// formatting; no total is stored.
    /// </summary>
    public string Amount => Display.Money(Number * Price);
}
