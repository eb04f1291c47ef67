/*
 * One line of a work record, tied to its parent by WorkDataId, holding a work item with its
 * quantity and price. Unmapped snapshot fields carry the work's code, name and unit.
 */
namespace CymeLio.Core.Models;

public sealed record WorkDataDetail : FactoryEntity
{
    public long WorkDataId { get; set; }
    public long WorkId { get; set; }
    public decimal Number { get; set; }
    public decimal Price { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public string WorkCodeSnapshot { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public decimal? ProductionPrice { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public string WorkNameSnapshot { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public string WorkUnitSnapshot { get; set; }

    /// <summary>
    /// A blank or whitespace-only snapshot counts as missing. With no snapshot and a null work,
    /// WorkId 42 yields "Sản phẩm #42".
    /// </summary>
    public string ProductName(Work current) =>
        string.IsNullOrWhiteSpace(WorkNameSnapshot)
            ? current?.Name ?? "Sản phẩm #" + WorkId
            : WorkNameSnapshot;
}
