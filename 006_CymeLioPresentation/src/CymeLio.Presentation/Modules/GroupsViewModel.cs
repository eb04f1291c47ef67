/*
 * Builds the rows for a worker-group list screen that runs in one of two modes fixed at
 * construction. Normal mode lists groups by a status filter and allows adding. Leave mode shows
 * only active groups, with counts of working, paused and ineligible members. LoadAsync fetches
 * state through GroupService, and Filter rebuilds Rows from that cached state, so search and
 * status changes never reload. A leave count recorded before a reload is shown once as a success
 * message.
 */
using System.Collections.ObjectModel;
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;

namespace CymeLio.Presentation.Modules;

public sealed class GroupsViewModel : ViewModelBase, IEntityListViewModel
{
    private readonly bool leaveMode;
    private readonly GroupService service;
    private string _search = "";
    private AppState? _state;
    private bool _includeInactive;
    /// <summary>
    /// 0 shows active groups only, 1 inactive only, 2 all, per the predicate in Filter; leave mode
    /// ignores it.
    /// </summary>
    private int _statusIndex;
    private int _completedLeaveCount;

    public GroupsViewModel(bool leaveMode, GroupService service, PresentationContext ui) : base(ui)
    {
        this.leaveMode = leaveMode;
        this.service = service;
    }

    public bool IncludeInactive
    {
        get => _includeInactive;
        set
        {
            if (!Set(ref _includeInactive, value)) return;
            // Writes the other property's backing field directly, so its setter and a second
            // Filter do not run; true maps to 2 (all), false to 0.
            _statusIndex = value ? 2 : 0;
            Changed(nameof(StatusIndex));
            Filter();
        }
    }

    public int StatusIndex
    {
        get => _statusIndex;
        set
        {
            if (!Set(ref _statusIndex, value)) return;
            // Both 1 and 2 count as including inactive groups.
            _includeInactive = value != 0;
            Changed(nameof(IncludeInactive));
            Filter();
        }
    }

    public bool CanAdd => !leaveMode;

    public string Title => !leaveMode
        ? "Nhóm công nhân"
        : "Tạm nghỉ công nhân";

    public string Search
    {
        get => _search;
        set { if (Set(ref _search, value)) Filter(); }
    }

    public ObservableCollection<ListRow> Rows { get; } = new();

    /// <summary>
    /// Stays blank in leave mode until the first load, and counts filtered rows, not all groups.
    /// </summary>
    public string CountText => leaveMode && _state is null
        ? ""
        : Rows.Count + (leaveMode ? " nhóm đang sử dụng" : " nhóm");

    public bool HasLoaded => _state is not null;

    /// <summary>
    /// Before loading, null is not equal to 0, so the no-match text is chosen.
    /// </summary>
    public string EmptyTitle => _state?.WorkerGroups.Count == 0
        ? "Chưa có nhóm công nhân"
        : "Không tìm thấy nhóm phù hợp";

    public AsyncCommand RefreshCommand => Command(ReloadAsync);

    public AsyncCommand ResetFiltersCommand => ActionCommand(() =>
    {
        Search = "";
        StatusIndex = 0;
    });

    public AsyncCommand AddCommand => Command(() => Ui.Navigation.OpenAsync(new(
        PageKind.GroupEdit, 0, MenuId.Groups)));

    public override Task LoadAsync()
        => RunAsync(ReloadAsync);

    private async Task ReloadAsync()
    {
        _state = await service.LoadAsync(leaveMode);
        Filter();
        Changed(nameof(HasLoaded));
        // Cleared after showing, so later refreshes do not repeat the message.
        if (_completedLeaveCount > 0)
        {
            Success = $"Đã xác nhận tạm nghỉ {_completedLeaveCount} công nhân.";
            _completedLeaveCount = 0;
        }
    }

    public void NotifyTemporaryLeaveCompleted(int count) => _completedLeaveCount = count;

    public void ApplyWorkState(Application.Services.GroupWorkState state)
    {
        // Only patches a row already in the filtered list; the next Filter rebuilds rows from the
        // cached state and drops this change.
        var row = Rows.FirstOrDefault(item => item.Id == state.GroupId);
        if (row is null) return;
        row.Subtitle = $"{state.Code} · {state.Members.Length} thành viên";
        row.Metadata = state.Metadata;
    }

    private void Filter()
    {
        // Nothing to show before the first load.
        if (_state is null) return;
        Rows.Clear();
        // Members whose worker is outside this set count as neither working nor paused.
        var allowed = GroupService.PackingWorkers(_state).Select(item => item.Id).ToHashSet();
        foreach (var group in _state.WorkerGroups.Where(item =>
                     (leaveMode ? item.IsActive : _statusIndex == 2 || item.IsActive == (_statusIndex == 0)) &&
                     Display.Matches(Display.Identifier(item.Id) + " " + item.Code + " " + item.Name, Search)))
        {
            var details = _state.WorkerGroupDetails.Where(item => item.WorkerGroupId == group.Id).ToArray();
            var working = details.Count(item => item.IsActive && allowed.Contains(item.WorkerId));
            var paused = details.Count(item => !item.IsActive && allowed.Contains(item.WorkerId));
            // Example: 5 members, 3 working, 1 paused gives 1 ineligible, which is only shown when
            // above zero.
            var invalid = details.Length - working - paused;
            // Index numbers rows from 1 in the order added, read before Add.
            Rows.Add(new()
            {
                Id = group.Id,
                Index = Rows.Count + 1,
                Name = group.Name,
                Subtitle = $"{group.Code} · {details.Length} thành viên",
                Metadata = leaveMode
                    ? $"{working} đang làm · {paused} tạm nghỉ" + (invalid > 0 ? $" · {invalid} không đủ điều kiện" : "")
                    : "",
                IsPaused = !group.IsActive,
                OpenCommand = Command(() => Ui.Navigation.OpenAsync(new(
                    leaveMode ? PageKind.LeaveMembers : PageKind.GroupEdit, group.Id, MenuId.Groups)))
            });
        }
        Changed(nameof(CountText));
        Changed(nameof(EmptyTitle));
    }
}
