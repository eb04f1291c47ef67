namespace CymeLio.Wpf.Reports;

/// <summary>
/// The plant codes of the receipts in a report's scope. The distinct codes are joined in ordinal
/// order: "X1, X5", never a duplicate "X1, X1, X5". A report with no receipts shows "—". Ordinal,
/// so that the printed order does not depend on the culture.
/// </summary>
public static class PayrollFactoryCodes
{
    public static string Format(IEnumerable<PayrollReceipt> receipts)
    {
        string[] codes = receipts.Select(r => r.FactoryCode)
            .Distinct()
            .Order(System.StringComparer.Ordinal)
            .ToArray();
        return codes.Length == 0 ? "—" : string.Join(", ", codes);
    }
}
