using System.Text.Json.Serialization;

namespace CymeLio.Application;

/// <summary>
/// Compact (Id, Date) row identifying a receipt together with the date it
/// is currently known to be on.
/// </summary>
public sealed record AttendanceDateRow(long Id, DateOnly Date);

/// <summary>
/// One date change: move the receipts listed in <see cref="ExpectedReceipts"/>
/// (each with its last known date) to <see cref="Date"/>, optionally checking
/// the group's current date against <see cref="ExpectedGroupDate"/>.
/// </summary>
public sealed record AttendanceDateChange(
    [property: JsonPropertyName("date")] DateOnly Date,
    [property: JsonPropertyName("expectedReceipts")] AttendanceDateRow[] ExpectedReceipts,
    [property: JsonPropertyName("expectedGroupDate")] DateOnly? ExpectedGroupDate = null);

/// <summary>
/// Result of one <see cref="AttendanceDateChange"/>.
/// </summary>
public sealed record AttendanceDateResult(
    [property: JsonPropertyName("date")] DateOnly Date,
    [property: JsonPropertyName("receiptIds")] long[] ReceiptIds,
    [property: JsonPropertyName("groupId")] long GroupId);
