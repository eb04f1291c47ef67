/*
 * Record tying a worker id to a part id, with its creation time.
 */
namespace CymeLio.Core.Models;

public sealed record LegacyWorkerDepartmentLink : FactoryEntity
{
    public long PartId { get; set; }
    public long WorkerId { get; set; }
    public DateTime CreatedDateTime { get; set; }
}
