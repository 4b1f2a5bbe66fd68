/*
 * Registers the agent's services as singletons, so every resolve shares one hub connection,
 * session registry and chat store. Init connects, which waits until the server answers, and only
 * then starts the updater; GetRequiredService throws if no IUpdater is registered.
 */
using Microsoft.Extensions.DependencyInjection;
using Remotely.Agent.Interfaces;
using Remotely.Agent.Services;

namespace Remotely.Agent;

/// <summary>The agent's start-up, as the tray hosts it.</summary>
public static class Program
{
    public static void RegisterServices(IServiceCollection services)
    {
        services.AddSingleton<IConfigService, ConfigService>();
        services.AddSingleton<IAgentHubConnection, AgentHubConnection>();
        services.AddSingleton<IRemoteSessionRegistry, RemoteSessionRegistry>();
        services.AddSingleton<ISessionChatStore, SessionChatStore>();
    }

    public static async Task Init(IServiceProvider services)
    {
        await services.GetRequiredService<IAgentHubConnection>().Connect();
        await services.GetRequiredService<IUpdater>().BeginChecking();
    }
}
