/*
 * Pairs one factory id with a list of permission ids, which is empty by default.
 */
namespace CymeLio.Core.Models
{
    public sealed record FactoryGrant
    {
        public long FactoryId { get; set; }
        public int[] PermissionIds { get; set; } = Array.Empty<int>();
    }
}
