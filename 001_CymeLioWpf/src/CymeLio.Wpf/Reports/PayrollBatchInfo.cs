/*
 * Describes one payroll batch run: its scope, month, filters, selected workers, output file and
 * how many workers have finished.
 */
namespace CymeLio.Wpf.Reports;

public sealed record PayrollBatchInfo(
    Guid Id,
    string Scope,
    PayrollMonth Month,
    string? Search,
    long? PartId,
    string BundleId,
    string Fingerprint,
    long[] WorkerIds,
    string OutputPath,
    int CompletedWorkers)
{
    public PayrollPrintLayout PrintLayout { get; init; }

    public long? WorkerId { get; init; }
}
