/*
 * Renders a payroll roster from cached prepared data and writes it to disk on a pool thread. The
 * caller's permission callback is checked again before each stage, and the save aborts with
 * UnauthorizedAccessException once it returns false.
 */
using System.IO;

namespace CymeLio.Wpf.Reports;

public sealed class PayrollRosterWriter(IPreparedPayrollCache cache)
{
    readonly IPreparedPayrollCache _cache = cache;

    public Task<A5ReportDocument> SaveAsync(
        PayrollSelection selection,
        string path,
        Func<bool> allowed,
        CancellationToken ct)
    {
        return Task.Run(async () =>
        {
            EnsureAllowed();
            var report = A5Reports.PayrollRoster(await _cache.ReadPreparedAsync(selection, ct));

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            // A unique sibling temp file, e.g. report.pdf.<32 hex digits>.tmp, keeps the target
            // untouched until commit.
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                EnsureAllowed();
                ct.ThrowIfCancellationRequested();
                report.Save(temporary);
                // Reopens the file exclusively and flushes it through to disk so the data is
                // durable before the commit step.
                using (var output = new FileStream(
                    temporary,
                    FileMode.Open,
                    FileAccess.ReadWrite,
                    FileShare.None))
                    output.Flush(true);

                EnsureAllowed();
                ct.ThrowIfCancellationRequested();
                await PayrollFile.CommitAsync(temporary, path, ct, true, EnsureAllowed);
                return report;
            }
            finally
            {
                // Runs on every exit and deletes the temp file whenever it still exists, such as
                // after a failed save or commit.
                if (File.Exists(temporary))
                    File.Delete(temporary);
            }

            void EnsureAllowed()
            {
                if (!allowed())
                    throw new UnauthorizedAccessException("Quyền in đã thay đổi.");
            }
        }, ct);
    }
}
