/*
 * Keeps the tray's local data in one JSON file in the state folder: a dismissed update version,
 * saved contacts and the connection history. Every read deserializes the whole file. Every change
 * goes through Alterar, which reads the file, applies the change and writes the whole file back
 * under the same lock. A file that is missing or cannot be read counts as empty.
 */
using System.Text.Json;

namespace Remotely.Agent.Tray;

/// <summary>
/// O que o tray guarda para si num arquivo JSON na pasta de estado: a versão de atualização
/// dispensada, os contatos e o histórico de conexões (mais recente primeiro).
/// </summary>
internal static class LocalStore
{
    /// <summary>
    /// Guards both plain reads and read-modify-write cycles. Alterar calls Ler while holding it,
    /// which works because lock is reentrant on the same thread.
    /// </summary>
    private static readonly object Lock = new();

    internal sealed class Contato
    {
        public string Id { get; set; } = string.Empty;
        public string Nome { get; set; } = string.Empty;
        public string ConnectCode { get; set; } = string.Empty;
    }

    internal sealed class Conexao
    {
        public string ConnectCode { get; set; } = string.Empty;
        public string Nome { get; set; } = string.Empty;
        public string Direcao { get; set; } = string.Empty;
        public DateTimeOffset Quando { get; set; }
    }

    private sealed class Dados
    {
        public string? VersaoDispensada { get; set; }
        public List<Contato> Contatos { get; set; } = new();
        public List<Conexao> Historico { get; set; } = new();
    }

    private static string Caminho => Path.Combine(Program.PastaDeEstado, "dados-locais.json");

    private static Dados Ler()
    {
        lock (Lock)
        {
            try
            {
                return File.Exists(Caminho)
                    ? JsonSerializer.Deserialize<Dados>(File.ReadAllText(Caminho)) ?? new Dados()
                    : new Dados();
            }
            catch (Exception ex)
            {
                Program.Log("LocalStore: nao consegui ler " + Caminho + ": " + ex.Message);
                return new Dados();
            }
        }
    }

    private static T Alterar<T>(Func<Dados, T> alteracao)
    {
        lock (Lock)
        {
            var dados = Ler();
            var resultado = alteracao(dados);
            // Creates the state folder first, so the first save also works when the folder does
            // not exist yet.
            Directory.CreateDirectory(Program.PastaDeEstado);
            File.WriteAllText(Caminho, JsonSerializer.Serialize(dados));
            return resultado;
        }
    }

    public static string? GetDismissedUpdateVersion() => Ler().VersaoDispensada;

    public static void SetDismissedUpdateVersion(string version) => Alterar(d => d.VersaoDispensada = version);

    /// <summary>
    /// Each call returns a freshly deserialized list, so changing it does not touch the file.
    /// </summary>
    public static List<Contato> GetContacts() => Ler().Contatos;

    public static object SaveContact(string nome, string connectCode)
    {
        nome = nome.Trim();
        connectCode = connectCode.Trim();
        // Input is trimmed first, so a name or code of only spaces is refused. A duplicate of an
        // existing contact is accepted as a new entry.
        if (nome.Length == 0 || connectCode.Length == 0)
        {
            return new { ok = false, error = "Informe o nome e o ID do contato." };
        }

        // The Id is a GUID written as 32 hex digits without hyphens; it is the key DeleteContact
        // matches.
        var contato = new Contato { Id = Guid.NewGuid().ToString("N"), Nome = nome, ConnectCode = connectCode };
        Alterar(d =>
        {
            d.Contatos.Add(contato);
            return contato;
        });
        return new { ok = true, contact = contato };
    }

    /// <summary>
    /// An unknown id removes nothing, but the file is still rewritten.
    /// </summary>
    public static void DeleteContact(string id) => Alterar(d => d.Contatos.RemoveAll(c => c.Id == id));

    public static List<Conexao> GetHistory() => Ler().Historico;

    public static void AddHistoryEntry(string connectCode, string nome, string direcao) => Alterar(d =>
    {
        // Inserting at index 0 keeps the newest entry first; nothing here limits the list's
        // length.
        d.Historico.Insert(0, new Conexao { ConnectCode = connectCode, Nome = nome, Direcao = direcao, Quando = DateTimeOffset.Now });
        return d.Historico.Count;
    });
}
