namespace CymeLio.Wpf.Services;

/// <summary>
/// Publishes written candidate files over their destinations as one step. A replaced destination is kept
/// aside until every file is in place; when a move or the owner check fails, the files already published
/// go back to their candidates and the kept destinations are restored.
/// </summary>
public static class LocalFileTransaction
{
    public sealed record Result(bool DestinationChanged);

    public static Task<Result> CommitAsync(IReadOnlyList<(string Candidate, string Destination)> files,
        CancellationToken cancellationToken, bool overwrite = true, Action? checkOwner = null) => Task.Run(() =>
    {
        var done = new List<(string Candidate, string Destination, string? Backup)>();
        try
        {
            foreach (var (candidate, destination) in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                checkOwner?.Invoke();
                var exists = File.Exists(destination);
                // Without overwrite an existing destination was written by someone else: keep it.
                if (exists && !overwrite)
                {
                    RollBack(done);
                    return new Result(true);
                }
                var backup = exists ? destination + ".rollback" : null;
                if (backup is null) File.Move(candidate, destination);
                else File.Replace(candidate, destination, backup);
                done.Add((candidate, destination, backup));
            }
            foreach (var (_, _, backup) in done)
                if (backup is not null) File.Delete(backup);
            return new Result(false);
        }
        catch
        {
            RollBack(done);
            throw;
        }
    }, cancellationToken);

    static void RollBack(List<(string Candidate, string Destination, string? Backup)> done)
    {
        for (var i = done.Count - 1; i >= 0; i--)
        {
            var (candidate, destination, backup) = done[i];
            File.Move(destination, candidate, true);
            if (backup is not null) File.Move(backup, destination);
        }
    }
}
