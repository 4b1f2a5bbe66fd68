/*
 * Keeps the open remote sessions in a list guarded by locking the list itself. GetActive returns a
 * copy, so callers can enumerate it without holding the lock.
 */
using Remotely.Shared.Models;

namespace Remotely.Agent.Services;

/// <summary>The remote sessions open on this device; the hub connection adds and ends them.</summary>
public interface IRemoteSessionRegistry
{
    void Add(string sessionId, string requesterName);

    /// <summary>Oldest first.</summary>
    IReadOnlyList<RemoteSessionInfo> GetActive();

    /// <summary>True if the session was there.</summary>
    bool End(string sessionId);
}

public class RemoteSessionRegistry : IRemoteSessionRegistry
{
    private readonly List<RemoteSessionInfo> _sessions = new();

    public void Add(string sessionId, string requesterName)
    {
        lock (_sessions)
        {
            // An Add with an existing id replaces that entry and moves it to the end. This keeps
            // ids unique and the list in start order.
            _sessions.RemoveAll(x => x.SessionId == sessionId);
            _sessions.Add(new RemoteSessionInfo
            {
                SessionId = sessionId,
                RequesterName = requesterName,
                StartedAt = DateTimeOffset.Now
            });
        }
    }

    public IReadOnlyList<RemoteSessionInfo> GetActive()
    {
        lock (_sessions)
        {
            return _sessions.ToList();
        }
    }

    public bool End(string sessionId)
    {
        lock (_sessions)
        {
            // Removes every match; the count tells whether any existed.
            return _sessions.RemoveAll(x => x.SessionId == sessionId) > 0;
        }
    }
}
