/*
 * Lists user accounts with a role filter, an inactive toggle and text search. ReloadAsync fetches
 * the state from UserService and rebuilds the role options. It restores the previous role by id,
 * then calls Filter. Filter keeps one ListRow per user id across passes: it updates every row's
 * fields, drops rows of users who are gone, and reconciles the filtered, ordered rows into the
 * observable Rows. ApplySavedUser patches a saved user into the cached state without a reload.
 */
using System.Collections.ObjectModel;
using CymeLio.Application;
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;

namespace CymeLio.Presentation.Modules;

public sealed class UsersViewModel(UserService service, PresentationContext ui)
    : ViewModelBase(ui), IEntityListViewModel
{
    private string _search = "";
    private AppState? _state;
    /// <summary>
    /// Rows are reused across filter passes, so each keeps its identity and its commands for
    /// CollectionReconciler.
    /// </summary>
    private readonly Dictionary<long, ListRow> _rowsById = [];

    /// <summary>
    /// This is null until the first load completes.
    /// </summary>
    public AppState? EditorSnapshot => _state;

    /// <summary>
    /// A load starts only while no state is cached; after that the call returns at once.
    /// </summary>
    public Task EnsureLoadedAsync()
        => _state is null ? LoadAsync() : Task.CompletedTask;
    private PickerOption? _selectedRole;
    private bool _includeInactive;

    public bool IncludeInactive
    {
        get => _includeInactive;
        set { if (Set(ref _includeInactive, value)) Filter(); }
    }

    public bool CanAdd => true;
    public string Title => "Tài khoản người dùng";

    public ObservableCollection<ListRow> Rows { get; } = [];
    public ObservableCollection<PickerOption> Roles { get; } = [];

    public PickerOption? SelectedRole
    {
        get => _selectedRole;
        set { if (Set(ref _selectedRole, value)) Filter(); }
    }

    public string CountText => $"{Rows.Count} tài khoản";

    public string Search
    {
        get => _search;
        set { if (Set(ref _search, value)) Filter(); }
    }

    public AsyncCommand AddCommand => Command(() => Ui.Navigation.OpenAsync(new PageRequest(PageKind.UserEdit, 0, MenuId.Users)));
    public AsyncCommand RefreshCommand => Command(ReloadAsync);
    public AsyncCommand ResetFiltersCommand => ActionCommand(() =>
    {
        Search = "";
        IncludeInactive = false;
        // Each setter runs Filter on a change, so a reset can filter up to three times.
        SelectedRole = Roles.FirstOrDefault();
    });

    public override Task LoadAsync() => RunAsync(ReloadAsync);

    private async Task ReloadAsync()
    {
        _state = await service.LoadAsync();
        // The role id is captured before Roles is rebuilt; 0, the "all" option, is used when
        // nothing was selected.
        long selectedId = SelectedRole?.Id ?? 0;
        PickerOption[] roles = [
            new(0, "Tất cả phân loại"),
            .. _state.UserTypes.Where(role => role.IsActive).OrderBy(role => role.Id)
                .Select(role => new PickerOption(role.Id, role.Name))
        ];
        CollectionReconciler.Apply(Roles, roles);
        // The backing field is set directly to avoid a Filter pass through the setter, since
        // Filter runs just below. If the old role is no longer offered, for example because it
        // became inactive, the first option is chosen.
        _selectedRole = Roles.FirstOrDefault(role => role.Id == selectedId) ?? Roles[0];
        Changed(nameof(SelectedRole));
        Filter();
    }

    public void ApplySavedUser(AppUser user)
    {
        // Before the first load there is no state to patch; a later load will include the user.
        if (_state is null)
        {
            return;
        }
        // The cached copy blanks Password and gets its own DelegateIds array, so later changes to
        // the caller's array don't reach it.
        AppUser safe = user with { Password = "", DelegateIds = [.. user.DelegateIds] };
        // An existing user is replaced in place, and a new one is appended.
        int index = _state.Users.FindIndex(item => item.Id == user.Id);
        if (index < 0)
        {
            _state.Users.Add(safe);
        }
        else
        {
            _state.Users[index] = safe;
        }
        Filter();
    }

    private void Filter()
    {
        if (_state is null)
            return;
        var ids = _state.Users.Select(user => user.Id).ToHashSet();
        // The stale keys are collected into an array first, because the dictionary can't change
        // while its keys are being enumerated.
        foreach (long staleId in _rowsById.Keys.Where(id => !ids.Contains(id)).ToArray())
            _rowsById.Remove(staleId);
        // Rows are refreshed for all users, including hidden ones, so they are current as soon as
        // a filter reveals them.
        foreach (AppUser item in _state.Users)
        {
            if (!_rowsById.TryGetValue(item.Id, out ListRow? row))
            {
                long id = item.Id;
                row = new ListRow
                {
                    Id = id,
                    OpenCommand = Command(() => Ui.Navigation.OpenAsync(new PageRequest(PageKind.UserEdit, id, MenuId.Users))),
                    PermissionsCommand = Command(() => Ui.Navigation.OpenAsync(new PageRequest(PageKind.Permissions, id, MenuId.Users)))
                };
                _rowsById.Add(id, row);
            }
            row.Name = item.FullName;
            row.Initials = item.Initials;
            row.Subtitle = item.UserName;
            // The text stays empty when the user's type id matches no user type.
            row.Metadata = _state.UserTypes.FirstOrDefault(type => type.Id == item.UserTypeId)?.Name ?? "";
            row.Status = item.IsActive ? "Đang sử dụng" : "Ngừng sử dụng";
            row.IsPaused = !item.IsActive;
            // Shows the count of delegate ids, e.g. three ids give "3 quyền".
            row.Amount = item.DelegateIds.Length + " quyền";
        }
        ListRow[] ordered = [.. _state.Users
            .Where(item => (IncludeInactive || item.IsActive)
                && (SelectedRole is null || SelectedRole.Id == 0 || item.UserTypeId == SelectedRole.Id)
                && Display.Matches(Display.Identifier(item.Id) + " " + item.FullName + " " + item.UserName, Search))
            .OrderBy(item => item.FullName)
            .ThenBy(item => item.Id)
            .Select(item => _rowsById[item.Id])];
        CollectionReconciler.Apply(Rows, ordered);
        // Indexes are renumbered from 1 after reconciling, because reused rows may have changed
        // position.
        for (int index = 0; index < Rows.Count; index++)
            Rows[index].Index = index + 1;
        Changed(nameof(CountText));
    }
}
