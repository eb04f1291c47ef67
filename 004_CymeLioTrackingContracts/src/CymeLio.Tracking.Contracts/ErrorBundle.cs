using CymeLio.Core.Models; using System; using System.Collections.Generic; using System.Linq; using System.Threading.Tasks;

namespace CymeLio.Tracking.Contracts
{
    /// <summary>Grouped error plus its recent actions (single round trip for UI).</summary>
    public sealed record ErrorBundle(
        ErrorIssue Error,
        AuditEntry[] Actions,
        string Instructions,
        string Status = "New",
        string Resolution = "",
        string Severity = "Medium",
        string Assessment = "",
        string SuggestedCause = "",
        string RootCause = "",
        string FixedVersion = "",
        DateTime? ResolvedAt = null,
        string SeveritySource = "Automatic");
}
