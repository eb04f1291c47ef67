/*
 * Holds a worker record within a factory, with personal, identity and insurance fields. It also
 * holds the rules for which departments the worker belongs to: a main part and an optional support
 * part. WorkerFactoryMembership pairs a worker id with the FactoryEntity base.
 */
namespace CymeLio.Core.Models;

public sealed record Worker : FactoryEntity
{
    public string Code { get; set; } = "";
    public string FullName { get; set; } = "";
    public string Name { get; set; } = "";
    public long PartId { get; set; }
    public long SubPartId { get; set; }
    public int Sex { get; set; }
    public string? Gender { get; set; }
    public DateOnly? Birthday { get; set; }
    public DateOnly? StartDate { get; set; }
    public string Phone1 { get; set; } = "";
    public string Phone2 { get; set; } = "";
    public string Address { get; set; } = "";
    public string Ethnicity { get; set; } = "";
    public string Nationality { get; set; } = "";
    public string IdentityCardNumber { get; set; } = "";
    public DateTime? IdentityCardIssueDate { get; set; }
    public string IdentityCardIssuePlace { get; set; } = "";
    public long? SocialInsuranceAmount { get; set; }
    public long? TradeUnionAmount { get; set; }
    public string Note { get; set; } = "";
    public string Note1 { get; set; } = "";
    public string Note2 { get; set; } = "";
    public string Note3 { get; set; } = "";
    public string Note4 { get; set; } = "";
    public string Note5 { get; set; } = "";
    public DateTime CreatedDateTime { get; set; }
    public DateTime? UpdatedDateTime { get; set; }
    public DateTime? DeletedDateTime { get; set; }

    public string Initials => PersonName.Initials(FullName);

    /// <summary>Bộ phận chính hoặc bộ phận hỗ trợ.</summary>
    public bool WorksIn(long partId) => partId > 0 && (PartId == partId || SubPartId == partId);

    /// <summary>
    /// Lists PartId then SubPartId, dropping a zero or repeated support part. For example, Part 5
    /// with Sub 7 gives [5, 7], Part 5 with Sub 5 gives [5], and Part 0 with Sub 0 gives []. Part 0
    /// with Sub 7 still gives [0, 7].
    /// </summary>
    public long[] DepartmentIds() =>
        SubPartId > 0 && SubPartId != PartId ? [PartId, SubPartId] : PartId > 0 ? [PartId] : [];
}

public sealed record WorkerFactoryMembership : FactoryEntity
{
    public long WorkerId { get; set; }
}
