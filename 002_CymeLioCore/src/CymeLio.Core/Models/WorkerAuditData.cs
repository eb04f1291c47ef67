/*
 * Records a worker before and after a change, with its legacy department links and departments on
 * each side, the changed field names, an optional summary and an optional factory change.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CymeLio.Core.Models
{
    public sealed record WorkerAuditData(
        Worker? Before,
        Worker? After,
        LegacyWorkerDepartmentLink[] BeforeDepartmentLinks,
        LegacyWorkerDepartmentLink[] AfterDepartmentLinks,
        Part[] BeforeDepartments,
        Part[] AfterDepartments,
        string[] ChangedFields,
        string? Summary)
    {
        /// <summary>
        /// Left out of the written JSON when no factory change is set.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public WorkerFactoryChange? FactoryChange { get; init; }
    }
}
