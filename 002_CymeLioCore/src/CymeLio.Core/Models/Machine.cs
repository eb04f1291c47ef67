/*
 * Record that links to a part through PartId, with code and name defaulting to empty strings.
 */
namespace CymeLio.Core.Models
{
    public sealed record Machine : FactoryEntity
    {
        public long PartId { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
    }
}
