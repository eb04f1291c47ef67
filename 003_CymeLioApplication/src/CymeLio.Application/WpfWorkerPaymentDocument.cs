/*
 * Holds one worker's payroll for a single year and month, tagged with a schema version, along with
 * the report parts and receipts that go with it. It carries the same optional work sections as the
 * full payroll record, minus the receipt-time map. Each section is init-only and left out of the
 * JSON when null.
 */
using System.Text.Json.Serialization;

namespace CymeLio.Application;

/// <summary>
/// Mô tả payload WPF lưu riêng từng người, không gồm thông tin đăng nhập.
/// </summary>
public sealed record WpfWorkerPaymentDocument(
    int SchemaVersion,
    int Year,
    int Month,
    WpfPayrollWorker Worker,
    WpfReportPart[] Parts,
    WpfPayrollReceipt[] Receipts)
{
    /// <summary>
    /// Only null suppresses a section; an empty array is still written as [].
    /// </summary>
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
