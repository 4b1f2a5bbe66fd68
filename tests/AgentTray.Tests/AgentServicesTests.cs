/*
 * Checks the chat and typing paths of the agent's own services, built with
 * Program.RegisterServices and wrapped in an InProcessAgentGateway, with no server. FakeHub stands
 * in for the hub connection: it answers with fixed values and records each typing broadcast, so a
 * test can tell what reached the hub from what only reached the chat store. Each test builds its
 * own provider, so no chat state carries over between tests.
 */
using Microsoft.Extensions.DependencyInjection;
using Remotely.Agent.Services;
using Remotely.Agent.Tray;
using Xunit;

namespace AgentTray.Tests;

public class AgentServicesTests
{
    private sealed class FakeHub : IAgentHubConnection
    {
        public List<string> Calls { get; } = new();
        public bool IsConnected => true;
        public Task Connect() => Task.CompletedTask;
        public Task<string> GetConnectCode() => Task.FromResult("123456789");
        public Task<string> RotateSessionPassword() => Task.FromResult("abc123");
        public Task<bool> SetUnattendedPassword(string password) => Task.FromResult(true);
        public Task EndRemoteControlSession(string sessionId) => Task.CompletedTask;

        public Task BroadcastChatTyping(string senderName, bool isTyping)
        {
            Calls.Add($"typing {senderName} {isTyping}");
            return Task.CompletedTask;
        }
    }

    private static (InProcessAgentGateway Gateway, FakeHub Hub, IServiceProvider Services) InProcess()
    {
        var services = new ServiceCollection();
        Remotely.Agent.Program.RegisterServices(services);
        var hub = new FakeHub();
        // Added after RegisterServices so that, as the last registration, it is the one the
        // provider resolves for IAgentHubConnection.
        services.AddSingleton<IAgentHubConnection>(hub);
        var provider = services.BuildServiceProvider();
        return (new InProcessAgentGateway(provider), hub, provider);
    }

    [Fact]
    public async Task ChatKeepsBothSidesInOrderAndRelaysOnlyTheTrayUsersLines()
    {
        var (gateway, _, services) = InProcess();
        var store = services.GetRequiredService<ISessionChatStore>();
        var relayed = new List<string>();
        store.LocalMessageAdded += m => relayed.Add(m.Text);

        store.Add("Técnico", isMe: true, "Olá");
        await gateway.SendChat(Environment.MachineName, "Oi!");

        // From id 0 both lines come back, numbered 1 and 2 in the order they were added, whichever
        // side wrote them.
        var state = await gateway.GetChatState(0);
        Assert.Equal(new long[] { 1, 2 }, state.Messages.Select(m => m.Id));
        Assert.Equal(new[] { true, false }, state.Messages.Select(m => m.FromOperator));
        Assert.Equal(new[] { "Oi!" }, relayed);
        // From id 1 only the later line is expected, so the argument is the last id the caller has
        // already seen.
        Assert.Equal(new[] { "Oi!" }, (await gateway.GetChatState(1)).Messages.Select(m => m.Text));
    }

    [Fact]
    public async Task TypingShowsTheOtherSideOnlyAndIsBroadcast()
    {
        var (gateway, hub, services) = InProcess();
        services.GetRequiredService<ISessionChatStore>().SetTyping("Técnico", true);

        await gateway.SetTyping(Environment.MachineName, true);

        // Only the operator's name is expected here: the tray user's own typing goes to the hub
        // and does not appear in the list.
        Assert.Equal(new[] { "Técnico" }, (await gateway.GetChatState(0)).Typing);
        Assert.Equal(new[] { $"typing {Environment.MachineName} True" }, hub.Calls);
        services.GetRequiredService<ISessionChatStore>().SetTyping("Técnico", false);
        Assert.Empty((await gateway.GetChatState(0)).Typing);
    }
}
