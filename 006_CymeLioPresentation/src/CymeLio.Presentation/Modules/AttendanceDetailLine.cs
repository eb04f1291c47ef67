/*
 * Holds one indexed line of an attendance detail, with read-only text properties that pass its
 * values through Display for showing.
 */
namespace CymeLio.Presentation.Modules;

public sealed record AttendanceDetailLine(
    int Index,
    string Product,
    decimal Quantity,
    decimal Price,
    decimal Amount)
{
    public long Id { get; init; }
    public long WorkId { get; init; }
    public string IdText => Display.RecordId(Id);
    /// <summary>
    /// Built from WorkId rather than Id, and recomputed on every read.
    /// </summary>
    public string ProductIdText => $"ID sản phẩm: {Display.Identifier(WorkId)}";
    public string QuantityText => Display.Quantity(Quantity);
    public string PriceText => Display.Rate(Price);
    public string AmountText => Display.Money(Amount);
}
