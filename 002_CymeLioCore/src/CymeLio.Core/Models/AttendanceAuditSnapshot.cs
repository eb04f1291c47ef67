/*
 * Carries a work group together with its receipts, details, workers, departments and products as
 * one value.
 */
namespace CymeLio.Core.Models;

public sealed record AttendanceAuditSnapshot(
    WorkGroupData Group,
    WorkData[] Receipts,
    WorkDataDetail[] Details,
    AttendanceAuditWorker[] Workers,
    Part[] Departments,
    Work[] Products);
