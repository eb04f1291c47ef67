/*
 * Runs an editor for one user's app, menu and function permissions, loaded from and saved through
 * UserService. LoadAsync clears the previous target, then builds rows from PermissionCatalog and
 * ticks each one the user already holds. It then snapshots the state through TrackEdits so edits
 * can be reverted. Every row's IsSelected change, and every app toggle, refreshes the count and
 * summary texts. SaveCommand re-reads the user and merges the ticked rows with any grants this
 * editor does not show.
 */
using System.Collections.ObjectModel;
using CymeLio.Application.Services;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;

namespace CymeLio.Presentation.Modules;

public sealed class PermissionEditorViewModel : ViewModelBase
{
    private readonly long _userId;
    private readonly UserService _service;
    private string _targetName = "";
    private string _targetAccount = "";
    private string _targetInitials = "";
    private string _targetRole = "";
    private bool _targetAdmin;
    private bool _canEdit;
    private bool _menuTab = true;
    private bool _mobilePlatform = true;
    private bool _mobileEnabled;
    private bool _wpfEnabled;
    /// <summary>
    /// Set true only at the end of a successful LoadAsync and cleared by ClearTarget; SaveCommand
    /// reads it to refuse saving a half-built editor.
    /// </summary>
    private bool _loaded;

    public PermissionEditorViewModel(long userId, UserService service, PresentationContext ui) : base(ui)
    {
        _userId = userId;
        _service = service;
        MobileMenus = [];
        WpfMenus = [];
        FunctionGroups = [];
    }

    public string TargetIdText => "ID tài khoản: " + Display.Identifier(_userId);
    public string TargetName { get => _targetName; private set => Set(ref _targetName, value); }
    public string TargetAccount { get => _targetAccount; private set => Set(ref _targetAccount, value); }
    public string TargetInitials { get => _targetInitials; private set => Set(ref _targetInitials, value); }
    public string TargetRole { get => _targetRole; private set => Set(ref _targetRole, value); }
    public bool IsTargetAdmin { get => _targetAdmin; private set => Set(ref _targetAdmin, value); }
    public bool CanEdit { get => _canEdit; private set => Set(ref _canEdit, value); }
    public bool MenuTabSelected => _menuTab;
    public bool ActionsTabSelected => !_menuTab;
    public bool IsMenusTab => MenuTabSelected;
    public bool IsFunctionsTab => ActionsTabSelected;
    public bool IsMobilePlatform => _mobilePlatform;
    public bool IsWpfPlatform => !_mobilePlatform;
    public bool MobileEnabled
    {
        get => _mobileEnabled;
        // Changing an app toggle re-evaluates which rows are editable, because menu rows follow
        // their app's toggle. The refresh only runs when Set reports a change.
        set { if (Set(ref _mobileEnabled, value)) UpdateEnabledStates(); }
    }
    public bool WpfEnabled
    {
        get => _wpfEnabled;
        set { if (Set(ref _wpfEnabled, value)) UpdateEnabledStates(); }
    }
    public ObservableCollection<ListRow> MobileMenus { get; }
    public ObservableCollection<ListRow> WpfMenus { get; }
    public ObservableCollection<FunctionPermissionGroup> FunctionGroups { get; }
    public string MenuCountText => IsMobilePlatform ? MobileCountText : WpfCountText;
    /// <summary>
    /// Shows selected over total, e.g. 3 ticked of 5 Mobile rows gives "3/5" before the suffix.
    /// </summary>
    public string MobileCountText => MobileMenus.Count(row => row.IsSelected) + "/" + MobileMenus.Count + " menu Mobile";
    public string WpfCountText => WpfMenus.Count(row => row.IsSelected) + "/" + WpfMenus.Count + " menu WPF";
    public string FunctionCountText => FunctionRows.Count(row => row.IsSelected) + "/" + FunctionRows.Count() + " quyền chức năng";
    public string MenuSummary => MenuCountText;
    public string FunctionSummary => FunctionCountText;
    /// <summary>
    /// The first figure counts enabled apps (0 to 2); the menu figure covers both platforms,
    /// whichever tab is shown.
    /// </summary>
    public string TotalSummary => (MobileEnabled ? 1 : 0) + (WpfEnabled ? 1 : 0) + " ứng dụng · " +
         MobileMenus.Concat(WpfMenus).Count(row => row.IsSelected) + " menu · " + FunctionRows.Count(row => row.IsSelected) + " quyền chức năng";
    public string SaveSummary => TotalSummary;

    private IEnumerable<ListRow> FunctionRows => FunctionGroups.SelectMany(group => group.Permissions);

