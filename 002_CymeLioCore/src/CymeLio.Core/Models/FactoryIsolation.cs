/*
 * Base record that gives entities a factory id, defaulting to 1.
 */
namespace CymeLio.Core.Models;

public abstract record FactoryEntity : Entity
{
    public long FactoryId { get; set; } = 1;
}
