/*
 * Holds the display state of one list row and raises change notifications through the base class's
 * Set and Changed. When Set reports a change to Metadata, Initials, Status, Amount or FactoryId,
 * the setter also notifies the derived HasMetadata, HasInitials, HasStatus, HasAmount or
 * FactoryName property, so bindings to those refresh too. The commands are init-only and are fixed
 * once the row is built.
 */
using CymeLio.Core.Navigation;

namespace CymeLio.Presentation;

public sealed class ListRow : ObservableObject
{
    private bool _enabled = true;
    /// <summary>
    /// Every string starts empty, except the open caption, so each Has flag reads false until a
    /// value is set.
    /// </summary>
    private string _name = "", _subtitle = "", _metadata = "", _initials = "", _status = "", _openCaption = "Xem", _amount = "", _unit = "", _lockState = "";
    private string _mainDepartment = "", _supportDepartment = "";
    private long _factoryId;
    private bool _selected;
    private bool _canViewHistory;
    private bool _paused;
    private int _index;
    public long FactoryId { get => _factoryId; set { if (Set(ref _factoryId, value)) Changed(nameof(FactoryName)); } }
    /// <summary>
    /// Only ids 1 and 5 map to a name. Any other id, including 0, gives an empty string.
    /// </summary>
    public string FactoryName => FactoryId switch { 1L => "Xưởng 1", 5L => "Xưởng 5", _ => "" };
    public string LockState { get => _lockState; set => Set(ref _lockState, value); }
    public string Unit { get => _unit; set => Set(ref _unit, value); }
    /// <summary>
    /// Id raises no notification, so HasId and IdText are not refreshed if Id changes after the row
    /// is bound.
    /// </summary>
    public long Id { get; set; }
    public int Index { get => _index; set => Set(ref _index, value); }
    /// <summary>
    /// True only for positive ids. Zero and negative ids count as absent.
    /// </summary>
    public bool HasId => Id > 0;
    public string IdText => Display.RecordId(Id);
    public string Name { get => _name; set => Set(ref _name, value); }
    public string Subtitle { get => _subtitle; set => Set(ref _subtitle, value); }
    public string MainDepartment { get => _mainDepartment; set => Set(ref _mainDepartment, value); }
    public string SupportDepartment { get => _supportDepartment; set => Set(ref _supportDepartment, value); }
    public string Metadata { get => _metadata; set { if (Set(ref _metadata, value)) Changed(nameof(HasMetadata)); } }
    public string Initials { get => _initials; set { if (Set(ref _initials, value)) Changed(nameof(HasInitials)); } }
    public string Status { get => _status; set { if (Set(ref _status, value)) Changed(nameof(HasStatus)); } }
    public string Amount { get => _amount; set { if (Set(ref _amount, value)) Changed(nameof(HasAmount)); } }
    public bool IsPaused { get => _paused; set => Set(ref _paused, value); }
    public bool IsEnabled { get => _enabled; set => Set(ref _enabled, value); }
    public bool IsSelected { get => _selected; set => Set(ref _selected, value); }
    /// <summary>
    /// These flags test length alone, so a whitespace-only value still counts as present.
    /// </summary>
    public bool HasInitials => Initials.Length > 0;
    public bool HasStatus => Status.Length > 0;
    public bool HasAmount => Amount.Length > 0;
    public bool HasMetadata => Metadata.Length > 0;
    /// <summary>
    /// OpenCommand is init-only, so this value never changes and needs no notification.
    /// </summary>
    public bool HasOpen => OpenCommand is not null;
    public AsyncCommand? OpenCommand { get; init; }
    public string OpenCaption { get => _openCaption; set => Set(ref _openCaption, value); }
    public AsyncCommand? HistoryCommand { get; init; }
    public bool CanViewHistory { get => _canViewHistory; set => Set(ref _canViewHistory, value); }
    public AsyncCommand? PermissionsCommand { get; init; }
    public AsyncCommand? RemoveCommand { get; init; }
}
