using System.Text.Json.Serialization;

namespace CymeLio.Application.Services;

public record AttendanceInput(
    IReadOnlyList<GroupWorkState> Groups,
    IReadOnlyList<GroupMemberWorkState> Employees,
    PackingAttendanceDetails? TodayPack);

public sealed record AttendanceResult(
    AttendanceAuditDetails? AuditDetails,
    PackRoleState? PackRole);

/// <summary>Một nhóm làm việc cùng các worker của nhóm.</summary>
public record GroupWorkState(
    long Id,
    string Code,
    string Name,
    bool Overdue,
    GroupMemberWorkState[] Workers);

/// <summary>Worker trong nhóm: điều kiện, trạng thái làm việc, giờ quay lại và lý do vắng.</summary>
public record GroupMemberWorkState(
    long Id,
    string Code,
    string Name,
    bool IsEligible,
    bool IsWorking,
    DateTime? ReturnsAt,
    string UnavailableReason);

public sealed record PackingAttendanceDetails(
    GroupWorkState Group,
    string MachineName,
    string SerialCode);

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(AttendanceInput))]
[JsonSerializable(typeof(AttendanceResult))]
[JsonSerializable(typeof(CatalogInput))]
internal partial class AuditInputsJson : JsonSerializerContext
{
}
