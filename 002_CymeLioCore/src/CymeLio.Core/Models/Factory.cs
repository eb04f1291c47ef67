/*
 * Holds a factory's numeric id, code, name and active flag, which defaults to true.
 */
namespace CymeLio.Core.Models
{
    public sealed record Factory
    {
        public long Id { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public bool IsActived { get; set; } = true;
    }
}
