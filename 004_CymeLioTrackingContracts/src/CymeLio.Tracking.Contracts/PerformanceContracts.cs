/*
 * Builds grouping keys, slow-sample limits and verdicts for data-load timings, and declares the
 * records exchanged with the tracking service. Key hashes a timing's identity fields so comparable
 * samples share one bucket. Threshold turns a stage budget and baseline percentiles into a limit.
 * Evaluate weighs the slow and failed counts against policy minimums to decide abnormal, healthy
 * or undecided, with notes formatted through Ms.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using CymeLio.Core.Models;

namespace CymeLio.Tracking.Contracts;

/// <summary>
/// Abnormal and Healthy are both false when samples are too few or when slow and failed samples do
/// not meet the abnormal rule.
/// </summary>
public sealed record PerformanceDecision(bool Abnormal, bool Healthy, string Note);

public static class PerformanceRules
{
    private static readonly CultureInfo Vi = CultureInfo.GetCultureInfo("vi-VN");

    public static string SizeBand(int? count) =>
        count is null ? "Unknown" : count <= 100 ? "0-100" : count <= 1000 ? "101-1000" : count <= 10000 ? "1001-10000" : "10000+";

    /// <summary>
    /// Fields are joined with U+001F so adjacent values cannot run together, and the factory and
    /// database scope is appended only when one of them is set, so unscoped timings keep the key
    /// they would otherwise have.
    /// </summary>
    public static string Key(DataLoadTiming t)
    {
        var seed = string.Join('\u001F', t.Operation, t.Stage, t.Application, t.Device.Version,
            t.Device.DeviceId, t.OriginApplication, SizeBand(t.RecordCount));
        var scope = t.FactoryId is null && t.SourceDatabaseId is null
            ? ""
            : $"\u001F{t.FactoryId}\u001F{t.SourceDatabaseId}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(seed + scope)));
    }

    public static double Threshold(string stage, long baselineCount, double? p50, double? p95, PerformancePolicy p)
    {
        var budget = p.Budget(stage);
        // Without enough baseline samples or without either percentile, the plain stage budget is
        // the limit.
        if (baselineCount < p.MinimumBaselineSamples || p50 is null || p95 is null) return budget;
        var residual = stage switch
        {
            "Client.Local" => 50, "Client.View" => 200, "Client.Http" => 500, _ => 100
        };
        // For Client.Http with p95 400, multiplier 1.5 and p50 300, max(500, max(600, 800)) = 800,
        // which is then capped by the budget, so the limit never exceeds the budget.
        return Math.Min(budget, Math.Max(residual, Math.Max(p95.Value * p.BaselineMultiplier, p50.Value + residual)));
    }

    public static PerformanceDecision Evaluate(
        long total,
        long excluded,
        long slow,
        long failures,
        double threshold,
        PerformancePolicy policy)
    {
        var comparable = total - excluded;
        if (comparable < policy.MinimumSamples)
        {
            return new(false, false, $"Chưa đủ mẫu: {comparable}/{policy.MinimumSamples}. Chưa kết luận độ ổn định.");
        }

        var abnormal = slow + failures;
        // Both an absolute floor and a ratio must hold: 4 abnormal out of 20 comparable gives 0.2.
        if (abnormal >= policy.MinimumAbnormal && (double)abnormal / comparable >= policy.AbnormalRatio)
        {
            return new(true, false, $"Cần rà soát: {slow}/{comparable} lần chậm hơn {Ms(threshold)} ms; {failures}/{comparable} lần thất bại. Đối chiếu client, server và dữ liệu trước khi kết luận nguyên nhân.");
        }

        var healthy = slow == 0 && failures == 0;
        var speedNote = $"{comparable} mẫu; {slow} lần chậm, {failures} lần thất bại. ";
        return new(false, healthy, speedNote + (healthy
            ? "Chưa thấy bất thường trong cửa sổ đo này."
            : "Chưa đạt điều kiện bất thường lặp lại; tiếp tục theo dõi."));
    }

    public static string Ms(double value) => value.ToString("N0", Vi);
    public static string StageLabel(string stage) => stage switch
    {
        "Client.Local" => "Đọc dữ liệu cục bộ",
        "Client.View" => "Chuẩn bị màn hình",
        "Client.Http" => "Client chờ API",
        _ => "Server xử lý"
    };
    public static string OperationLabel(string operation) => operation switch
    {
        "workers.list" => "Danh sách công nhân",
        "workers.detail" => "Chi tiết công nhân",
        "attendance.history" => "Lịch sử chấm công",
        "catalog.works.load" => "Sản phẩm chấm công",
        _ => operation
    };
}

public sealed record TrackingBatch(
    AuditEntry[] Events,
    ErrorIssue[] Errors,
    DataLoadTiming[]? Timings = null,
    DeliveryContext? Delivery = null);

public sealed record TrackingReceipt(int Accepted, int ProtocolVersion = 1, string? RequestId = null)
{
    public Guid[] WorkerAuditEventIds { get; init; }
}

public sealed record Employee(
    long UserId,
    string UserName,
    string Application,
    string DeviceId,
    string AccountName = "");
