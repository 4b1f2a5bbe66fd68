/*
 * Keeps one SignalR connection from this device to the server's service hub. Connect builds it,
 * wires the server's calls into the session registry and chat store, and retries until the server
 * answers. After that, each connection or reconnection announces the device and stores the connect
 * code the server returns. Lines the local user types flow back out through the store's
 * LocalMessageAdded event and Relay. Every public call except GetConnectCode and IsConnected goes
 * through Hub, so Connect must have run first or those calls throw InvalidOperationException.
 */
using Microsoft.AspNetCore.SignalR.Client;

namespace Remotely.Agent.Services;

/// <summary>The agent's link to the server's hub <c>{Host}/hubs/service</c>.</summary>
public interface IAgentHubConnection
{
    bool IsConnected { get; }

    /// <summary>Connects, retrying until the server answers.</summary>
    Task Connect();

    /// <summary>The 9-digit code the server gave this device; empty until then.</summary>
    Task<string> GetConnectCode();

    Task<string> RotateSessionPassword();

    Task<bool> SetUnattendedPassword(string password);

    Task EndRemoteControlSession(string sessionId);

    Task BroadcastChatTyping(string senderName, bool isTyping);
}

public class AgentHubConnection : IAgentHubConnection
{
    /// <summary>
    /// Shared by the first-connect loop and RetryForever, so both wait 3 s between attempts.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(3);

    private readonly IConfigService _config;
    private readonly IRemoteSessionRegistry _registry;
    private readonly ISessionChatStore _chat;
    private HubConnection? _connection;
    private string _connectCode = string.Empty;

    public AgentHubConnection(IConfigService config, IRemoteSessionRegistry registry, ISessionChatStore chat)
    {
        _config = config;
        _registry = registry;
        _chat = chat;
    }

    public bool IsConnected => _connection?.State == HubConnectionState.Connected;

    public async Task Connect()
    {
        var info = _config.GetConnectionInfo();
        var connection = new HubConnectionBuilder()
            .WithUrl((info.Host ?? string.Empty).TrimEnd('/') + "/hubs/service")
            .WithAutomaticReconnect(new RetryForever())
            .Build();

        // Server pushes land in the registry and chat store. Remote chat lines are stored with
        // isMe true, which keeps the store from relaying them back to the hub.
        connection.On<string, string>("RemoteSessionStarted", (sessionId, requesterName) => _registry.Add(sessionId, requesterName));
        connection.On<string>("RemoteSessionEnded", sessionId => _registry.End(sessionId));
        connection.On<string, string>("ChatMessage", (sender, text) => _chat.Add(sender, isMe: true, text));
        connection.On<string, bool>("ChatTyping", (sender, isTyping) => _chat.SetTyping(sender, isTyping));
        // After an automatic reconnect the device announces itself again, so _connectCode is
        // refreshed from the server.
        connection.Reconnected += _ => CameOnline();
        // Each local message is relayed fire-and-forget; Relay logs its own failures, so none
        // surface here.
        _chat.LocalMessageAdded += message => _ = Relay(message.SenderName, message.Text);
        _connection = connection;

        // Loops until StartAsync succeeds, so Connect does not return while the server is
        // unreachable; automatic reconnect only covers drops after a first success.
        while (true)
        {
            try
            {
                await connection.StartAsync();
                break;
            }
            catch (Exception ex)
            {
                Tray.Program.Log("AgentHubConnection: could not connect: " + ex.Message);
                await Task.Delay(RetryDelay);
            }
        }

        await CameOnline();
    }

    private async Task CameOnline()
    {
        var info = _config.GetConnectionInfo();
        _connectCode = await _connection!.InvokeAsync<string>("DeviceCameOnline", info.DeviceID, info.OrganizationID, Environment.MachineName);
        Tray.Program.Log("AgentHubConnection: online, connect code " + _connectCode + ".");
    }

    private async Task Relay(string senderName, string text)
    {
        try
        {
            await _connection!.InvokeAsync("SendChatMessage", senderName, text);
        }
        catch (Exception ex)
        {
            Tray.Program.Log("AgentHubConnection: could not relay the chat message: " + ex.Message);
        }
    }

    public Task<string> GetConnectCode() => Task.FromResult(_connectCode);

    public Task<string> RotateSessionPassword() => Hub.InvokeAsync<string>("RotateSessionPassword");

    /// <summary>
    /// When not connected this returns false without calling the hub, because &amp;&amp;
    /// short-circuits the await.
    /// </summary>
    public async Task<bool> SetUnattendedPassword(string password) =>
        IsConnected && await Hub.InvokeAsync<bool>("SetUnattendedPassword", password);

    public Task EndRemoteControlSession(string sessionId) => Hub.InvokeAsync("EndRemoteControlSession", sessionId);

    public Task BroadcastChatTyping(string senderName, bool isTyping) => Hub.InvokeAsync("ChatTyping", senderName, isTyping);

    private HubConnection Hub => _connection ?? throw new InvalidOperationException("The agent is not connected yet.");

    private sealed class RetryForever : IRetryPolicy
    {
        /// <summary>
        /// Never returns null, so automatic reconnect never gives up.
        /// </summary>
        public TimeSpan? NextRetryDelay(RetryContext retryContext) => RetryDelay;
    }
}