    public AsyncCommand ShowMenusCommand => ActionCommand(() => SelectTab(true), nameof(ShowMenusCommand));
    public AsyncCommand ShowFunctionsCommand => ActionCommand(() => SelectTab(false), nameof(ShowFunctionsCommand));
    public AsyncCommand ShowMobileCommand => ActionCommand(() => SelectPlatform(true), nameof(ShowMobileCommand));
    public AsyncCommand ShowWpfCommand => ActionCommand(() => SelectPlatform(false), nameof(ShowWpfCommand));
    public AsyncCommand SaveCommand => Command(async () =>
    {
        // Captured before any await, so a reload that starts while saving cannot change which path
        // this save takes.
        var loaded = _loaded;
        CanEdit = false;
        UpdateEnabledStates();
        var state = await _service.LoadPermissionsAsync();
        var user = state.Users.FirstOrDefault(user => user.Id == _userId)
                   ?? throw new ValidationException("Không tìm thấy tài khoản.");
        // These checks run against freshly loaded state, so a missing user or an admin target is
        // reported before the not-loaded error.
        if (user.IsAdmin || IsTargetAdmin) throw new ValidationException("Admin duy nhất có toàn quyền và không cần phân quyền.");
        if (!loaded) throw new PermissionException("Chỉ Admin được quản lý phân quyền.");
        CanEdit = true;
        UpdateEnabledStates();
        // Every id this editor shows, plus the two app ids, counts as owned by the editor; grants
        // outside this set are kept untouched.
        var editedIds = MobileMenus.Concat(WpfMenus).Concat(FunctionRows)
            .Select(row => (int)row.Id)
            .Concat([(int)MenuId.MobileApp, (int)MenuId.WpfApp])
            .ToHashSet();
        // The WPF row with Id 10350 is left out of the selection. Because its id is also in
        // editedIds, any existing grant of it from the WPF rows is not carried over.
        var selected = MobileMenus.Where(row => row.IsSelected).Concat(WpfMenus.Where(row => row.IsSelected && row.Id != 10350))
            .Concat(FunctionRows.Where(row => row.IsSelected)).Select(row => (int)row.Id);
        // Example: DelegateIds {1, 5, MobileApp}, editor rows {5, 6}, only 6 ticked, Mobile off.
        // The kept ids are {1}, giving {1, 6}, and MobileApp is not re-added.
        var ids = user.DelegateIds.Where(id => !editedIds.Contains(id)).Concat(selected).ToList();
        if (MobileEnabled) ids.Add((int)MenuId.MobileApp);
        if (WpfEnabled) ids.Add((int)MenuId.WpfApp);
        if (!await ConfirmSaveAsync("Lưu phân quyền ứng dụng, menu và chức năng của " + TargetName + "?")) return;
        // Distinct removes duplicates that arise when a kept id also appears in the selection.
        await _service.SavePermissionsAsync(_userId, ids.Distinct().ToArray());
        // With no session user after saving, the app navigates to login instead of finishing the
        // edit.
        if (Ui.Session.User is null) await Ui.Navigation.ShowLoginAsync();
        else await CompleteEditAsync();
    }, nameof(SaveCommand));

