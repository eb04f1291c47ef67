/*
 * Base record holding a numeric id and an integer deletion flag.
 */
namespace CymeLio.Core.Models;

public abstract record Entity
{
    public long Id { get; set; }

    public int IsDeleted { get; set; }

    /// <summary>
    /// Any nonzero value counts as deleted.
    /// </summary>
    public bool IsActive => IsDeleted == 0;
}
