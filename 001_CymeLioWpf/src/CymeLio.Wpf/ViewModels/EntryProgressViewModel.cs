/*
 * Holds one numbered step label, flagging whether it is current.
 */
using System.Text.Json;

namespace CymeLio.Wpf.ViewModels;

public sealed record EntryProgress(int Number, string Label, bool Current);
