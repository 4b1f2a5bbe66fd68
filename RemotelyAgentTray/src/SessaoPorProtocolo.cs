using System.Collections.Specialized;
using System.Web;

namespace Remotely.Agent.Tray;

/// <summary>
/// Interpreta pedidos de suporte recebidos pelo handler <c>obdador-ra://</c>.
/// </summary>
internal static class SessaoPorProtocolo
{
    public const string Esquema = "obdador-ra";

    /// <summary>
    /// Arquivo pelo qual o link pendente é entregue à instância em execução.
    /// </summary>
    public static string CaminhoDoPedido(string stateDir) =>
        Path.Combine(stateDir, "sessao-pendente.txt");

    /// <summary>Devolve o link do pedido entre os argumentos da linha de comando, se houver.</summary>
    public static string? LinkNosArgumentos(string[] args)
    {
        foreach (var argumento in args)
        {
            // Empty or blank arguments are skipped instead of ending the search.
            if (string.IsNullOrWhiteSpace(argumento))
            {
                continue;
            }

            // The first argument starting with the scheme wins; the scheme match is
            // case-insensitive and later links are ignored.
            if (argumento.StartsWith(Esquema + "://", StringComparison.OrdinalIgnoreCase))
            {
                return argumento;
            }
        }

        return null;
    }

    /// <summary>
    /// Valida o link de suporte. Sem host, id ou senha o pedido é inválido.
    /// </summary>
    public static Pedido? Interpretar(string link)
    {
        // Any malformed URI or query makes the request invalid rather than throwing to the caller.
        try
        {
            var uri = new Uri(link);
            NameValueCollection parametros = HttpUtility.ParseQueryString(uri.Query);

            // Missing parameters become empty strings so the single check below rejects them
            // together with blank ones.
            var host = (parametros["host"] ?? string.Empty).Trim();
            var sessionId = (parametros["sessionId"] ?? string.Empty).Trim();
            var accessKey = (parametros["accessKey"] ?? string.Empty).Trim();

            if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(sessionId) || string.IsNullOrEmpty(accessKey))
            {
                return null;
            }

            // Só aceita servidor por https.
            if (!host.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var titulo = (parametros["titulo"] ?? string.Empty).Trim();

            // O link pode vir de qualquer página; o consentimento é sempre pedido ao usuário.
            return new Pedido(host.TrimEnd('/'), sessionId, accessKey,
                string.IsNullOrEmpty(titulo) ? "ObdaDor Remotely" : titulo,
                false);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Pedido de sessão de suporte lido do link.
    /// </summary>
    public sealed record Pedido(string Host, string SessionId, string AccessKey, string Titulo, bool JaAutorizado);
}
