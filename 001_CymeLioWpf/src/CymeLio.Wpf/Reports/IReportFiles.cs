/*
 * Declares the payloads and the interface for saving payroll, roster, import and reconciliation
 * reports as files and opening them. PayrollCalculation carries a request id, bundle, scope,
 * fingerprint, receipt ids, a PDF hash and work id arrays by category. PayrollAcknowledgement
 * repeats those ids without scope, fingerprint or printed workers. The OpenAsync overloads chain
 * downward to the single-path version.
 */
using CymeLio.Core.Navigation;

namespace CymeLio.Wpf.Reports;

public sealed record PayrollCalculation(
    Guid RequestId,
    string BundleId,
    string Scope,
    string Fingerprint,
    long[] ReceiptIds,
    string PdfSha256)
{
    /// <summary>
    /// These init-only arrays stay null unless set in an initializer.
    /// </summary>
    public long[] WorkUniformIds { get; init; }

    public long[] WorkPunishmentIds { get; init; }

    public long[] WorkAdvanceIds { get; init; }

    public long[] WorkTaxIds { get; init; }

    public long[] WorkSupportIds { get; init; }

    public long[] WorkBonusIds { get; init; }

    public long[] WorkRewardIds { get; init; }

    public long[] WorkContributionIds { get; init; }

    public long[] PrintedWorkerIds { get; init; }

    /// <summary>
    /// PartId alone is settable after construction; every other property is positional or
    /// init-only.
    /// </summary>
    public long? PartId { get; set; }
}

public sealed record PayrollAcknowledgement(
    Guid RequestId,
    string BundleId,
    long[] ReceiptIds,
    string PdfSha256)
{
    public long[] WorkUniformIds { get; init; }

    public long[] WorkPunishmentIds { get; init; }

    public long[] WorkAdvanceIds { get; init; }

    public long[] WorkTaxIds { get; init; }

    public long[] WorkSupportIds { get; init; }

    public long[] WorkBonusIds { get; init; }

    public long[] WorkRewardIds { get; init; }

    public long[] WorkContributionIds { get; init; }
}

/// <summary>Managed PDF file operations and preview, print, or save distribution.</summary>
public interface IReportFiles
{
    Task<PayrollPrintJob> SavePayrollAsync(PayrollSelection selection, CancellationToken cancellationToken);

    Task<string> SavePayrollRosterAsync(PayrollSelection selection, CancellationToken cancellationToken);
    Task<string> SaveImportAsync(ImportReport report, CancellationToken cancellationToken);
    Task<string> SaveReconciliationAsync(ReconciliationReport report, CancellationToken cancellationToken);
    Task OpenAsync(string path);
    /// <summary>
    /// This default never calls allowed and drops title, so implementers overriding only
    /// OpenAsync(string) open files without that predicate.
    /// </summary>
    Task OpenAsync(string path, Func<bool> allowed, string title) => OpenAsync(path);
    Task OpenAsync(string path, Func<bool> allowed, string title, ReportPrintScope scope)
        => OpenAsync(path, allowed, title);
}

/// <summary>
/// TargetId is 0 when omitted.
/// </summary>
public sealed record ReportPrintScope(MenuId Menu, long FactoryId, long TargetId = 0);
