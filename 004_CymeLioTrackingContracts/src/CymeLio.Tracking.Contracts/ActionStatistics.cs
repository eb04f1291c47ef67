namespace CymeLio.Tracking.Contracts;

using CymeLio.Core.Models;

/// <summary>
///     Cung cấp ActionStatistics cho CymeLio.Tracking.Contracts.
/// </summary>
public sealed record ActionStatistics(
    ActionSummary Summary,
    ImportantAction[] Items,
    long Matching,
    int Page,
    int PageSize);
