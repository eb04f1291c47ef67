/*
 * Holds a month's payroll snapshot. The year, month, load time and the worker, report-part and
 * receipt arrays are required constructor values. The remaining sections are optional, set only
 * through object initializers, and left out of the JSON output whenever they are null.
 */
using System.Text.Json.Serialization;

namespace CymeLio.Application;

/// <summary>
/// Mô tả bảng lương tổng hợp đã được chuẩn bị sẵn cho frontend WPF.
/// </summary>
public sealed record WpfPayrollData(
    int Year,
    int Month,
    DateTimeOffset LoadedAt,
    WpfPayrollWorker[] Workers,
    WpfReportPart[] Parts,
    WpfPayrollReceipt[] Receipts)
{
    /// <summary>
    /// A null map leaves the property out of the JSON entirely, while an empty map is still written
    /// as an empty object. Reading JSON that lacks the property yields null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<long, DateTimeOffset>? ReceiptCreatedAt { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public WpfWorkUniform[]? WorkUniforms { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public WpfWorkPunishment[]? WorkPunishments { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public WpfWorkAdvance[]? WorkAdvances { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public WpfWorkTax[]? WorkTaxes { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public WpfWorkSupport[]? WorkSupports { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public WpfWorkBonus[]? WorkBonuses { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public WpfWorkReward[]? WorkRewards { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public WpfWorkContribution[]? WorkContributions { get; init; }
}
