/*
 * Defines the result records for attendance-session queries and the rules that turn an audit entry
 * into a checked session summary. Read accepts only entries whose Operation starts with
 * "attendance.session.". It deserializes the entry's Request JSON and rejects any summary that
 * disagrees with the entry or with its own status. It then returns a copy that carries the entry's
 * user and device details. Duration and Status format values for display.
 */
using System;
using System.Text.Json;
using CymeLio.Core.Models;

namespace CymeLio.Tracking.Contracts;

public sealed record AttendanceSessionTotals(
    long Sessions,
    long Completed,
    long Abandoned,
    long Unfinished,
    double? AverageMs,
    double? P50Ms,
    double? P95Ms);

public sealed record AttendanceSessionPage(
    AttendanceSessionTotals Summary,
    AttendanceSessionSummary[] Items,
    long Matching,
    int Page,
    int PageSize);

public sealed record AttendanceSessionDetail(
    AttendanceSessionSummary Session,
    AuditEntry[] Actions,
    ErrorIssue[] Errors,
    AttendanceTrace[]? Traces = null,
    DeliveryRecord[]? Deliveries = null);

public sealed record AttendanceTraceDossier(
    AttendanceTrace Trace,
    DeliveryRecord[] Deliveries);

public static class AttendanceSessionRules
{
    public static AttendanceSessionSummary? Read(AuditEntry e)
    {
        if (!e.Operation.StartsWith("attendance.session.", StringComparison.Ordinal))
        {
            return null;
        }

        try
        {
            var s = JsonSerializer.Deserialize(
                e.Request,
                AttendanceSessionJson.Default.AttendanceSessionSummary);
            // Nullable comparisons such as FinishedAt < StartedAt are false when a side is null,
            // so missing values pass those checks. Presence is enforced by the status rules:
            // InProgress must lack FinishedAt and TotalDurationMs, every other status needs
            // FinishedAt, and Completed also needs TotalDurationMs and at least one WorkDataId. A
            // null Department or Note fails its length pattern.
            if (s is null ||
                !Guid.TryParseExact(s.SessionId, "N", out _) ||
                !Guid.TryParseExact(s.AppSessionId, "N", out _) ||
                s.SessionId != e.SessionId ||
                s.AppSessionId != e.AppSessionId ||
                s.Application != e.Application ||
                s.Device is null ||
                s.Device.DeviceId != e.Device.DeviceId ||
                s.AccountName != e.AccountName ||
                s.UserId != e.UserId ||
                s.Status is not ("InProgress" or "Completed" or "Cancelled" or "Abandoned") ||
                s.Revision < 1 ||
                s.ElapsedMs is < 0 or > 31_622_400_000 ||
                s.TotalDurationMs < 0 || s.TotalDurationMs > s.ElapsedMs ||
                s.EntryDurationMs < 0 || s.EntryDurationMs > s.ElapsedMs ||
                s.SaveDurationMs < 0 || s.SaveDurationMs > s.ElapsedMs ||
                s.SaveAttempts < 0 ||
                s.StartedAt.Year < 2020 ||
                s.LastActivityAt < s.StartedAt ||
                s.FinishedAt < s.StartedAt ||
                s.Department is not { Length: <= 160 } ||
                s.Note is not { Length: <= 2000 } ||
                s.WorkerIds is null ||
                s.WorkerIds.Length > 10_000 ||
                s.WorkDataIds is null ||
                s.WorkDataIds.Length > 10_000 ||
                (s.Status == "InProgress" && (s.FinishedAt is not null || s.TotalDurationMs is not null)) ||
                (s.Status != "InProgress" && s.FinishedAt is null) ||
                (s.Status == "Completed" && (s.TotalDurationMs is null || s.WorkDataIds.Length == 0)))
            {
                return null;
            }

            // The identity fields were matched above, and UserName, the full Device, FactoryId and
            // SourceDatabaseId are taken from the audit entry, not the client JSON.
            return s with
            {
                UserName = e.UserName,
                Device = e.Device,
                FactoryId = e.FactoryId,
                SourceDatabaseId = e.SourceDatabaseId
            };
        }
        catch (JsonException)
        {
            // Malformed JSON yields null, like a failed check.
            return null;
        }
    }

    /// <summary>
    /// Uses the largest unit reached: 3,900,000 ms gives 1 hour 5 minutes, 90,000 ms gives 1 minute
    /// 30 seconds, and 1,500 ms gives seconds with at most one decimal.
    /// </summary>
    public static String Duration(double? ms) => ms is null ? "—" :
        TimeSpan.FromMilliseconds(ms.Value) is var t && t.TotalHours >= 1 ? $"{(int)t.TotalHours} giờ {t.Minutes} phút" :
        t.TotalMinutes >= 1 ? $"{(int)t.TotalMinutes} phút {t.Seconds} giây" :
        $"{t.TotalSeconds:0.#} giây";

    /// <summary>
    /// Any unrecognised value, including InProgress, falls to the default label.
    /// </summary>
    public static String Status(String value) => value switch
    {
        "Completed" => "Đã lưu",
        "Cancelled" => "Đã hủy chọn",
        "Abandoned" => "Rời bỏ chưa lưu",
        _ => "Chưa ghi nhận kết thúc"
    };
}
