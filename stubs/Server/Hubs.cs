// Plain stand-in for the remote-access server's hubs (shared/DESIGN.md section 5): the agent's and the viewer's.
using Microsoft.AspNetCore.SignalR;

/// <summary>The agent's hub: each tray that hosts the agent connects here.</summary>
class ServiceHub(State state, IHubContext<ViewerHub> viewers) : Hub
{
    public string DeviceCameOnline(string deviceId, string organizationId, string machineName)
    {
        var device = state.Devices.GetOrAdd(deviceId, id => new Device
        {
            DeviceId = id,
            ConnectCode = State.CodeFor(id),
            SessionPassword = State.NewPassword()
        });
        device.MachineName = machineName;
        device.AgentConnectionId = Context.ConnectionId;
        State.Log($"DeviceCameOnline {deviceId} ({machineName}, org {organizationId}): code {device.ConnectCode}.");
        return device.ConnectCode;
    }

    public string RotateSessionPassword()
    {
        var device = Current();
        device.SessionPassword = State.NewPassword();
        State.Log($"RotateSessionPassword {device.ConnectCode}: now {device.SessionPassword}.");
        return device.SessionPassword;
    }

    public bool SetUnattendedPassword(string password)
    {
        var device = Current();
        device.UnattendedPassword = string.IsNullOrEmpty(password) ? null : password;
        State.Log($"SetUnattendedPassword {device.ConnectCode}: " + (device.UnattendedPassword is null ? "cleared." : "saved."));
        return true;
    }

    public async Task EndRemoteControlSession(string sessionId)
    {
        State.Log($"EndRemoteControlSession {sessionId}.");
        if (state.Sessions.TryRemove(sessionId, out var session) && session.ViewerConnectionId is { } viewer)
        {
            await viewers.Clients.Client(viewer).SendAsync("SessionEnded");
        }
        await Clients.Caller.SendAsync("RemoteSessionEnded", sessionId);
    }

    public Task ChatTyping(string sender, bool isTyping) =>
        ToViewers(viewer => viewer.SendAsync("ChatTyping", sender, isTyping));

    public Task SendChatMessage(string sender, string text)
    {
        State.Log($"Chat from the device, {sender}: {text}");
        return ToViewers(viewer => viewer.SendAsync("ChatMessage", sender, text));
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        if (state.DeviceByAgent(Context.ConnectionId) is { } device)
        {
            device.AgentConnectionId = null;
            State.Log($"Device {device.ConnectCode} went offline.");
        }
        return base.OnDisconnectedAsync(exception);
    }

    private Device Current() =>
        state.DeviceByAgent(Context.ConnectionId) ?? throw new HubException("DeviceCameOnline first.");

    private Task ToViewers(Func<ISingleClientProxy, Task> send)
    {
        var device = Current();
        return Task.WhenAll(state.Sessions.Values
            .Where(s => s.DeviceId == device.DeviceId && s.ViewerConnectionId is not null)
            .Select(s => send(viewers.Clients.Client(s.ViewerConnectionId!))));
    }
}

/// <summary>The viewer's hub. Stands in for the remote desktop: draws it and takes its input.</summary>
class ViewerHub(State state, IHubContext<ServiceHub> agents) : Hub
{
    public async Task<bool> JoinSession(string sessionId, string accessKey, string requesterName, bool jaAutorizado)
    {
        if (!state.Sessions.TryGetValue(sessionId, out var session) || session.AccessKey != accessKey
            || !state.Devices.TryGetValue(session.DeviceId, out var device))
        {
            State.Log($"JoinSession {sessionId}: refused.");
            return false;
        }
        if (!string.IsNullOrWhiteSpace(requesterName))
        {
            session.RequesterName = requesterName;
        }
        session.ViewerConnectionId = Context.ConnectionId;
        session.Screen = new RemoteScreen(device.MachineName);
        State.Log($"JoinSession {sessionId}: {session.RequesterName} on {device.ConnectCode} (authorised before: {jaAutorizado}).");
        if (device.AgentConnectionId is { } agent)
        {
            await agents.Clients.Client(agent).SendAsync("RemoteSessionStarted", sessionId, session.RequesterName);
        }
        await Clients.Caller.SendAsync("CursorChanged", RemoteScreen.Cursor(), 0, 0);
        await SendScreen(session, "joined");
        return true;
    }

    public Task MouseMove(int x, int y) => Input($"MouseMove {x},{y}", (x, y));
    public Task MouseDown(int button, int x, int y) => Input($"MouseDown button {button} at {x},{y}", (x, y));
    public Task MouseUp(int button, int x, int y) => Input($"MouseUp button {button} at {x},{y}", (x, y));
    public Task MouseWheel(double deltaX, double deltaY) => Input($"MouseWheel {deltaX},{deltaY}", null);
    public Task KeyDown(string key) => Input($"KeyDown '{key}'", null);
    public Task KeyUp(string key) => Input($"KeyUp '{key}'", null);

    public async Task SendChat(string text)
    {
        var (session, agent) = Current();
        State.Log($"Chat from the viewer, {session.RequesterName}: {text}");
        await agent.SendAsync("ChatMessage", session.RequesterName, text);
    }

    public async Task Typing(bool isTyping)
    {
        var (session, agent) = Current();
        await agent.SendAsync("ChatTyping", session.RequesterName, isTyping);
    }

    public Task CreateLocalUser(string username, string password, bool isAdministrator)
    {
        State.Log($"CreateLocalUser {username} (administrator: {isAdministrator}); no account is made here.");
        return Clients.Caller.SendAsync("Notice", $"Pedido de criar o usuário \"{username}\" recebido (simulação: nenhuma conta foi criada).");
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        if (state.SessionByViewer(Context.ConnectionId) is { } session && state.Sessions.TryRemove(session.SessionId, out _))
        {
            State.Log($"Viewer left session {session.SessionId}.");
            if (state.Devices.TryGetValue(session.DeviceId, out var device) && device.AgentConnectionId is { } agent)
            {
                await agents.Clients.Client(agent).SendAsync("RemoteSessionEnded", session.SessionId);
            }
        }
        await base.OnDisconnectedAsync(exception);
    }

    private (RemoteSession Session, ISingleClientProxy Agent) Current()
    {
        var session = state.SessionByViewer(Context.ConnectionId) ?? throw new HubException("JoinSession first.");
        var agent = state.Devices.TryGetValue(session.DeviceId, out var device) ? device.AgentConnectionId : null;
        return (session, agents.Clients.Client(agent ?? string.Empty));
    }

    private async Task Input(string what, (int X, int Y)? pointer)
    {
        var (session, _) = Current();
        State.Log($"Input on {session.SessionId}: {what}");
        if (pointer is { } p)
        {
            session.Screen!.Pointer = p;
        }
        await SendScreen(session, what);
    }

    private async Task SendScreen(RemoteSession session, string lastInput)
    {
        foreach (var (y, jpeg) in session.Screen!.Draw(lastInput))
        {
            await Clients.Caller.SendAsync("ScreenFrame", 0f, (float)y, (float)RemoteScreen.Width, (float)RemoteScreen.Height / 2, jpeg);
        }
    }
}
