/*
 * Declares three immutable data records: a stored work support entry, a request that changes one,
 * and the result returned for such a request.
 */
namespace CymeLio.Application;

public sealed record WpfWorkSupport(
    long Id,
    long WorkerId,
    long FactoryId,
    DateOnly Date,
    long Price,
    string Note,
    int IsDone,
    long CreatedByUserId,
    DateTimeOffset CreatedDateTime);

/// <summary>
/// Id is optional and defaults to 0 when the caller leaves it out.
/// </summary>
public sealed record WpfWorkSupportMutation(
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

/// <summary>
/// Support and ReleasedBundleId are nullable, so a result can omit the entry and the bundle.
/// </summary>
public sealed record WpfWorkSupportResult(
    Guid RequestId,
    string RequestHash,
    Guid DatabaseId,
    string Scope,
    bool Accepted,
    string Message,
    WpfWorkSupport? Support,
    bool IsDeleted,
    Guid? ReleasedBundleId);
