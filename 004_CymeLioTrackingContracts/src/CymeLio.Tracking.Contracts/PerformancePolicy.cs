namespace CymeLio.Tracking.Contracts;

/// <summary>Ngưỡng cấu hình cho độ ổn định hiệu năng; ngưỡng tuyệt đối là của bài toán vận hành, không giả thuyết.</summary>
public sealed class PerformancePolicy
{
    public int WindowMinutes { get; set; } = 15;
    public int BaselineDays { get; set; } = 7;
    public int MinimumSamples { get; set; } = 5;
    public int MinimumBaselineSamples { get; set; } = 20;
    public int MinimumAbnormal { get; set; } = 3;
    public double AbnormalRatio { get; set; } = .3;
    public double BaselineMultiplier { get; set; } = 3.0;
    public int CooldownMinutes { get; set; } = 30;
    public double LocalBudgetMs { get; set; } = 250;
    public double ViewBudgetMs { get; set; } = 1000;
    public double HttpBudgetMs { get; set; } = 2000;
    public double ServerBudgetMs { get; set; } = 1000;
    /// <summary>
    /// Stage names must match exactly, case included. Any other value, null too, falls to
    /// ServerBudgetMs, so a misspelled client stage quietly gets the server budget instead of an
    /// error.
    /// </summary>
    public double Budget(string stage) => stage switch
    {
        "Client.Local" => LocalBudgetMs,
        "Client.View" => ViewBudgetMs,
        "Client.Http" => HttpBudgetMs,
        _ => ServerBudgetMs
    };
}

public sealed record PerformanceSummary(long Samples, long Groups, long Failures, long ActiveAlerts);
