/*
 * Positional record pairing source and target factory ids with an effective time.
 */
namespace CymeLio.Core.Models;

public sealed record WorkerFactoryChange(long FromFactoryId, long ToFactoryId, DateTime EffectiveAt);
