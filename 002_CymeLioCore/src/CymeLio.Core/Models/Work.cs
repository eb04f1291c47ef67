/*
 * Record tied to a part, carrying code, name, unit, a decimal price, a lock flag and an ordering
 * number.
 */
namespace CymeLio.Core.Models
{
    public sealed record Work : FactoryEntity
    {
        public long PartId { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string Unit { get; set; } = "";
        public bool Locked { get; set; }
        /// <summary>
        /// Nullable id; null means no id is set.
        /// </summary>
        public long? ReplacedById { get; set; }
        public decimal Price { get; set; }
        public int OrderNumber { get; set; }
    }
}
