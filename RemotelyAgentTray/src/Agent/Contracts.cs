namespace Remotely.Agent.Interfaces
{
    public interface IUpdater
    {
        Task BeginChecking();
        Task CheckForUpdates();
        Task InstallLatestVersion();
    }
}

namespace Remotely.Agent.Models
{
    /// <summary>Where an update install stands; Porcento runs from 0 to 100.</summary>
    public class ProgressoDaAtualizacao
    {
        public string Fase { get; set; } = "ocioso";
        public int Porcento { get; set; }
        public bool Terminou { get; set; }
        public bool Ok { get; set; }
        public string Mensagem { get; set; } = string.Empty;
    }

    /// <summary>Another computer on the network, as its beacon describes it.</summary>
    public class LanPeer
    {
        public string MachineName { get; set; } = string.Empty;
        public string ConnectCode { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
    }
}

namespace Remotely.Agent.Services
{
    /// <summary>One JSON line from the tray to the service behind the pipe.</summary>
    public class TrayIpcRequest
    {
        public string Operation { get; set; } = string.Empty;
        public string? Argument { get; set; }
    }

    /// <summary>The service's one JSON line back.</summary>
    public class TrayIpcResponse
    {
        public bool Success { get; set; }
        public string? Value { get; set; }
    }
}
