/*
 * Talks to the account service over HTTP and keeps the signed-in session on disk.
 * ObdaDorAccountService wraps four endpoints with one shared HttpClient and turns 4xx answers into
 * ObdaDorLoginException through LerAsync. ObdaDorAccount stores the token and account in a JSON
 * file. SignInAsync starts a login, opens it in the browser and polls until the service returns a
 * session, which it saves. GetAsync reads that session and can revalidate it, and
 * AutorizarAcessoNaoSupervisionadoAsync uses the saved token to ask for a ticket for a device ID.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Remotely.Agent.Tray;

/// <summary>The ObdaDor account API (setting OBDADOR_API_HOST).</summary>
internal static class ObdaDorAccountService
{
    /// <summary>
    /// One client is shared by all calls, and any request that takes longer than 15 seconds fails
    /// with an exception.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// Case-insensitive, so camelCase JSON from the service maps onto these properties. Load also
    /// reads the file with it, and Save writes that file with default casing.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public static string ApiHost =>
        (Environment.GetEnvironmentVariable("OBDADOR_API_HOST") is { Length: > 0 } host ? host : "https://api.obdador.example").TrimEnd('/');

    public static string ContatosUrl => ApiHost + "/contatos";

    internal sealed class LoginIniciado
    {
        public string LoginId { get; set; } = string.Empty;
        public string Url { get; set; } = string.Empty;
    }

    internal sealed class Sessao
    {
        public string Token { get; set; } = string.Empty;
        public ObdaDorAccountInfo? Conta { get; set; }
    }


    /// <summary>POST /api/tray/login: where the browser signs in.</summary>
    public static async Task<LoginIniciado> IniciarLoginAsync(string empresa, CancellationToken ct)
    {
        using var resposta = await Http.PostAsync(ApiHost + "/api/tray/login", Corpo(new { empresa }), ct);
        return await LerAsync<LoginIniciado>(resposta);
    }

    /// <summary>GET /api/tray/login/{loginId}: null while the browser has not confirmed.</summary>
    public static async Task<Sessao?> ConsultarLoginAsync(string loginId, CancellationToken ct)
    {
        using var resposta = await Http.GetAsync(ApiHost + "/api/tray/login/" + Uri.EscapeDataString(loginId), ct);
        // 202 Accepted means the browser has not confirmed yet. Any other answer is parsed, and a
        // 4xx throws, which ends the polling in SignInAsync.
        return resposta.StatusCode == HttpStatusCode.Accepted ? null : await LerAsync<Sessao>(resposta);
    }

    /// <summary>GET /api/tray/conta: null when the token is no longer known; throws when there is no answer.</summary>
    public static async Task<ObdaDorAccountInfo?> ObterContaAsync(string token)
    {
        using var pedido = new HttpRequestMessage(HttpMethod.Get, ApiHost + "/api/tray/conta");
        pedido.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var resposta = await Http.SendAsync(pedido);
        // Only 401 means the token is unknown. Any other failure throws from
        // EnsureSuccessStatusCode, so the caller can treat it as no answer.
        if (resposta.StatusCode == HttpStatusCode.Unauthorized)
        {
            return null;
        }
        resposta.EnsureSuccessStatusCode();
        return JsonSerializer.Deserialize<ObdaDorAccountInfo>(await resposta.Content.ReadAsStringAsync(), Json);
    }

    /// <summary>POST /api/tray/acesso-remoto: a ticket that lets /api/Connect through for that ID.</summary>
    public static async Task<string?> AutorizarAcessoAsync(string token, string connectCode)
    {
        using var pedido = new HttpRequestMessage(HttpMethod.Post, ApiHost + "/api/tray/acesso-remoto") { Content = Corpo(new { connectCode }) };
        pedido.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var resposta = await Http.SendAsync(pedido);
        // A refused request yields null instead of throwing; network failures and timeouts still
        // throw.
        if (!resposta.IsSuccessStatusCode)
        {
            return null;
        }
        using var doc = JsonDocument.Parse(await resposta.Content.ReadAsStringAsync());
        // A successful body without a ticket property also yields null.
        return doc.RootElement.TryGetProperty("ticket", out var ticket) ? ticket.GetString() : null;
    }

    private static StringContent Corpo(object valor) =>
        new(JsonSerializer.Serialize(valor), Encoding.UTF8, "application/json");

    /// <summary>A 4xx answer carries {erro}, thrown as ObdaDorLoginException.</summary>
    private static async Task<T> LerAsync<T>(HttpResponseMessage resposta)
    {
        var texto = await resposta.Content.ReadAsStringAsync();
        // For example, a 404 with erro: x throws with x; a 403 with a non-JSON body throws with
        // HTTP 403; a 5xx skips this branch, and EnsureSuccessStatusCode throws
        // HttpRequestException instead.
        if ((int)resposta.StatusCode is >= 400 and < 500)
        {
            string? erro = null;
            try
            {
                using var doc = JsonDocument.Parse(texto);
                erro = doc.RootElement.TryGetProperty("erro", out var e) ? e.GetString() : null;
            }
            catch (JsonException)
            {
            }
            throw new ObdaDorLoginException(erro ?? $"HTTP {(int)resposta.StatusCode}");
        }
        resposta.EnsureSuccessStatusCode();
        // A body of JSON null deserializes to null and is reported as an empty answer.
        return JsonSerializer.Deserialize<T>(texto, Json) ?? throw new ObdaDorLoginException("Resposta vazia do serviço.");
    }
}

/// <summary>
/// The ObdaDor account this tray is signed in with, kept with its token in conta-obdador.json in
/// the state folder. Sign-in happens in the browser.
/// </summary>
internal sealed class ObdaDorAccount
{
    /// <summary>
    /// The wait between checks of a pending login; the first check also comes only after this
    /// delay.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    private readonly string _path;
    private readonly object _lock = new();

    public ObdaDorAccount(string stateDir)
    {
        _path = Path.Combine(stateDir, "conta-obdador.json");
    }

    private ObdaDorAccountService.Sessao? Load()
    {
        lock (_lock)
        {
            try
            {
                return File.Exists(_path)
                    ? JsonSerializer.Deserialize<ObdaDorAccountService.Sessao>(File.ReadAllText(_path), ObdaDorAccountService.Json)
                    : null;
            }
            catch (Exception ex)
            {
                // An unreadable file counts as signed out.
                Program.Log("ObdaDorAccount: nao consegui ler a conta: " + ex.Message);
                return null;
            }
        }
    }

    private void Save(ObdaDorAccountService.Sessao? sessao)
    {
        lock (_lock)
        {
            if (sessao is null)
            {
                // Null signs out by removing the file; File.Delete does not throw when the file is
                // already gone.
                File.Delete(_path);
            }
            else
            {
                File.WriteAllText(_path, JsonSerializer.Serialize(sessao));
            }
        }
    }

    /// <summary>
    /// The saved account; with <paramref name="revalidate"/>, fresh from the service: an account it no
    /// longer knows is signed out, and without an answer the saved one comes back Offline.
    /// </summary>
    public async Task<ObdaDorAccountInfo?> GetAsync(bool revalidate = false)
    {
        var sessao = Load();
        // Without a saved account, or when no revalidation is asked for, the file's copy is
        // returned as it is, with no network call.
        if (sessao?.Conta is null || !revalidate)
        {
            return sessao?.Conta;
        }

        try
        {
            var conta = await ObdaDorAccountService.ObterContaAsync(sessao.Token);
            if (conta is null)
            {
                Program.Log("ObdaDorAccount: o servico nao reconhece mais a conta; saindo.");
                Save(null);
                return null;
            }
            // A confirmed account is stamped with the check time and saved over the old one.
            conta.VerificadoEm = DateTimeOffset.Now;
            sessao.Conta = conta;
            Save(sessao);
            return conta;
        }
        catch (Exception ex)
        {
            Program.Log("ObdaDorAccount: servico sem resposta: " + ex.Message);
            // Offline is set only on the returned copy; the file keeps the last confirmed state.
            sessao.Conta.Offline = true;
            return sessao.Conta;
        }
    }

    public async Task<ObdaDorAccountInfo?> SignInAsync(string empresa, CancellationToken ct)
    {
        var login = await ObdaDorAccountService.IniciarLoginAsync(empresa, ct);
        Program.Log("ObdaDorAccount: abrindo o login no navegador: " + login.Url);
        try
        {
            // UseShellExecute lets the system open the URL in the default browser.
            Process.Start(new ProcessStartInfo(login.Url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Failing to open the browser is not fatal: polling goes on, so the URL written to the
            // log can be opened by hand.
            Program.Log("ObdaDorAccount: nao consegui abrir o navegador (" + ex.Message + "); abra " + login.Url);
        }

        // Loops until a session with an account arrives. Otherwise only cancellation of ct or an
        // exception from the service ends it.
        while (true)
        {
            await Task.Delay(PollInterval, ct);
            var sessao = await ObdaDorAccountService.ConsultarLoginAsync(login.LoginId, ct);
            if (sessao?.Conta is not null)
            {
                sessao.Conta.VerificadoEm = DateTimeOffset.Now;
                Save(sessao);
                return sessao.Conta;
            }
        }
    }

    public Task SignOutAsync()
    {
        // Signing out only removes the local file; the service is not told.
        Save(null);
        return Task.CompletedTask;
    }

    public async Task<string?> AutorizarAcessoNaoSupervisionadoAsync(string connectCode)
    {
        var sessao = Load();
        // Without a saved session there is no token, and so no ticket.
        if (sessao is null)
        {
            return null;
        }
        try
        {
            // Gives null on refusal, on a missing ticket or on any failure, so callers only need
            // to check for null.
            return await ObdaDorAccountService.AutorizarAcessoAsync(sessao.Token, connectCode);
        }
        catch (Exception ex)
        {
            Program.Log("ObdaDorAccount: autorizacao negada: " + ex.Message);
            return null;
        }
    }
}
