/*
 * Takes a deferred AuditEntry factory through AfterCommit and returns nothing to the caller.
 */
using CymeLio.Core.Models;

namespace CymeLio.Application;

public interface ICommitTraceStore
{
    void AfterCommit(Func<AuditEntry> completion);
}
