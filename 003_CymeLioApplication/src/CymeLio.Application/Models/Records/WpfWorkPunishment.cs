/*
 * Immutable positional record for one punishment entry against a worker and factory, with a price,
 * a note, an int done flag and creator audit fields.
 */
namespace CymeLio.Application;

public sealed record WpfWorkPunishment(
    long Id,
    long WorkerId,
    long FactoryId,
    DateOnly Date,
    long Price,
    string Note,
    int IsDone,
    long CreatedByUserId,
    DateTimeOffset CreatedDateTime);
