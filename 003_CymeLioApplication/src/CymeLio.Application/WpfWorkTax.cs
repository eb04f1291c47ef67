/*
 * Defines three immutable records for work taxes: a mutation request, the stored tax row, and a
 * result that reports acceptance, a message and an optional tax.
 */
namespace CymeLio.Application;

/// <summary>
/// Id is optional and defaults to 0 when a caller leaves it out.
/// </summary>
public sealed record WpfWorkTaxMutation(
    Guid RequestId,
    Guid DatabaseId,
    string BundleId,
    string Scope,
    long WorkerId,
    long FactoryId,
    DateOnly Date,
    long Price,
    string Note,
    long Id = 0);

public sealed record WpfWorkTax(
    long Id,
    long WorkerId,
    long FactoryId,
    DateOnly Date,
    long Price,
    string Note,
    int IsDone,
    long CreatedByUserId,
    DateTimeOffset CreatedDateTime);

public sealed record WpfWorkTaxResult(
    Guid RequestId,
    string RequestHash,
    Guid DatabaseId,
    string Scope,
    bool Accepted,
    string Message,
    WpfWorkTax? Tax,
    bool IsDeleted,
    Guid? ReleasedBundleId);
