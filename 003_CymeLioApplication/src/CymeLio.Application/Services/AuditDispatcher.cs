/*
 * Builds audit entries from the current session, device context and clock, queues them in the app
 * store, and writes the queue out through the audit writer. RecordAsync saves each entry to the
 * pending list before flushing, so an entry that cannot be written yet stays stored for a later
 * flush. FlushAsync hides every failure. After a write succeeds, the written entries and the
 * attendance traces they cover are removed from the store.
 */
using System.Text.Json;
using CymeLio.Application.Services;
using CymeLio.Core.Models;
using CymeLio.Core.Rules;

namespace CymeLio.Application.Services;

public sealed class AuditDispatcher(
    IAppStore store,
    IAuditWriter writer,
    CurrentSession session,
    IVietnamClock clock,
    IDeviceContextProvider device)
{
    public AuditEntry Create(
        string operation,
        string description,
        bool success,
        string response,
        string request = "{}") => DeviceMetadata.Read(device) is var context
            ? new(
                Guid.NewGuid(),
                clock.Now,
                session.User?.Id ?? 0,
                operation,
                description,
                context,
                success,
                request,
                $$"""{"message":"{{JsonEncodedText.Encode(response)}}"}""",
                session.CorrelationId)
            {
                FactoryId = session.ActiveFactoryId > 0 ? session.ActiveFactoryId : null,
                SourceDatabaseId = session.DatabaseId == Guid.Empty ? null : session.DatabaseId,
                DeviceInfo = AuditDeviceInfo.FromDevice(context),
                ServerSessionId = session.ServerSessionId == Guid.Empty
                    ? ""
                    : session.ServerSessionId.ToString("D"),
                Application = session.Application,
                UserName = session.User?.FullName ?? "",
                AccountName = session.User?.UserName ?? "",
                SessionId = session.SessionId,
                AppSessionId = session.AppSessionId
            }
            : null!;

    public async Task RecordAsync(
        string operation,
        string description,
        bool success,
        string response,
        string request = "{}",
        string entityType = "",
        long entityId = 0)
    {
        // `with` copies the record and sets the entity fields.
        var entry = Create(operation, description, success, response, request) with
        {
            EntityType = entityType,
            EntityId = entityId
        };
        // The entry is stored before flushing so a failed write does not lose it.
        await store.UpdateAsync(state =>
        {
            state.PendingAudit.Add(entry);
            return true;
        });
        await FlushAsync();
    }

    public async Task FlushAsync()
    {
        try
        {
            await FlushCoreAsync();
        }
        catch (Exception)
        {
        }
    }

    private async Task FlushCoreAsync()
    {
        var state = await store.ReadAsync();
        // At most 100 entries, oldest first, are written per flush.
        var pending = state.PendingAudit.Take(100).ToArray();
        var written = new HashSet<Guid>();
        foreach (var entry in pending)
        {
            try
            {
                await writer.WriteAsync(entry);
                written.Add(entry.Id);
            }
            catch (Exception)
            {
                // Stopping at the first failure keeps order, and the remaining entries stay
                // queued.
                break;
            }
        }
        if (written.Count > 0)
        {
            await store.UpdateAsync(state =>
            {
                // Keeps the highest written revision per trace id. A stored trace is dropped only
                // if that revision is at least its own, e.g. written 3 with stored 4 keeps the
                // trace.
                var archived = pending
                    .Where(entry => written.Contains(entry.Id) && entry.AttendanceTrace is not null)
                    .Select(entry => entry.AttendanceTrace!)
                    .GroupBy(trace => trace.Id)
                    .ToDictionary(group => group.Key, group => group.Max(trace => trace.Revision));
                state.AttendanceTraces.RemoveAll(trace =>
                    archived.TryGetValue(trace.Id, out var revision)
                    && revision >= trace.Revision);
                // Removal is by Id, so entries queued after the read above remain.
                return state.PendingAudit.RemoveAll(item => written.Contains(item.Id));
            });
        }
    }
}
