/*
 * Changes the signed-in user's password. The new password is validated first. A remote store
 * receives the change as one call. A local store has the password hashed off the calling thread,
 * checks the current password inside the update and queues an audit entry, which is flushed
 * afterwards.
 */
using CymeLio.Core.Models;
using CymeLio.Core.Rules;

namespace CymeLio.Application.Services;

/// <summary>The signed-in user's own account: change of password (no Users menu right needed).</summary>
public sealed class AccountService(
    IAppStore store,
    IPasswordHasher passwords,
    CurrentSession session,
    IVietnamClock clock,
    IAuditWriter audit,
    IDeviceContextProvider device)
{
    public static void ValidateNewPassword(string password) => AuthenticationService.ValidatePassword(password);

    public async Task ChangePasswordAsync(string currentPassword, string newPassword)
    {
        ValidateNewPassword(newPassword);
        var user = session.User ?? throw new PermissionException("Vui lòng đăng nhập lại.");
        session.BeginAction("users.password.change");
        if (store is IRemoteAppStore remote)
        {
            await remote.InvokeAsync(new RemoteCall("users.password.change")
                { Id = user.Id, CurrentPassword = currentPassword, Password = newPassword });
            return;
        }
        // The hash is made on a worker thread before the update, so the update delegate only
        // verifies and assigns.
        var hash = await Task.Run(() => passwords.Hash(newPassword));
        var dispatcher = new AuditDispatcher(store, audit, session, clock, device);
        await store.UpdateAsync(state =>
        {
            var current = Access.Require(state, session);
            // A wrong current password throws out of the delegate, so the update is not kept and
            // no audit entry is queued.
            if (!passwords.Verify(currentPassword, current.Password))
                throw new ValidationException("Mật khẩu hiện tại không đúng.", "CurrentPassword");
            current.Password = hash;
            state.PendingAudit.Add(dispatcher.Create("users.password.change", "Đổi mật khẩu tài khoản " + current.UserName,
                true, "Đã lưu thành công", "{\"passwordChanged\":true}") with { EntityType = "users", EntityId = current.Id });
            return true;
        });
        // The flush runs only after UpdateAsync has returned, so the audit is sent once the change
        // is stored.
        await dispatcher.FlushAsync();
    }
}
