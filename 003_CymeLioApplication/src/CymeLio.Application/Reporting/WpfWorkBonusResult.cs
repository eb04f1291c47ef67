/*
 * Immutable outcome of a bonus request, giving acceptance, a message, the resulting bonus and
 * whether it was deleted.
 */
namespace CymeLio.Application;

public sealed record WpfWorkBonusResult(
    Guid RequestId,
    string RequestHash,
    Guid DatabaseId,
    string Scope,
    bool Accepted,
    string Message,
    WpfWorkBonus Bonus,
    bool IsDeleted,
    Guid? ReleasedBundleId);
