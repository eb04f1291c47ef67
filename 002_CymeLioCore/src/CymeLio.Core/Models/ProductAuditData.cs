/*
 * Records the Work and Part values before and after a change, with changed field names and an
 * optional summary.
 */
using System.Text.Json;

namespace CymeLio.Core.Models
{
    public sealed record ProductAuditData(
        Work? Before,
        Work? After,
        Part? BeforeDepartment,
        Part? AfterDepartment,
        string[] ChangedFields,
        string? Summary);
}
