/*
 * Immutable request data for one worker's bonus price and note, tied to a factory and a date.
 */
namespace CymeLio.Application;

public sealed record WpfWorkBonusMutation(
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
