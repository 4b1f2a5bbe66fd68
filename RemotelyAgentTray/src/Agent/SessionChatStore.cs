using Remotely.Shared.Models;

namespace Remotely.Agent.Services;

/// <summary>
/// The chat between the person at this computer and whoever is connected to it. Messages from the
/// remote side are added with isMe true (FromOperator); the tray user's own lines with isMe false,
/// and those are relayed through <see cref="LocalMessageAdded"/>.
/// </summary>
public interface ISessionChatStore
{
    event Action<SessionChatMessage>? LocalMessageAdded;

    SessionChatMessage Add(string senderName, bool isMe, string text);

    IReadOnlyList<SessionChatMessage> GetSince(long afterId);

    void SetTyping(string name, bool isTyping);

    /// <summary>Names typing now, but <paramref name="exceptName"/>.</summary>
    IReadOnlyList<string> GetTyping(string exceptName);
}

public class SessionChatStore : ISessionChatStore
{
    /// <summary>A typing mark lapses this long after its last renewal, as in ChatPanel.</summary>
    private static readonly TimeSpan TypingLifetime = TimeSpan.FromSeconds(6);

    private readonly object _lock = new();
    private readonly List<SessionChatMessage> _messages = new();
    private readonly Dictionary<string, DateTime> _typing = new(StringComparer.OrdinalIgnoreCase);
    private long _lastId;

    public event Action<SessionChatMessage>? LocalMessageAdded;

    public SessionChatMessage Add(string senderName, bool isMe, string text)
    {
        SessionChatMessage message;
        lock (_lock)
        {
            message = new SessionChatMessage
            {
                Id = ++_lastId,
                SenderName = senderName,
                Text = text,
                SentAt = DateTimeOffset.Now,
                FromOperator = isMe
            };
            _messages.Add(message);
        }

        if (!isMe)
        {
            LocalMessageAdded?.Invoke(message);
        }
        return message;
    }

    public IReadOnlyList<SessionChatMessage> GetSince(long afterId)
    {
        lock (_lock)
        {
            return _messages.Where(x => x.Id > afterId).ToList();
        }
    }

    public void SetTyping(string name, bool isTyping)
    {
        lock (_lock)
        {
            if (isTyping)
            {
                _typing[name] = DateTime.UtcNow.Add(TypingLifetime);
            }
            else
            {
                _typing.Remove(name);
            }
        }
    }

    public IReadOnlyList<string> GetTyping(string exceptName)
    {
        var now = DateTime.UtcNow;
        lock (_lock)
        {
            return _typing
                .Where(x => x.Value > now && !string.Equals(x.Key, exceptName, StringComparison.OrdinalIgnoreCase))
                .Select(x => x.Key)
                .ToList();
        }
    }
}
