using System;
using System.Runtime.CompilerServices;

namespace CymeLio.Presentation.Modules
{
    /// <summary>Dòng lịch sử chấm công đã chuẩn bị sẵn để hiển thị và mở chi tiết.</summary>
    public sealed record AttendanceHistoryRow(
        long Id, string WorkerName, string WorkerCode, string Initials, DateTime AttendanceTime,
        DateTime CreatedAt, string Creator, string Equipment, decimal Amount, int Done, AsyncCommand OpenCommand)
    {
        /// <summary>
            /// Gets the identifier text.
            /// </summary>
        public string IdText => Display.Identifier(Id);
        /// <summary>
            /// Gets or initializes the factory id.
            /// </summary>
        public long FactoryId { get; init; }
        /// <summary>
            /// Gets the factory name.
            /// </summary>
        public string FactoryName => "Xưởng " + FactoryId;
        /// <summary>
            /// Gets or initializes the worker id.
            /// </summary>
        public long WorkerId { get; init; }
        /// <summary>
            /// Gets or initializes the part id.
            /// </summary>
        public long PartId { get; init; }
        /// <summary>
            /// Gets or initializes the creator id.
            /// </summary>
        public long CreatorId { get; init; }
        /// <summary>
            /// Gets or initializes the machine id.
            /// </summary>
        public long MachineId { get; init; }
        /// <summary>
            /// Gets or initializes the serial id.
            /// </summary>
        public long SerialId { get; init; }
        /// <summary>
            /// Gets or initializes the work group data id.
            /// </summary>
        public long WorkGroupDataId { get; init; }
        /// <summary>
            /// Gets or initializes the payroll status.
            /// </summary>
        public int? PayrollStatus { get; init; }
        /// <summary>
            /// Gets or initializes the history command.
            /// </summary>
        public AsyncCommand? HistoryCommand { get; init; }
        /// <summary>
            /// Gets a value indicating whether can view history.
            /// </summary>
        public bool CanViewHistory => HistoryCommand is not null;
        /// <summary>
            /// Gets the worker identifier text.
            /// </summary>
        public string WorkerIdText => "ID công nhân: " + Display.Identifier(WorkerId);
        /// <summary>
            /// Gets the reference.
            /// </summary>
        public string Reference => "#" + Id.ToString("D6");
        /// <summary>
            /// Gets the attendance day.
            /// </summary>
        public string AttendanceDay => AttendanceTime.ToString("dd/MM/yyyy", Display.Vietnam);
        /// <summary>
            /// Gets the created text.
            /// </summary>
        public string Created => Display.Time(CreatedAt);
        /// <summary>
            /// Gets the total text.
            /// </summary>
        public string Total => Display.Money(Amount);
        /// <summary>
            /// Gets the status text.
            /// </summary>
        public string Status => Display.AttendanceStatus(PayrollStatus);
        /// <summary>
            /// Gets a value indicating whether has equipment.
            /// </summary>
        public bool HasEquipment => !string.IsNullOrWhiteSpace(Equipment);
    }
    /// <summary>
        /// Represents a pending attendance delete.
        /// </summary>
    /// <param name="Caption">The caption.</param>
    /// <param name="VerifyCommand">The verify command.</param>
    public sealed record PendingAttendanceDelete(string Caption, AsyncCommand VerifyCommand);
}
