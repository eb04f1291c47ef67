/*
 * Manages user accounts: it loads them with passwords blanked, saves account details and password
 * hashes, sets per-user menu permissions, and grants a fixed attendance-manager permission set for
 * factories 1 and 5. When the store is remote, each write is sent as a RemoteCall. Otherwise it
 * runs a validate-and-mutate delegate inside the base class's ChangeAsync, which also receives an
 * audit operation name and text. After a save, RefreshCurrentUser re-signs or signs out the
 * session when the changed account is the signed-in one, so the session does not keep an outdated
 * copy of that user.
 */
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;

namespace CymeLio.Application.Services;

public sealed class UserService(IAppStore store, CurrentSession session, IVietnamClock clock, IAuditWriter audit, IDeviceContextProvider device, IPasswordHasher passwords) : ServiceBase(store, session, clock, audit, device)
{
    private readonly IPasswordHasher passwords = passwords;
    /// <summary>
    /// In a device-provisioning store, a new account saved without a password is given a random one
    /// in SaveWithResultAsync.
    /// </summary>
    public bool UsesDeviceActivation => Store is IRemoteAppStore or IDeviceProvisioningStore;
    public const string WpfAttendanceManagerOperation = "users.wpf-attendance-manager";
    public async Task<AppState> LoadAsync()
    {
        var state = await ReadAsync(MenuId.Users);
        // Every user is replaced by a copy with an empty Password, so stored hashes are not
        // returned by a load.
        state.Users = [.. state.Users.Select(item => item with { Password = "" })];
        return state;
    }
    public async Task<AppState> LoadPermissionsAsync()
    {
        var state = await LoadAsync();
        // The admin check uses the state just loaded; a non-admin gets a PermissionException.
        RequireAdmin(state);
        return state;
    }
    public async Task<long> SaveAsync(AppUser input, string? newPassword)
    {
        // The remote branch returns only the id reported by the call; the local branch reuses
        // SaveWithResultAsync and takes the saved record's Id.
        if (Store is IRemoteAppStore remote) return await RemoteIdAsync(remote, new RemoteCall("users.save") { User = input, Password = newPassword });
        return (await SaveWithResultAsync(input, newPassword)).Id;
    }
    public async Task<AppUser> SaveWithResultAsync(AppUser input, string? newPassword)
    {
        if (Store is IRemoteAppStore remote)
        {
            var reply = await remote.InvokeAsync(new RemoteCall("users.save") { User = input, Password = newPassword });
            // If the reply carries no user, the full remote state is read and the user is looked
            // up by the returned id; Single throws if it is absent.
            var remoteSaved = reply.User ?? (await remote.ReadAsync()).Users.Single(item => item.Id == reply.Id);
            RefreshCurrentUser(remoteSaved);
            return remoteSaved;
        }
        Services.AuthenticationService.ValidateUserName(input.UserName);
        // For a new account with no password, 32 random bytes are Base64-encoded into a
        // 44-character password, so the validation and hashing below still run.
        if (input.Id == 0 && Store is IDeviceProvisioningStore && string.IsNullOrEmpty(newPassword)) newPassword = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        // A password is validated when creating, or when a non-empty one is supplied for an
        // existing account; an empty one on update keeps the stored hash.
        if (input.Id == 0 || !string.IsNullOrEmpty(newPassword)) Services.AuthenticationService.ValidatePassword(newPassword);
        // Hashing runs on the thread pool before ChangeAsync, so the hash is not computed inside
        // the change delegate.
        var hash = string.IsNullOrEmpty(newPassword) ? null : await Task.Run(() => passwords.Hash(newPassword));
        // The operation is "users.password.change" only for an existing user with a new hash;
        // creates and plain edits log "users.save".
        var saved = await ChangeAsync(MenuId.Users, input.Id > 0 && hash != null ? "users.password.change" : "users.save", (input.Id > 0 && hash != null ? "Đổi mật khẩu tài khoản " : "Lưu tài khoản ") + input.UserName, (state, current) =>
        {
            if (string.IsNullOrWhiteSpace(input.FullName)) throw new ValidationException("Nhập họ và tên tài khoản.", nameof(AppUser.FullName));
            Require(state.UserTypes.Any(item => item.Id == input.UserTypeId && item.IsActive), "Loại tài khoản không hợp lệ.");
            var previous = state.Users.FirstOrDefault(item => item.Id == input.Id);
            Require(input.Id == 0 || previous is not null, "Không tìm thấy tài khoản.");
            // The trimmed name is compared case-insensitively with other active users only, so a
            // name held by an inactive account can be reused.
            if (state.Users.Any(item => item.Id != input.Id && item.IsActive && string.Equals(item.UserName, input.UserName.Trim(), StringComparison.OrdinalIgnoreCase)))
                throw new ValidationException("Tên đăng nhập đã tồn tại.", nameof(AppUser.UserName));
            if (!current.IsAdmin)
            {
                // Without admin rights, an actor can neither touch the admin account nor grant
                // admin, and can never change an existing user's type.
                Require(previous?.IsAdmin != true && !input.IsAdmin, "Chỉ Admin được quản lý tài khoản Admin.");
                Require(previous is null || input.UserTypeId == previous.UserTypeId, "Chỉ Admin được thay đổi loại tài khoản.");
            }
            // The existing admin must stay admin and active; any other account, new or existing,
            // cannot become admin, which keeps at most one admin.
            if (previous?.IsAdmin == true)
            {
                Require(input.IsAdmin, "Không được thay đổi loại tài khoản Admin duy nhất.");
                Require(input.IsActive, "Không được ngừng sử dụng tài khoản Admin duy nhất.");
            }
            else Require(!input.IsAdmin, "Ứng dụng chỉ có một tài khoản Admin. Không được tạo hoặc cấp thêm Admin.");
            // DelegateIds and FactoryGrants are copied from the previous record, or empty for a
            // new user, so this path never changes permissions. Password falls back to the stored
            // hash, and a new user without one throws. The admin's type is fixed to 1.
            var saved = input with
            {
                Id = previous?.Id ?? state.AllocateId(state.Users), UserName = input.UserName.Trim(), FullName = input.FullName.Trim(),
                Password = hash ?? previous?.Password ?? throw new ValidationException("Nhập mật khẩu."),
                DelegateIds = previous?.DelegateIds ?? [], FactoryGrants = previous?.FactoryGrants ?? [],
                UserTypeId = previous?.IsAdmin == true ? 1 : input.UserTypeId
            };
            if (previous is not null) state.Users.Remove(previous);
            state.Users.Add(saved);
            return saved;
        }, "{}", "users", input.Id);
        RefreshCurrentUser(saved);
        // The spread builds a new DelegateIds array, so the caller does not share the stored one.
        return saved with { Password = "", DelegateIds = [.. saved.DelegateIds] };
    }
    public async Task<int> SavePermissionsAsync(long userId, IReadOnlyCollection<int> menuIds, PermissionArea? area = null)
    {
        if (Store is IRemoteAppStore remote) return await RemoteCountAsync(remote, new RemoteCall("users.permissions") { Id = userId, Permissions = [.. menuIds], Area = area });
        // The local count is the length of the filtered DelegateIds, so it can be smaller than
        // menuIds.Count.
        return (await SavePermissionsWithResultAsync(userId, menuIds, area)).DelegateIds.Length;
    }
    public async Task<AppUser> SavePermissionsWithResultAsync(long userId, IReadOnlyCollection<int> menuIds, PermissionArea? area = null, int[]? editablePermissions = null)
    {
        if (Store is IRemoteAppStore remote)
        {
            var reply = await remote.InvokeAsync(new RemoteCall("users.permissions") { Id = userId, Permissions = [.. menuIds], Area = area, EditablePermissions = editablePermissions });
            var remoteSaved = reply.User ?? (await remote.ReadAsync()).Users.Single(item => item.Id == userId);
            RefreshCurrentUser(remoteSaved);
            return remoteSaved;
        }
        var saved = await ChangeAsync(MenuId.Users, "users.permissions", "Phân quyền chức năng tài khoản " + userId,
            (state, _) =>
            {
                RequireAdmin(state);
                var user = state.Users.Single(item => item.Id == userId);
                // Each id is resolved to a menu through PermissionCatalog.WpfMenus, or cast
                // directly to MenuId when it is not listed there. It is kept only if that menu
                // supports the session's active factory; unsupported ids are dropped without
                // error.
                user.DelegateIds = [.. menuIds.Where(id =>
                {
                    var menu = PermissionCatalog.WpfMenus.FirstOrDefault(item => item.Id == id)?.Menu;
                    return MenuCatalog.SupportsFactory(menu ?? (MenuId)id, Session.ActiveFactoryId);
                })];
                return user;
            }, "{}", "users", userId);
        RefreshCurrentUser(saved);
        return saved with { Password = "", DelegateIds = [.. saved.DelegateIds] };
    }

