/*
 * Plain data shapes: the server and identity a device reports with, a remote session's requester
 * and start time, single chat messages, and a chat's message list together with the names
 * currently typing.
 */
namespace Remotely.Shared.Models;

/// <summary>The server this device reports to, and who it is there.</summary>
public class ConnectionInfo
{
    public string? Host { get; set; }
    public string? OrganizationID { get; set; }
    /// <summary>
    /// Each new instance gets a fresh GUID, which is replaced when the value is set or read from
    /// data.
    /// </summary>
    public string DeviceID { get; set; } = Guid.NewGuid().ToString();
}

public class RemoteSessionInfo
{
    public string SessionId { get; set; } = string.Empty;
    public string RequesterName { get; set; } = string.Empty;
    public DateTimeOffset StartedAt { get; set; }
}

public class SessionChatMessage
{
    public long Id { get; set; }
    public string SenderName { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public DateTimeOffset SentAt { get; set; }
    public bool FromOperator { get; set; }
    public bool IsSystem { get; set; }
}

public class SessionChatState
{
    public List<SessionChatMessage> Messages { get; set; } = new();
    public List<string> Typing { get; set; } = new();
}