    public override Task LoadAsync() => RunAsync(async () =>
    {
        // Clearing first stops a reload from appending a second copy of every row.
        ClearTarget();
        var state = await _service.LoadPermissionsAsync();
        var user = state.Users.FirstOrDefault(item => item.Id == _userId) ?? throw new ValidationException("Không tìm thấy tài khoản.");
        TargetName = user.FullName;
        TargetAccount = user.UserName;
        TargetInitials = user.Initials;
        TargetRole = state.UserTypes.FirstOrDefault(role => role.Id == user.UserTypeId)?.Name ?? "";
        IsTargetAdmin = user.IsAdmin;
        // CanEdit must be set before rows are built, because PermissionRow copies it into each
        // row's IsEnabled.
        CanEdit = !IsTargetAdmin;
        // These toggles run UpdateEnabledStates while the collections are still empty; the call
        // after the rows are built applies them.
        MobileEnabled = user.DelegateIds.Contains((int)MenuId.MobileApp);
        WpfEnabled = user.DelegateIds.Contains((int)MenuId.WpfApp);
        foreach (var permission in PermissionCatalog.MobileMenus) MobileMenus.Add(PermissionRow(permission, user));
        foreach (var permission in PermissionCatalog.WpfMenus)
        {
            var row = PermissionRow(permission, user, permission.Id == 10350 ? "Chỉ Admin" : "");
            // A non-admin target never starts with the 10350 row ticked, even if they hold that
            // id.
            if (!IsTargetAdmin && permission.Id == 10350) row.IsSelected = false;
            WpfMenus.Add(row);
        }
        FunctionGroups.Add(new FunctionPermissionGroup(
            "Công nhân",
            ActionRow(ActionPermission.CreateWorker, user),
            ActionRow(ActionPermission.EditWorker, user),
            ActionRow(ActionPermission.DeleteWorker, user),
            true));
        FunctionGroups.Add(new FunctionPermissionGroup(
            "Chấm công",
            ActionRow(ActionPermission.CreateAttendance, user),
            new ListRow { Name = "—", IsEnabled = false },
            ActionRow(ActionPermission.DeleteAttendance, user),
            false));
        FunctionGroups.Add(new FunctionPermissionGroup(
            "Sản phẩm chấm công",
            ActionRow(ActionPermission.CreateWork, user),
            ActionRow(ActionPermission.EditWork, user),
            ActionRow(ActionPermission.DeleteWork, user),
            true));
        _loaded = true;
        UpdateEnabledStates();
        // The snapshot records both toggles and the selected ids sorted, so the same set of ticks
        // compares equal whatever the row order. The second lambda restores that snapshot onto the
        // current rows.
        TrackEdits(() => new
            {
                MobileEnabled,
                WpfEnabled,
                Selected = EditValues.Capture(MobileMenus.Concat(WpfMenus).Concat(FunctionRows).Where(row => row.IsSelected).Select(row => row.Id).Order())
            },
            original =>
            {
                MobileEnabled = original.MobileEnabled;
                WpfEnabled = original.WpfEnabled;
                var selected = original.Selected.ToHashSet();
                foreach (var row in MobileMenus.Concat(WpfMenus).Concat(FunctionRows)) row.IsSelected = selected.Contains(row.Id);
                UpdateEnabledStates();
            });
    });

    /// <summary>
    /// Single throws unless the catalog has exactly one definition with the action's id.
    /// </summary>
    private ListRow ActionRow(ActionPermission action, Core.Models.AppUser user) => PermissionRow(
        PermissionCatalog.Actions.Single(permission => permission.Id == (int)action), user);

    private ListRow PermissionRow(PermissionDefinition permission, Core.Models.AppUser user, string metadata = "")
    {
        var row = new ListRow { Id = permission.Id, Name = permission.Title, Metadata = metadata };
        // Admins show every row ticked regardless of DelegateIds.
        row.IsSelected = user.IsAdmin || user.DelegateIds.Contains(permission.Id);
        row.IsEnabled = CanEdit;
        // Keeps the count texts live as each box is ticked.
        row.PropertyChanged += (_, args) => { if (args.PropertyName == nameof(ListRow.IsSelected)) NotifyCounts(); };
        return row;
    }

    private void SelectTab(bool menus)
    {
        _menuTab = menus;
        // All four names derive from _menuTab, so each must be raised.
        foreach (var name in new[] { nameof(MenuTabSelected), nameof(ActionsTabSelected), nameof(IsMenusTab), nameof(IsFunctionsTab) }) Changed(name);
    }

    private void SelectPlatform(bool mobile)
    {
        _mobilePlatform = mobile;
        Changed(nameof(IsMobilePlatform));
        Changed(nameof(IsWpfPlatform));
        Changed(nameof(MenuCountText));
        Changed(nameof(MenuSummary));
    }

    private void UpdateEnabledStates()
    {
        foreach (var row in MobileMenus) row.IsEnabled = CanEdit && MobileEnabled;
        // Menu rows are editable only while their app is enabled, and the 10350 row never is.
        foreach (var row in WpfMenus) row.IsEnabled = CanEdit && WpfEnabled && row.Id != 10350;
        foreach (var row in FunctionRows) row.IsEnabled = CanEdit;
        NotifyCounts();
    }

    private void NotifyCounts()
    {
        foreach (var name in new[]
        {
            nameof(MenuCountText), nameof(MobileCountText), nameof(WpfCountText), nameof(FunctionCountText),
            nameof(MenuSummary), nameof(FunctionSummary), nameof(TotalSummary), nameof(SaveSummary)
        }) Changed(name);
    }

    private void ClearTarget()
    {
        _loaded = false;
        CanEdit = false;
        TargetName = "";
        TargetAccount = "";
        TargetInitials = "";
        TargetRole = "";
        IsTargetAdmin = false;
        MobileMenus.Clear();
        WpfMenus.Clear();
        FunctionGroups.Clear();
        MobileEnabled = false;
        WpfEnabled = false;
        NotifyCounts();
    }
}
