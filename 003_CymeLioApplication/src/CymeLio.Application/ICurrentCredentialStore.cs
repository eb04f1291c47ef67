/*
 * Reads a password per user id, saves one with a remember flag, and clears without an id.
 */
namespace CymeLio.Application;

public interface ICurrentCredentialStore
{
    Task<string?> ReadAsync(long userId);
    Task SaveAsync(long userId, string password, bool remember);
    Task ClearAsync();
}
