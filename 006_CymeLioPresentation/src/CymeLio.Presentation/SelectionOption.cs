namespace CymeLio.Presentation;

/// <summary>One choice offered by the multi-select dialog.</summary>
public sealed record SelectionOption(
    long Id,
    string Name,
    string Subtitle,
    string Initials,
    bool IsSelected,
    bool IsEnabled);
