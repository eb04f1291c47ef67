/*
 * Declares an immutable label and value pair with value-based equality.
 */
namespace CymeLio.Wpf.ViewModels;

public sealed record EntryContextField(string Label, string Value);
