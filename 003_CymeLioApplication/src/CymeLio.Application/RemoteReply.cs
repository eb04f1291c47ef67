/*
 * Holds the result returned for a remote call as an immutable record, with one property per kind
 * of outcome, so an operation fills only the ones it needs. ProductLot and AttendanceDate are
 * tagged to be skipped when writing a null value.
 */
using System.Text.Json.Serialization;
using CymeLio.Application.Services;
using CymeLio.Core.Models;

namespace CymeLio.Application {
public sealed record class RemoteReply {
    public GroupWorkState GroupState { get; init; }
    public long Id { get; init; }
    public int Count { get; init; }
    public long[] Ids { get; init; } = Array.Empty<long>();
    public WorkerSaveResult Worker { get; init; }
    public CatalogSaveResult Catalog { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Serial ProductLot { get; init; }
    public AppUser User { get; init; }
    public AttendanceResult Attendance { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AttendanceDateResult AttendanceDate { get; init; }
}
}
