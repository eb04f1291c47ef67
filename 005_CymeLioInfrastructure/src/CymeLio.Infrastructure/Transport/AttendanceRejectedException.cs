using CymeLio.Core.Rules;

namespace CymeLio.Infrastructure.Transport;

/// <summary>An attendance save the server rejected.</summary>
public sealed class AttendanceRejectedException(string message) : ValidationException(message)
{
}

/// <summary>A group member change the server rejected.</summary>
public sealed class GroupMemberChangeRejectedException(string message) : ValidationException(message)
{
}
