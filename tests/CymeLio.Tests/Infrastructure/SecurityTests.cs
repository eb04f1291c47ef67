/*
 * Tests for password hashing and for redaction of logged text. The hashing test establishes that
 * each hash carries its own salt, and that the stamp is derived from a stored hash without
 * revealing it. The redaction test checks JSON secret fields, bearer tokens, the length cap and
 * null input.
 */
using CymeLio.Infrastructure.Diagnostics;
using CymeLio.Infrastructure.Security;

namespace CymeLio.Tests.Infrastructure;

public class PasswordHasherTests
{
    [Fact]
    public void Verifies_its_own_salted_hash_and_refuses_another_password()
    {
        var hasher = new PasswordHasher();
        // Only the hash is kept from here on; the later calls check it against the right password
        // and a wrong one.
        var hash = hasher.Hash("mật-khẩu-1");
        Assert.True(hasher.Verify("mật-khẩu-1", hash));
        Assert.False(hasher.Verify("mật-khẩu-2", hash));
        // A second hash of the same password must differ, which only holds if every hash gets a
        // fresh salt.
        Assert.NotEqual(hash, hasher.Hash("mật-khẩu-1"));
        // A plain password passed where a hash is expected must not verify, even though it equals
        // the password itself.
        Assert.False(hasher.Verify("mật-khẩu-1", "mật-khẩu-1"));
    }

    [Fact]
    public void Stamp_follows_the_stored_hash()
    {
        var hasher = new PasswordHasher();
        var hash = hasher.Hash("a");
        // The stamp is a pure function of the stored hash: the same hash gives the same stamp each
        // time.
        Assert.Equal(hasher.Stamp(hash), hasher.Stamp(hash));
        // A new hash of the same password gives a new stamp, so changing or resetting a password
        // changes the stamp.
        Assert.NotEqual(hasher.Stamp(hash), hasher.Stamp(hasher.Hash("a")));
        // The stamp must not embed the hash text.
        Assert.DoesNotContain(hash, hasher.Stamp(hash));
    }
}

public class RedactionTests
{
    [Fact]
    public void Masks_secret_fields_and_bearer_tokens_and_caps_length()
    {
        // Only the value of the password field is masked; the key and the other fields keep their
        // text.
        Assert.Equal("{\"userName\":\"an\",\"password\":\"[ĐÃ ẨN]\"}", Redaction.Sanitize("{\"userName\":\"an\",\"password\":\"123\"}", 1000));
        Assert.Equal("Authorization: Bearer [ĐÃ ẨN]", Redaction.Text("Authorization: Bearer abc.def", 1000));
        // A cap of 3 cuts "abcdef" to its first three characters.
        Assert.Equal("abc", Redaction.Text("abcdef", 3));
        // Null input passes through as null rather than becoming an empty string.
        Assert.Null(Redaction.Text(null, 10));
    }
}
