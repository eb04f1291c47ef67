using CymeLio.Core.Models; using System; using System.Collections.Generic; using System.Linq; using System.Threading.Tasks;

namespace CymeLio.Tracking.Contracts
{
    /// <summary>Mutable error-resolution intent.</summary>
    public sealed record ErrorUpdate(string Status, string Resolution, string? Severity = null, string? RootCause = null, string? FixedVersion = null);
}
