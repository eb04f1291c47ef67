using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CymeLio.Core.Models;

/// <summary>
/// Canonical operation keys shared by every MAUI page and the mobile API proxy.
/// </summary>
public static class DataLoadOperations
{
    /// <summary>
    /// Maps a ViewModel type name to the stable diagnostics operation.
    /// </summary>
    public static string View(string model) => model switch
    {
        "WorkersViewModel" => "workers.list",
        "WorkerDetailViewModel" => "workers.detail",
        "WorkerEditViewModel" => "workers.editor",
        "AttendanceHistoryViewModel" => "attendance.history",
        "AttendanceHistoryDetailViewModel" => "attendance.detail",
        "AttendanceViewModel" => "attendance.editor",
        "UsersViewModel" => "users.list",
        "CatalogsViewModel" => "catalog.list",
        "ReportsViewModel" => "reports.overview",
        "ReportWorkersViewModel" => "reports.workers",
        "ReportDetailViewModel" => "reports.detail",
        _ => "view." + model
    };

    /// <summary>
    /// Stable, low-cardinality metric template: method plus path, with numeric/GUID IDs replaced by {id}
    /// and the query string dropped. The result is capped at 160 characters.
    /// </summary>
    public static string Http(string method, string path)
    {
        IEnumerable<string> segments = path.Split('?', 2)[0].Split('/')
            .Select(s => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out _) || Guid.TryParse(s, out _) ? "{id}" : s);
        string operation = method + " " + string.Join('/', segments);
        return operation.Length > 160 ? operation[..160] : operation;
    }
}
