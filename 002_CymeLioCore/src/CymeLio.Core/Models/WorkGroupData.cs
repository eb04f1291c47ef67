using System.Text.Json.Serialization;

namespace CymeLio.Core.Models
{
    public sealed record WorkGroupData : FactoryEntity
    {
        public long WorkerGroupId { get; set; }
        public long[] WorkerIds { get; set; } = [];
        public decimal TotalPrice { get; set; }
        public string Note { get; set; } = "";
        public string Description { get; set; } = "";
        public int Done { get; set; }
        public long CreatedByUserId { get; set; }
        public DateTime CreatedDateTime { get; set; }
        /// <summary>
        /// When Date is null it is left out of JSON, and AttendanceDate falls back to
        /// CreatedDateTime's date part as stored, with no time zone conversion.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public DateOnly? Date { get; set; }

        /// <summary>
        /// Ngày chấm công nghiệp vụ: trường <see cref="Date"/> nếu có, ngược lại ngày từ <see cref="CreatedDateTime"/>.
        /// </summary>
        public DateOnly AttendanceDate() => Date ?? DateOnly.FromDateTime(CreatedDateTime);
    }
}
