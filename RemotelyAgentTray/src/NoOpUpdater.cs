using Remotely.Agent.Interfaces;

namespace Remotely.Agent.Tray;

/// <summary>
/// Stand-in for the agent's auto-updater. The tray updates itself through <c>Agent.InstalarAtualizacao()</c>,
/// so Remotely's SignalR-driven update path must never run.
/// It is registered <i>after</i> the agent's own registrations, replacing the real <see cref="IUpdater"/>.
/// </summary>
internal class NoOpUpdater : IUpdater
{
    /// <summary>
    /// Every member completes at once without side effects, so callers awaiting an update check or
    /// install never block or fail.
    /// </summary>
    public Task BeginChecking() => Task.CompletedTask;
    public Task CheckForUpdates() => Task.CompletedTask;
    public Task InstallLatestVersion() => Task.CompletedTask;
}
