using CymeLio.Core.Rules;

namespace CymeLio.Core.Models;

/// <summary>
/// DepartmentCode falls back to Code when DepartmentKind gives null or an empty string.
/// </summary>
public sealed record Part : FactoryEntity
{
    public string Kind { get; set; } = "";
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public int OrderNumber { get; set; }
    public long ParentId { get; set; }

    /// <summary>Mã bộ phận không kèm xưởng: "GBNX5" ở X5 vẫn là "GBN".</summary>
    public string DepartmentCode => FactoryCatalog.DepartmentKind(Kind, Code) is { Length: > 0 } kind ? kind : Code;
}
