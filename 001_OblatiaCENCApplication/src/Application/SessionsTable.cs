/*
 * Holds sessions in a thread-safe dictionary keyed by session Id. TryHold adds a session only if
 * its Id is not yet held, and TryRemove drops it by Id. The extension finds a device session by
 * serial number with a linear scan.
 */
using Oblatia.CENC.Application.Sessions;
using System.Collections.Concurrent;

namespace Oblatia.CENC.Application.Application;

public class SessionsTable<T> where T : class, ISessionContext
{
    public virtual bool TryHold(T context)
    {
        return _sessions.TryAdd(context.Id, context);

    }

    public virtual bool TryRemove(T context)
    {
        return _sessions.TryRemove(context.Id, out _);
    }

    public IEnumerable<T> Sessions => _sessions.Values;

    public IEnumerable<T> GetSessions() => _sessions.Values;


    public bool IsHold(Guid id) => _sessions.ContainsKey(id);
    private ConcurrentDictionary<Guid, T> _sessions = new();
}

public static class DeviceSessionsTableExtensions
{
    /// <summary>
    /// A held session of the device with that serial number.
    /// </summary>
    public static bool TryGetValue(this SessionsTable<DeviceSessionContext> table, string serialNumber,
        out DeviceSessionContext session)
    {
        // Only the first match is returned; with no match, session is null and the result is
        // false.
        session = table.Sessions.FirstOrDefault(x => x.SerialNumber == serialNumber)!;
        return session != null;
    }
}
