/*
 * Holds the display data for a cutting receipt: the machine, the serial, the workers with their
 * wages, the product lines and the totals, all as text.
 */
namespace CymeLio.Presentation.Modules;

public sealed record CuttingReceipt(
    string Machine,
    string SerialCode,
    string SerialName,
    IReadOnlyList<CuttingReceiptWorker> Workers,
    IReadOnlyList<SortingReceiptLine> Products,
    string Total,
    string Quantity)
{
    /// <summary>
    /// Joins code and name for display, e.g. "A1" and "Oak" give "A1 · Oak".
    /// </summary>
    public string Serial => SerialCode + " · " + SerialName;
}

public sealed record CuttingReceiptWorker(string Initials, string Code, string Name, string Wage);
