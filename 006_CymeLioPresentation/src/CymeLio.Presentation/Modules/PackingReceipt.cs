/*
 * Immutable receipt data for a packed group: identifying text, a member list with payment flags,
 * product lines, and total and quantity already kept as strings.
 */
namespace CymeLio.Presentation.Modules;

/// <summary>
/// Record equality compares the two lists by reference, so receipts holding equal but separate
/// lists are not equal.
/// </summary>
public sealed record PackingReceipt(
    string GroupName,
    string GroupCode,
    string MachineName,
    string SerialCode,
    string MemberSummary,
    IReadOnlyList<PackingReceiptWorker> Members,
    IReadOnlyList<SortingReceiptLine> Products,
    string Total,
    string Quantity);

public sealed record PackingReceiptWorker(string Initials, string Code, string Name, string Status, bool IsPaid);
