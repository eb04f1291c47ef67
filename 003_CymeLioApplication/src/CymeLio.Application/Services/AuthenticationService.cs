/*
 * Handles sign-in for the app against either a local data store or a server-backed store:
 * first-admin setup, login, restoring a remembered session, logout and session checks. Each public
 * operation branches on whether the store is an IRemoteAppStore. The remote path hands the work to
 * the server, while the local path checks users, password hashes and platform access itself and
 * updates the shared CurrentSession. Audit entries go through a fresh AuditDispatcher each time.
 * When the optional credential store is supplied, it holds a hash of the last login password keyed
 * by user id, and restore logs out when no such credential exists.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using CymeLio.Core.Models;
using CymeLio.Core.Navigation;
using CymeLio.Core.Rules;

namespace CymeLio.Application.Services;

public sealed class AuthenticationService(
    IAppStore store,
    IPasswordHasher passwords,
    IRememberedSessionStore remembered,
    CurrentSession session,
    IVietnamClock clock,
    IAuditWriter audit,
    IDeviceContextProvider device,
    ICurrentCredentialStore credentials = null)
{
    public bool UsesServer => store is IRemoteAppStore;
    public IDeviceAccessStore DeviceAdministration => store as IDeviceAccessStore;

    /// <summary>
    /// Setup is needed only for a local store with no users; a remote store always reports false.
    /// </summary>
    public async Task<bool> NeedsSetupAsync()
        => store is not IRemoteAppStore && !(await store.ReadAsync()).Users.Any();

    public async Task<AppUser> CreateFirstAdminAsync(string userName, string password, string fullName)
    {
        if (store is IRemoteAppStore) throw new ValidationException("Tài khoản Admin được thiết lập trên máy chủ.");
        ValidatePassword(password);
        ValidateUserName(userName);
        if (string.IsNullOrWhiteSpace(fullName)) throw new ValidationException("Nhập họ và tên Admin.");
        // The hash is computed before entering the store update, so the slow hashing does not run
        // inside the update callback.
        var hash = await Task.Run(() => passwords.Hash(password));
        var created = await store.UpdateAsync(state =>
        {
            // Repeating the empty-users check inside the update makes the check run against the
            // state actually being written.
            if (state.Users.Count > 0) throw new ValidationException("Ứng dụng đã có tài khoản Admin.");
            var user = new AppUser
            {
                Id = 1,
                UserTypeId = 1,
                UserName = userName.Trim(),
                Password = hash,
                FullName = fullName.Trim(),
                DelegateIds = [.. PermissionCatalog.AllIds]
            };
            state.Users.Add(user);
            session.BeginAction("auth.setup");
            // The audit entry is queued in PendingAudit as part of the same update and only sent
            // by the FlushAsync call after the update returns.
            state.PendingAudit.Add(new AuditDispatcher(store, audit, session, clock, device)
                .Create("auth.setup", "Tạo tài khoản Admin ban đầu " + user.UserName, true, "Thành công") with
                {
                    UserId = user.Id,
                    UserName = user.FullName,
                    AccountName = user.UserName
                });
            // The returned copy has the password hash blanked.
            return user with { Password = "" };
        });
        await new AuditDispatcher(store, audit, session, clock, device).FlushAsync();
        return created;
    }

    public async Task<AppUser> LoginAsync(string userName, string password, bool remember)
    {
        // Saved credentials are cleared before any attempt, so a failed login leaves none behind.
        if (credentials is not null) await credentials.ClearAsync();
        if (store is IRemoteAppStore remote)
        {
            var remoteUser = await remote.LoginAsync(userName, password, remember);
            if (credentials is not null) await credentials.SaveAsync(remoteUser.Id, await Task.Run(() => passwords.Hash(password)), remember);
            return remoteUser;
        }
        var state = await store.ReadAsync();
        // Only active users match, comparing the trimmed name case-insensitively, so " Admin "
        // finds "admin".
        var user = state.Users.FirstOrDefault(item => item.IsActive && string.Equals(item.UserName, userName.Trim(), StringComparison.OrdinalIgnoreCase));
        var valid = user is not null && await Task.Run(() => passwords.Verify(password, user.Password));
        var allowed = valid && Access.CanUsePlatform(user, session.Platform);
        // The session is reset and then signed in only when allowed, so the audit record below is
        // attributed to the user on success and to no one on failure.
        session.SignOut();
        if (allowed) session.SignIn(user);
        session.BeginAction("auth.login");
        await new AuditDispatcher(store, audit, session, clock, device).RecordAsync("auth.login",
            "Đăng nhập tài khoản " + userName.Trim(), allowed, allowed ? "Thành công" :
            valid ? Access.PlatformDeniedMessage(session.Platform) : "Không thành công");
        if (!allowed || user is null)
        {
            session.SignOut();
            await remembered.SaveAsync(null);
            // A wrong name or a wrong password gives one shared message, while correct credentials
            // on a disallowed platform raise a PermissionException instead.
            if (!valid || user is null)
                throw new ValidationException("Tên đăng nhập hoặc mật khẩu không đúng.");
            throw new PermissionException(Access.PlatformDeniedMessage(session.Platform));
        }
        session.SignIn(user);
        await remembered.SaveAsync(
            remember ? new RememberedSession(user.Id, passwords.Stamp(user.Password), clock.Now.AddDays(30)) : null);
        if (credentials is not null) await credentials.SaveAsync(user.Id, await Task.Run(() => passwords.Hash(password)), remember);
        return user with { Password = "" };
    }

    public async Task<AppUser> RestoreAsync()
    {
        if (store is IRemoteAppStore remote)
            return await RestoreWithCredentialAsync(await remote.RestoreAsync());
        var saved = await remembered.ReadAsync();
        if (saved is null) return null;
        var state = await store.ReadAsync();
        var user = state.Users.FirstOrDefault(item => item.Id == saved.UserId && item.IsActive);
        // An expiry equal to the current time already counts as expired.
        if (user is null || saved.ExpiresAt <= clock.Now || passwords.Stamp(user.Password) != saved.AuthenticationStamp)
        {
            session.SignOut();
            await remembered.SaveAsync(null);
            return null;
        }
        if (!Access.CanUsePlatform(user, session.Platform))
        {
            session.SignOut();
            await remembered.SaveAsync(null);
            // A platform denial clears the remembered session and throws rather than returning
            // null.
            throw new PermissionException(Access.PlatformDeniedMessage(session.Platform));
        }
        session.SignIn(user);
        session.BeginAction("auth.restore");
        await new AuditDispatcher(store, audit, session, clock, device).RecordAsync("auth.restore",
            "Khôi phục phiên đăng nhập " + user.FullName, true, "Thành công");
        return await RestoreWithCredentialAsync(user with { Password = "" });
    }

    private async Task<AppUser> RestoreWithCredentialAsync(AppUser user)
    {
        // Without a credential store the user passes through unchanged, including null. With one,
        // a null user or a missing credential forces a full logout.
        if (credentials is not null && (user is null || await credentials.ReadAsync(user.Id) is null))
        {
            await LogoutAsync();
            return null;
        }
        return user;
    }

    public async Task LogoutAsync()
    {
        if (store is IRemoteAppStore remote)
        {
            await remote.LogoutAsync();
            if (credentials is not null) await credentials.ClearAsync();
            return;
        }
        // Audit failures are swallowed, and the nested finally blocks make the sign-out, the
        // remembered-session clear and the credential clear run even if an earlier step throws.
        try
        {
            session.BeginAction("auth.logout");
            try { await new AuditDispatcher(store, audit, session, clock, device).RecordAsync("auth.logout", "Đăng xuất " + session.User?.FullName, true, "Thành công"); }
            catch { }
        }
        finally
        {
            session.SignOut();
            try { await remembered.SaveAsync(null); }
            finally { if (credentials is not null) await credentials.ClearAsync(); }
        }
    }

    public async Task<AppUser> ValidateSessionAsync()
    {
        // The remote path reads its state from the server. Access.Require then resolves the
        // current user from that state and the session, and the result is signed in again to
        // refresh the session.
        var state = store is IRemoteAppStore remote ? await remote.ReadSessionAsync() : await store.ReadAsync();
        var user = Access.Require(state, session);
        session.SignIn(user);
        return user;
    }

    public static void ValidatePassword(string password)
    {
        if (password.Length < 8) throw new ValidationException("Mật khẩu cần ít nhất 8 ký tự.", "Password");
    }

    public static void ValidateUserName(string userName)
    {
        // The trimmed name must be 1–64 characters of letters, digits, '.', '_' or '-'. For
        // example, "an.nguyen" passes, while "an nguyen" fails on the inner space.
        if (string.IsNullOrWhiteSpace(userName) || userName.Trim().Length > 64
            || userName.Trim().Any(character => !char.IsLetterOrDigit(character)
                && character != '.' && character != '_' && character != '-'))
        {
            throw new ValidationException(
                "Tên đăng nhập chỉ gồm chữ, số, dấu chấm, gạch dưới hoặc gạch ngang.",
                "UserName");
        }
    }
}

public sealed record CatalogSaveResult(CatalogInput Item)
{
    /// <summary>
    /// Archived is left out of the serialized JSON when it is null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public Work Archived { get; init; }
}