    public static void RequireWpfAttendanceManagerAccess(AppState state, CurrentSession session)
    {
        var actor = Access.Require(state, session, MenuId.Users, true);
        var allowedFactories = new long[] { 1, 5 };
        // Access passes only on Mobile, with ActiveFactoryId 0, and when the actor holds grants
        // for both factory 1 and factory 5.
        if (session.Platform != AppPlatform.Mobile || session.ActiveFactoryId != 0
            || !allowedFactories.All(f => actor.FactoryGrants.Any(g => g.FactoryId == f)))
            throw new PermissionException("Chỉ Admin Mobile có quyền ở cả hai xưởng được cấp mẫu Quản lý chấm công.");
    }

    public async Task<AppUser> ApplyWpfAttendanceManagerAsync(long userId)
    {
        var saved = await ChangeAsync(MenuId.Users, WpfAttendanceManagerOperation, "Cấp mẫu Quản lý chấm công WinApp X1, X5", (state, _) =>
        {
            // The access check runs inside the delegate, against the state being changed.
            RequireWpfAttendanceManagerAccess(state, Session);
            var user = state.Users.SingleOrDefault(u => u.Id == userId) ?? throw new ValidationException("Không tìm thấy tài khoản.");
            Require(!user.IsAdmin && user.IsActive, "Chọn tài khoản đang sử dụng ngoài Admin.");
            // Existing grants are keyed by factory id; ToDictionary throws if a factory appears
            // twice.
            var grants = user.FactoryGrants.ToDictionary(g => g.FactoryId);
            foreach (var factory in new long[] { 1, 5 })
            {
                Require(state.Factories.Any(f => f.Id == factory && f.IsActived), "Cả hai xưởng phải đang hoạt động.");
                // The set starts from the factory's current permissions, so the template only adds
                // ids and never removes any.
                var selected = grants.GetValueOrDefault(factory)?.PermissionIds.ToHashSet() ?? [];
                // Each attendance menu the factory supports contributes its Wpf menu permission;
                // the null-forgiving operator assumes every such menu has one.
                foreach (var m in MenuCatalog.All.Where(m => MenuCatalog.IsAttendance(m.Id) && MenuCatalog.SupportsFactory(m.Id, factory)))
                    selected.Add(PermissionCatalog.MenuPermission(AppPlatform.Wpf, m.Id)!.Value);
                selected.UnionWith([(int)WpfMenuId.Workers, (int)WpfMenuId.Parts, (int)ActionPermission.CreateWpfAttendance, (int)ActionPermission.WpfReadOnlyCatalogs]);
                // The ids are stored sorted, and the grant replaces any earlier one for that
                // factory.
                grants[factory] = new FactoryGrant { FactoryId = factory, PermissionIds = [.. selected.Order()] };
            }
            user.FactoryGrants = [.. grants.Values.OrderBy(g => g.FactoryId)];
            // The Wpf platform value is added to DelegateIds, with duplicates removed and the
            // result sorted, so repeated calls leave the same list.
            user.DelegateIds = [.. user.DelegateIds.Append((int)AppPlatform.Wpf).Distinct().Order()];
            return user;
        }, "{}", "users", userId);
        return saved with { Password = "" };
    }

    private void RefreshCurrentUser(AppUser saved)
    {
        if (saved.Id != Session.User?.Id) return;
        // If the updated account can still use the session's platform, the session is re-signed
        // with the new record; otherwise it is signed out.
        if (Access.CanUsePlatform(saved, Session.Platform)) Session.SignIn(saved);
        else Session.SignOut();
    }
    private void RequireAdmin(AppState state)
    {
        if (!Access.Require(state, Session, MenuId.Users).IsAdmin) throw new PermissionException("Chỉ Admin được quản lý phân quyền.");
    }
}
