/*
 * Pairs a user id with that user's password as one value.
 */
namespace CymeLio.Application;

public sealed record CurrentCredential(long UserId, string Password);
