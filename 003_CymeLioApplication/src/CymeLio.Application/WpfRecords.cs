/*
 * Immutable records for work uniform entries: the stored row, a mutation request tagged with
 * request, database and bundle identifiers, and the result of applying it.
 */
namespace CymeLio.Application;

public sealed record WpfWorkUniform(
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
/// Id is last and defaults to 0, so positional construction may leave it out.
/// </summary>
public sealed record WpfWorkUniformMutation(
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

public sealed record WpfWorkUniformResult(
    Guid RequestId, string RequestHash, Guid DatabaseId, string Scope,
    bool Accepted, string Message, WpfWorkUniform Uniform,
    bool IsDeleted, Guid? ReleasedBundleId);
