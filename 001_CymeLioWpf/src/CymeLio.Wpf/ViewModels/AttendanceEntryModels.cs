/*
 * Holds the data behind the attendance entry screen. EntryReview is a computed review of one
 * entry, with its formatted total and a test for whether two reviews show the same entry.
 * AttendanceEntryAuditState and AttendanceEntryDraft are plain holders for an entry in progress,
 * and the draft is shaped for System.Text.Json. EntryChoice is an observable row that
 * UpdatePackingMember refreshes from a group member's work state, sending one notification for all
 * its properties, and only when something shown has changed.
 */
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Rules;
using CymeLio.Presentation;

namespace CymeLio.Wpf.ViewModels;


public sealed record EntryReview(AttendanceInput Input, AttendanceSavedLine[] Lines, string[] People, string Equipment, string[] Quantities, CostCalculation Cost)
{
    public string Money => Display.Money(Cost.Total);
    /// <summary>
    /// Quantities, Cost and the other Input fields are not compared. Null ExpectedWorkerIds count
    /// as empty, so null on one side and an empty array on the other still match.
    /// </summary>
    public bool SameAs(EntryReview other) => Equipment == other.Equipment && People.SequenceEqual(other.People)
        && Input.WorkerIds.SequenceEqual(other.Input.WorkerIds)
        && (Input.ExpectedWorkerIds ?? []).SequenceEqual(other.Input.ExpectedWorkerIds ?? [])
        && Input.ExpectedDayRemovalSupport == other.Input.ExpectedDayRemovalSupport
        && Input.ExpectedNightRemovalSupport == other.Input.ExpectedNightRemovalSupport
        && Lines.SequenceEqual(other.Lines);
}

public sealed record AttendanceEntryAuditState(DateTime StartedAt, int Revision, int SaveAttempts, long? EntryDurationMs);

public sealed class AttendanceEntryDraft
{
    /// <summary>
    /// A new draft starts at Version 1 with a fresh Workflow id. When JSON is read into a draft, a
    /// stored value overwrites that id, and a missing one leaves the fresh id in place.
    /// </summary>
    public int Version { get; set; } = 1;
    public Guid Workflow { get; set; } = Guid.NewGuid();
    public EntryStep Step { get; set; }
    public long Product { get; set; }
    public long Machine { get; set; }
    public long Serial { get; set; }
    public long Group { get; set; }
    public long[] Workers { get; set; } = [];
    public long[] ConfirmedMembers { get; set; } = [];
    public bool SortingDefaultsApplied { get; set; }
    /// <summary>
    /// Twenty empty text slots from the start, so the number fields can be indexed from 0 to 19
    /// before anything is typed.
    /// </summary>
    public string[] Numbers { get; set; } = [.. Enumerable.Repeat("", 20)];
    public Dictionary<long, string> Products { get; set; } = [];
    public Dictionary<long, Dictionary<long, string>> WorkerProducts { get; set; } = [];
    public RemoteCall? Pending { get; set; }
    /// <summary>
    /// A null PendingMemberChange is left out of the written JSON. Pending has no such attribute,
    /// so a null Pending is written out as null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public RemoteCall? PendingMemberChange { get; set; }
    public AttendanceEntryAuditState? Audit { get; set; }
}

public sealed class EntryChoice : ObservableObject
{
    long _id;
    public EntryChoice(long id, string name, string detail, bool selected = false)
    {
        _id = id;
        // Setting the field directly raises no notification while the row is being built.
        _selected = selected;
        Name = name;
        Detail = detail;
        Code = Role = Status = Returns = "";
        CanToggleSelection = true;
    }
    public long Id => _id;
    // Changed() here means every property; the shared base fills in the caller's name instead.
    private void Changed() => Changed("");
    public string Name { get; private set; }
    public string Detail { get; private set; }
    bool _selected;
    public bool Selected { get => _selected; internal set => Set(ref _selected, value); }
    /// <summary>
    /// Unlike Selected, these auto-properties notify nothing on their own. Their changes reach the
    /// view through the Changed() at the end of UpdatePackingMember.
    /// </summary>
    public int Ordinal { get; internal set; }
    public string Code { get; internal set; }
    public string Role { get; internal set; }
    public string Status { get; internal set; }
    public string Returns { get; private set; }
    public bool Working { get; internal set; }
    public bool Eligible { get; private set; }
    public bool CanToggleSelection { get; init; }
    /// <summary>
    /// True only for a member who is eligible but not working. An ineligible member is never
    /// counted as on leave.
    /// </summary>
    public bool IsOnPackingLeave => Eligible && !Working;
    public string WorkingAction => Working ? "Tạm nghỉ" : "Hủy tạm nghỉ";
    internal void UpdatePackingMember(GroupMemberWorkState member, int ordinal, string role)
    {
        // An ineligible member shows UnavailableReason. An eligible member shows a working or
        // paused label chosen by IsWorking.
        var status = !member.IsEligible ? member.UnavailableReason : member.IsWorking ? "Đang làm" : "Tạm nghỉ";
        // Return text appears only for eligible members with a ReturnsAt. It is formatted as
        // hour:minute · day/month in the Display.Vietnam culture.
        var returns = member.IsEligible && member.ReturnsAt is { } returnsAt ? "Đến " + returnsAt.ToString("HH:mm · dd/MM", Display.Vietnam) : "";
        // Detail is not compared because it is built from Code and status, which both are. When
        // nothing differs, the method returns without notifying.
        if (Name == member.Name && Code == member.Code && Role == role && Ordinal == ordinal && Status == status
            && Returns == returns && Working == member.IsWorking && Eligible == member.IsEligible) return;
        Name = member.Name;
        Code = member.Code;
        Detail = $"{Code} · {status}";
        Role = role;
        Ordinal = ordinal;
        Status = status;
        Returns = returns;
        Working = member.IsWorking;
        Eligible = member.IsEligible;
        // Every field is assigned before this single notification, so bindings read a consistent
        // row.
        Changed();
    }
}
