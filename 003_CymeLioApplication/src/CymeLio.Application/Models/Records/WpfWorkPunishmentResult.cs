/*
 * Immutable record reporting the outcome of a punishment request: its identity and hash,
 * acceptance and message, and a nullable punishment and released bundle id.
 */
namespace CymeLio.Application;

public sealed record WpfWorkPunishmentResult(
    Guid RequestId,
    string RequestHash,
    Guid DatabaseId,
    string Scope,
    bool Accepted,
    string Message,
    WpfWorkPunishment? Punishment,
    bool IsDeleted,
    Guid? ReleasedBundleId);
