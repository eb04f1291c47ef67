/*
 * Record deriving from FactoryEntity that pairs an optional part link, creation time and lot date
 * with note, code and name strings defaulting to empty.
 */
using System.Text.Json.Serialization;

namespace CymeLio.Core.Models
{
    public sealed record Serial : FactoryEntity
    {
        /// <summary>
        /// When null, System.Text.Json leaves this property out of the output entirely; the other
        /// two nullable properties behave the same way.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public long? PartId { get; set; }
        public string Note { get; set; } = "";
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public DateTimeOffset? CreatedDateTime { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public DateOnly? ProductionLotDate { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
    }
}
