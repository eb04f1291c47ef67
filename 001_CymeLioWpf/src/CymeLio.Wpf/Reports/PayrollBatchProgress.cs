/*
 * A snapshot of batch progress: workers done out of the total, plus paused and completed flags.
 */
namespace CymeLio.Wpf.Reports;

public sealed record PayrollBatchProgress(
    int CompletedWorkers,
    int TotalWorkers,
    bool Paused,
    bool Completed);
