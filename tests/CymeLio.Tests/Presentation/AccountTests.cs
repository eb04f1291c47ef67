/*
 * Checks that the account service changes the signed-in user's password only when the current
 * password is given correctly. It also checks that a short new password is refused and that the
 * stored hash is replaced.
 */
using CymeLio.Application.Services;
using CymeLio.Core.Rules;
using CymeLio.Infrastructure.Security;

namespace CymeLio.Tests.Presentation;

public class AccountTests
{
    [Fact]
    public async Task AccountService_changes_the_own_password_only_with_the_current_one()
    {
        var hasher = new PasswordHasher();
        // The seed runs before the fixture builds its store, so user 7, the signed-in admin,
        // starts with a real salted hash of the old password.
        var f = new PresentationFixture(state => state.Users.Single(user => user.Id == 7).Password = hasher.Hash("matkhau-cu"));
        // The fixture's single UI object fills three constructor slots, each as a different
        // interface.
        var accounts = new AccountService(f.Store, hasher, f.Session, f.Ui, f.Ui, f.Ui);

        // A wrong current password is refused with a validation error before any length check on
        // the new one.
        var wrong = await Assert.ThrowsAsync<ValidationException>(() => accounts.ChangePasswordAsync("sai-mat-khau", "matkhau-moi"));
        Assert.Equal("Mật khẩu hiện tại không đúng.", wrong.Message);
        await Assert.ThrowsAsync<ValidationException>(() => accounts.ChangePasswordAsync("matkhau-cu", "ngan")); // under 8 characters

        // Both passwords are valid here, so the change goes through.
        await accounts.ChangePasswordAsync("matkhau-cu", "matkhau-moi");
        var stored = (await f.Store.ReadAsync()).Users.Single(user => user.Id == 7).Password;
        // The store now holds a hash that verifies only the new password.
        Assert.True(hasher.Verify("matkhau-moi", stored));
        Assert.False(hasher.Verify("matkhau-cu", stored));
    }
}
