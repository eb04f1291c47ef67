/*
 * Hashes passwords with PBKDF2-SHA256 and verifies them against the stored string. The iteration
 * count, salt and key length are taken from that string, so hashes made with other counts still
 * verify. Stamp gives a hex SHA-256 of the stored hash.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using CymeLio.Application;

namespace CymeLio.Infrastructure.Security;

/// <summary>PBKDF2-SHA256 with a random salt, stored as "pbkdf2-sha256$iterations$salt$key" (Base64).</summary>
public sealed class PasswordHasher : IPasswordHasher
{
    private const int Iterations = 100_000;

    public string Hash(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var key = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
        return string.Join('$', "pbkdf2-sha256", Iterations.ToString(CultureInfo.InvariantCulture), Convert.ToBase64String(salt), Convert.ToBase64String(key));
    }

    public bool Verify(string password, string hash)
    {
        // Any other shape, a signed or non-numeric count, or a zero count returns false instead of
        // throwing.
        if (hash?.Split('$') is not ["pbkdf2-sha256", var rounds, var salt, var key] ||
            !int.TryParse(rounds, NumberStyles.None, CultureInfo.InvariantCulture, out var iterations) || iterations <= 0)
            return false;
        try
        {
            var expected = Convert.FromBase64String(key);
            var actual = Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(salt), iterations, HashAlgorithmName.SHA256, expected.Length);
            // An empty stored key fails. FixedTimeEquals takes the same time wherever the bytes
            // differ.
            return expected.Length > 0 && CryptographicOperations.FixedTimeEquals(actual, expected);
        }
        catch (FormatException) { return false; }
    }

    /// <summary>A digest of the stored hash: it changes when the password changes.</summary>
    public string Stamp(string hash) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(hash ?? "")));
}
