/*
 * Defines immutable records that carry a worker payment and its per-day details through
 * System.Text.Json serialization. The positional fields are always written, while the optional id
 * lists and component prices use ignore conditions so that absent parts drop out of the JSON.
 */
using System;
using System.Text.Json.Serialization;

namespace CymeLio.Application;

/// <summary>
/// The positional parameters form the constructor that System.Text.Json binds on deserialization;
/// the init-only properties below are set separately and stay null or zero when their JSON key is
/// missing.
/// </summary>
public sealed record WpfWorkerPayment(
    long Id,
    long WorkerId,
    long[] WorkDataIds,
    string Code,
    decimal Price,
    WpfWorkerPaymentDetails Details,
    WpfWorkerPaymentDocument WorkData,
    string Fingerprint,
    long CreatedByUserId,
    DateTimeOffset CreatedDateTime)
{
    /// <summary>
    /// A null array is left out of the output, but an empty array is still written as [].
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long[] WorkUniformIds { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long[] WorkPunishmentIds { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long[] WorkAdvanceIds { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long[] WorkTaxIds { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long[] WorkSupportIds { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long[] WorkBonusIds { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long[] WorkRewardIds { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long[] WorkContributionIds { get; init; }
    /// <summary>
    /// WhenWritingDefault drops a price equal to 0, so a zero component and an absent one both read
    /// back as 0.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public long WorkUniformPrice { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public long WorkPunishmentPrice { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public long WorkAdvancePrice { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public long WorkTaxPrice { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public long WorkSupportPrice { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public long WorkBonusPrice { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public long WorkRewardPrice { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public long SocialInsurancePrice { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public long TradeUnionPrice { get; init; }
}

/// <summary>
/// Serialized as the Details object of each WpfWorkerPayment, with the two counts and Days bound
/// through the constructor.
/// </summary>
public sealed record WpfWorkerPaymentDetails(
    int ReceiptCount,
    int LineCount,
    WpfWorkerPaymentDay[] Days);
