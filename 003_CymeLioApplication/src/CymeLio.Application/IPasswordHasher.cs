/*
 * Hashes a password, verifies one against a hash, and derives a stamp from a hash.
 */
namespace CymeLio.Application;

public interface IPasswordHasher
{
    string Hash(string password);
    bool Verify(string password, string hash);
    string Stamp(string hash);
}
