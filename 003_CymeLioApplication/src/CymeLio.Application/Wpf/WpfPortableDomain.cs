/*
 * Immutable records for a work reward entry, a request to change one, and the result returned for
 * that request.
 */
using System;

namespace CymeLio.Application;

public sealed record WpfWorkReward(long Id,long WorkerId,long FactoryId,DateOnly Date,long Price,string Note,int IsDone,long CreatedByUserId,DateTimeOffset CreatedDateTime);
/// <summary>
/// Id comes last so callers can omit it and get 0.
/// </summary>
public sealed record WpfWorkRewardMutation(Guid RequestId,Guid DatabaseId,string BundleId,string Scope,long WorkerId,long FactoryId,DateOnly Date,long Price,string Note,long Id=0);
/// <summary>
/// ReleasedBundleId is nullable, unlike the other identifiers.
/// </summary>
public sealed record WpfWorkRewardResult(Guid RequestId,string RequestHash,Guid DatabaseId,string Scope,bool Accepted,string Message,WpfWorkReward Reward,bool IsDeleted,Guid? ReleasedBundleId);
