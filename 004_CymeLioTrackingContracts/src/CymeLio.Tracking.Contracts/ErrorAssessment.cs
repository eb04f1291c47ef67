using CymeLio.Core.Models; using System; using System.Collections.Generic; using System.Linq; using System.Threading.Tasks;

namespace CymeLio.Tracking.Contracts
{
    /// <summary>Evidence-based severity and likely cause for an indexed error.</summary>
    public sealed record ErrorAssessment(string Severity, string Reason, string SuggestedCause);
}
