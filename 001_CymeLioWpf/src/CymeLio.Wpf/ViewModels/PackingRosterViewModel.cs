/*
 * Pairs a worker string with an included flag, compared by value.
 */
namespace CymeLio.Wpf.ViewModels;

public sealed record PackingRosterChange(bool Included, string Worker);
