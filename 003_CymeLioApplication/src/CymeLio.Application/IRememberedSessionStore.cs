/*
 * Reads an optional RememberedSession, which may be null, and saves one.
 */
namespace CymeLio.Application;

public interface IRememberedSessionStore
{
    Task<RememberedSession?> ReadAsync();
    Task SaveAsync(RememberedSession session);
}
