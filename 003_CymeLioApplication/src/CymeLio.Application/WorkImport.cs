/*
 * Data records for a work import, with no logic of their own: every property is a plain get/set
 * over a private field, so callers fill, check and compare the values. WorkImport is a header with
 * a business date, an integer status and audit fields for creation, approval and deletion.
 * WorkImportDetail rows point to a header through WorkImportId. WorkImportChecking holds two
 * quantity lists and a difference list for one business date.
 */
using System;
using CymeLio.Core.Models;

namespace CymeLio.Application
{
    public sealed record WorkImport : FactoryEntity
    {
        private DateOnly businessDate;
        /// <summary>
        /// Starts as an empty string rather than null, but the setter still accepts null.
        /// </summary>
        private string? description = "";
        private int status;
        private DateTime created;
        private long user;
        /// <summary>
        /// The nullable approval and deletion fields stay null until a caller assigns them, so null
        /// here means no value has been set yet.
        /// </summary>
        private DateTime? approved;
        private long? approvedUser;
        private long? deletedUser;
        private DateTime? deleted;
        private string? deleteReason;
        public DateOnly BusinessDate { get => businessDate; set => businessDate = value; }
        public string? Description { get => description; set => description = value; }
        public int Status { get => status; set => status = value; }
        public DateTime CreatedDateTime { get => created; set => created = value; }
        public long CreatedByUserId { get => user; set => user = value; }
        public DateTime? ApprovedDateTime { get => approved; set => approved = value; }
        public long? ApprovedByUserId { get => approvedUser; set => approvedUser = value; }
        public long? DeletedByUserId { get => deletedUser; set => deletedUser = value; }
        public DateTime? DeletedDateTime { get => deleted; set => deleted = value; }
        public string? DeleteReason { get => deleteReason; set => deleteReason = value; }
    }

    public sealed record WorkImportDetail : FactoryEntity
    {
        private long  workImportId;
        private long  workId;
        private decimal  number;
        /// <summary>
        /// The snapshot strings are separate fields; nothing in this record ties them to WorkId or
        /// refreshes them when the work changes.
        /// </summary>
        private string? workCode = "";
        private string? workName = "";
        public long WorkImportId { get => workImportId; set => workImportId = value; }
        public long WorkId { get => workId; set => workId = value; }
        public decimal Number { get => number; set => number = value; }
        public string? WorkCodeSnapshot { get => workCode; set => workCode = value; }
        public string? WorkNameSnapshot { get => workName; set => workName = value; }
    }

    public sealed record WorkImportChecking : FactoryEntity
    {
        private DateOnly businessDate;
        private string? code = "";
        /// <summary>
        /// The arrays start empty, not null, though the setters allow null. Record equality
        /// compares arrays by reference, so two checkings whose arrays hold equal items but are
        /// separate instances are not equal.
        /// </summary>
        private WorkImportQuantity[]? produced = Array.Empty<WorkImportQuantity>();
        private WorkImportQuantity[]? imported = Array.Empty<WorkImportQuantity>();
        private WorkImportDifference[]? difference = Array.Empty<WorkImportDifference>();
        private DateTime created;
        private long user;
        private long? deletedUser;
        private DateTime? deleted;
        private string? deleteReason;
        public DateOnly BusinessDate { get => businessDate; set => businessDate = value; }
        public string? Code { get => code; set => code = value; }
        public WorkImportQuantity[]? Data1 { get => produced; set => produced = value; }
        public WorkImportQuantity[]? Data2 { get=>imported; set=>imported = value; }
        public WorkImportDifference[]? Result { get=>difference; set=> difference = value; }
        public DateTime CreatedDateTime { get => created; set => created = value; }
        public long CreatedByUserId { get => user; set => user = value; }
        public long? DeletedByUserId { get => deletedUser; set => deletedUser = value; }
        public DateTime? DeletedDateTime { get => deleted; set => deleted = value; }
        public string? DeleteReason { get => deleteReason; set => deleteReason = value; }

    }

    /// <summary>
    /// Positional record: equality compares Id, Code, Name and Number by value.
    /// </summary>
    public sealed record WorkImportQuantity(long Id, string? Code, string? Name, decimal Number);

    /// <summary>
    /// The caller supplies Result; nothing here derives it from Number1 and Number2.
    /// </summary>
    public sealed record WorkImportDifference(long Id, string? Code, string? Name, decimal Number1, decimal Number2, decimal Result );
}
