using CymeLio.Tracking.Contracts;

namespace CymeLio.Infrastructure.Tracking;

/// <summary>
/// One client-recorded entry in the queue.
/// </summary>
public sealed record QueuedAudit(long Sequence, ClientAuditItem Item, int Attempts)
{
    /// <summary>
    /// The entry file's own name, distinct from Sequence.
    /// </summary>
    public string FileName { get; init; } = "";
}
