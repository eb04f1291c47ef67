/*
 * Immutable review rows and share lines with value equality.
 */
namespace CymeLio.Wpf.ViewModels;

public sealed record EntryReviewRow(int Ordinal, string Product, string Quantity, string Price, string Amount)
{
    /// <summary>
    /// Empty unless set by an initializer.
    /// </summary>
    public string Code { get; init; } = "";
}

public sealed record EntryShare(int Ordinal, string Name, string Code, string Amount);
