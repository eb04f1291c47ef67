/*
 * Immutable page of session summaries with a count; Items starts as an empty array, not null.
 */
using System.Text.Json.Serialization;
using CymeLio.Core.Models;

namespace CymeLio.Tracking.Contracts;

public record AttendanceSessionPage
{
    public int TotalCount { get; init; }
    public AttendanceSessionSummary[] Items { get; init; } = [];
}
