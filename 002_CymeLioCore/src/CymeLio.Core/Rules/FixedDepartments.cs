/*
 * Holds an immutable kind, name and order triple with value-based equality.
 */
namespace CymeLio.Core.Rules;

public sealed record FixedDepartment(string Kind, string Name, int Order);
