/*
 * Imports JSON audit backups from the pending folder into the SQLite audit store, in file name
 * order. Files already recorded as imported are skipped, and each handled file is deleted. The
 * import runs only when the legacy revision has moved since the last import.
 */
using System.Text.Json;
using CymeLio.Tracking.Contracts;

namespace CymeLio.Infrastructure.Tracking;

public sealed partial class TrackingClient
{
    /// <summary>Moves the JSON backups that <see cref="SaveAuditBackup"/> wrote to pending/ (when a SQLite append failed) into the audit database.</summary>
    private async Task ImportLegacyAsync(CancellationToken cancellationToken)
    {
        long revision;
        // The revision is read before the scan and stored only at the end. If it changes
        // meanwhile, the next call scans again.
        lock (_auditHealthGate) revision = _legacyRevision;
        if (revision == _importedLegacyRevision) return;
        var directory = Path.Combine(_directory, "pending");
        if (Directory.Exists(directory))
            foreach (var file in Directory.EnumerateFiles(directory, "*.json").Order())
            {
                cancellationToken.ThrowIfCancellationRequested();
                // This "pending/" name is what WasImportedAsync checks, so a file that was
                // appended but not deleted is only deleted on a later pass.
                var source = "pending/" + Path.GetFileName(file);
                if (!await _sqlite!.WasImportedAsync(source).ConfigureAwait(false))
                {
                    var envelope = JsonSerializer.Deserialize(await File.ReadAllTextAsync(file, cancellationToken).ConfigureAwait(false),
                        TrackingJson.Default.TrackingEnvelope) ?? throw new InvalidDataException("Tệp nhật ký dự phòng trống.");
                    await _sqlite.AppendAsync(envelope, source).ConfigureAwait(false);
                }
                File.Delete(file);
            }
        _importedLegacyRevision = revision;
    }
}
