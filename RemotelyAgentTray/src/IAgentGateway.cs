using Remotely.Shared.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Remotely.Agent.Tray;

/// <summary>
/// Acesso do executavel de bandeja ao agente. Esta interface e o contrato
/// que a bandeja consome.
/// </summary>
internal interface IAgentGateway
{
    Task<string> GetConnectCode();

    Task<string> RotateSessionPassword();

    /// <summary>
    /// The result tells whether the agent accepted the new password.
    /// </summary>
    Task<bool> SetUnattendedPassword(string password);

    Task<bool> IsConnected();

    /// <summary>
    /// Returns a tuple rather than throwing: ok and mensagem report the outcome, and atualizando on
    /// a failure tells the tray to open the download itself (Program.AtualizarAgora).
    /// </summary>
    Task<(bool ok, string mensagem, bool atualizando)> InstalarAtualizacao();

    /// <summary>
    /// Progress is reported as text for display.
    /// </summary>
    Task<string> ProgressoDaAtualizacao();

    /// <summary>
    /// The tray receives a read-only list of the active remote sessions.
    /// </summary>
    Task<IReadOnlyList<RemoteSessionInfo>> GetActiveSessions();

    /// <summary>
    /// Encerra uma sessao remota pelo ID. Retorna true se o agente aceitou
    /// o encerramento.
    /// </summary>
    Task<bool> EndSession(string sessionId);

    /// <summary>
    /// Le o estado do chat (mensagens novas desde <paramref name="afterId"/>).
    /// </summary>
    Task<SessionChatState> GetChatState(long afterId);

    /// <summary>
    /// Envia uma mensagem do tecnico para a pessoa que esta usando o PC.
    /// </summary>
    Task SendChat(string senderName, string text);

    /// <summary>
    /// Indica se o tecnico esta digitando.
    /// </summary>
    Task SetTyping(string senderName, bool isTyping);
}
