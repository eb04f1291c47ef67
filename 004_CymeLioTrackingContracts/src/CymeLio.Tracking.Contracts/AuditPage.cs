using CymeLio.Core.Models; using System; using System.Collections.Generic; using System.Linq; using System.Threading.Tasks;

namespace CymeLio.Tracking.Contracts
{
    /// <summary>Page of audit entries.</summary>
    public sealed record AuditPage(
        AuditEntry[] Items,
        long Total,
        int Page,
        int PageSize);
}
