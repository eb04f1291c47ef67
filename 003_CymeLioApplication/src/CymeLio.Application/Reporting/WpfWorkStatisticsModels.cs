/*
 * Immutable records of priced entries for each worker, factory and date: contributions carry a
 * Kind, and bonuses carry a note plus the creating user and time.
 */
namespace CymeLio.Application;

public sealed record WpfWorkContribution(
    long Id,
    long WorkerId,
    long FactoryId,
    DateOnly Date,
    string Kind,
    long Price,
    int IsDone);

public sealed record WpfWorkBonus(
    long Id,
    long WorkerId,
    long FactoryId,
    DateOnly Date,
    long Price,
    string Note,
    int IsDone,
    long CreatedByUserId,
    DateTimeOffset CreatedDateTime);
