using CymeLio.Core.Models; using System; using System.Collections.Generic; using System.Linq; using System.Threading.Tasks;

namespace CymeLio.Tracking.Contracts
{
    /// <summary>Page of indexed error issues.</summary>
    public sealed record ErrorPage(
        ErrorIssue[] Items,
        long Total,
        int Page,
        int PageSize);
}
