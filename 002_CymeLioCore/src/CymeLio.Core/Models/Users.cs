/*
 * Defines application users and their user types as Entity records. A user points to its type
 * through UserTypeId, and only type id 1 is treated as administrator.
 */
namespace CymeLio.Core.Models;

public sealed record AppUser : Entity
{
    public long UserTypeId { get; set; }
    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";
    public string FullName { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Note { get; set; } = "";
    public string Note1 { get; set; } = "";
    public string Note2 { get; set; } = "";
    public int[] DelegateIds { get; set; } = Array.Empty<int>();

    /// <summary>
    /// Not mapped to a database column, so grants live only on the in-memory record and start as an
    /// empty array.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public FactoryGrant[] FactoryGrants { get; set; } = Array.Empty<FactoryGrant>();

    public string Initials => PersonName.Initials(FullName);
    /// <summary>
    /// Any other type id, including 0 on a new record, means not admin.
    /// </summary>
    public bool IsAdmin => UserTypeId == 1;
}

public sealed record UserType : Entity
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
}
