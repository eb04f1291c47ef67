/*
 * Immutable positional records carry request data for device changes, device creation, release
 * input, version policy batches and release publishing; records compare by value.
 */
namespace CymeLio.Application;

public sealed record DeviceMutation(Guid RequestId, long Revision, string Action, string Reason = "", long? ReleaseId = null);
public sealed record CreateDeviceRequest(Guid RequestId, long UserId, string Channel = "production");
/// <summary>
/// AdditionalBuilds defaults to null, not an empty array, so readers must handle null.
/// </summary>
public sealed record ReleaseInput(Guid RequestId, string Scope, string Channel, string Version, string Build, long ReleaseOrder, string UpdateUrl, string Notes = "", string[]? AdditionalBuilds = null);
public sealed record PolicyChange(string Scope, string Channel, long Revision, long CurrentReleaseId, long MinReleaseId);
/// <summary>
/// Record equality compares the Policies array by reference, not by element.
/// </summary>
public sealed record VersionPolicyRequest(Guid RequestId, PolicyChange[] Policies, string Reason);
public sealed record PublishReleaseRequest(Guid RequestId, long ReleaseId);
