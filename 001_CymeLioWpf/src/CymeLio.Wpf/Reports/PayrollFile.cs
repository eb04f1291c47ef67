/*
 * Rejects candidate files larger than 5 MB, commits the candidate through a local file
 * transaction, and throws FileChangedException when that commit reports the destination changed.
 */
namespace CymeLio.Wpf.Reports;

using System.IO;

internal static class PayrollFile
{
    internal static async Task CommitAsync(string candidate, string destination, CancellationToken ct, bool overwrite = true, Action? checkOwner = null)
    {
        if (new FileInfo(candidate).Length > 5 * 1024 * 1024) throw new InvalidDataException("File lương vượt giới hạn an toàn 5 MB.");
        if ((await Services.LocalFileTransaction.CommitAsync([(candidate, destination)], ct, overwrite, checkOwner)).DestinationChanged) throw new FileChangedException();
    }
}
