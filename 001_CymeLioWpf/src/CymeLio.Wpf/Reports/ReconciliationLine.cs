namespace CymeLio.Wpf.Reports;

/// <summary>
/// Report-only line comparing produced and imported quantities.
/// </summary>
public sealed record ReconciliationLine(long Id, string Code, string Name, decimal Produced, decimal Imported, decimal Difference)
{
    /// <summary>
    /// Uses the stored Difference only; Produced and Imported are not compared here.
    /// </summary>
    public bool Matches => Difference == 0m;
}
