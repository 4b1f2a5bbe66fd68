/*
 * Downloads the installer that the server's version file names, saves it in the state folder and
 * opens it. Each stage is published through ProgressoAtual and the optional callback.
 */
using Remotely.Agent.Models;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;

namespace Remotely.Agent.Services;

/// <summary>
/// Baixa a versão que o servidor anuncia em <c>/downloads/tray-version.json</c> para a pasta de
/// estado e abre o instalador. Cada falha termina com Terminou, sem Ok, e a mensagem.
/// </summary>
public static class AtualizacaoAutomatica
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    public static ProgressoDaAtualizacao ProgressoAtual { get; private set; } = new();

    public static async Task InstalarAsync(string servidor, Action<string> log, Action<ProgressoDaAtualizacao>? aoProgredir)
    {
        // Swaps in a new ProgressoAtual object at each step instead of mutating the old one, so a
        // reader holding an earlier snapshot never sees it change halfway.
        void Informar(string fase, int porcento, bool terminou = false, bool ok = false, string mensagem = "")
        {
            ProgressoAtual = new ProgressoDaAtualizacao
            {
                Fase = fase,
                Porcento = porcento,
                Terminou = terminou,
                Ok = ok,
                Mensagem = mensagem
            };
            aoProgredir?.Invoke(ProgressoAtual);
        }

        try
        {
            Informar("verificando", 0);
            // The trailing slash matters: resolving against {server}/downloads/ gives
            // {server}/downloads/tray-version.json, while without the slash the last segment would
            // be replaced.
            var baseDownloads = new Uri(servidor.TrimEnd('/') + "/downloads/");
            using var versao = JsonDocument.Parse(await Http.GetStringAsync(new Uri(baseDownloads, "tray-version.json")));
            // "url" may be relative or absolute; a relative "setup.exe" resolves to
            // {server}/downloads/setup.exe. Its file name becomes the local destination, and
            // File.Create overwrites any earlier copy.
            var url = new Uri(baseDownloads, versao.RootElement.GetProperty("url").GetString());
            var destino = Path.Combine(Tray.Program.PastaDeEstado, Path.GetFileName(url.LocalPath));
            log("AtualizacaoAutomatica: baixando " + url + " para " + destino + ".");

            using (var resposta = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            {
                resposta.EnsureSuccessStatusCode();
                // Without a Content-Length, total is 0 and the percentage stays 0 for the whole
                // download.
                var total = resposta.Content.Headers.ContentLength ?? 0;
                using var origem = await resposta.Content.ReadAsStreamAsync();
                using var arquivo = File.Create(destino);
                var buffer = new byte[81920];
                long lidos = 0;
                int n;
                while ((n = await origem.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await arquivo.WriteAsync(buffer, 0, n);
                    lidos += n;
                    // Computed in long to avoid overflow: 250,000 of 1,000,000 bytes gives
                    // 25,000,000 / 1,000,000 = 25.
                    Informar("baixando", total > 0 ? (int)(lidos * 100 / total) : 0);
                }
            }

            Informar("instalando", 100);
            log("AtualizacaoAutomatica: abrindo o instalador " + destino + ".");
            Process.Start(new ProcessStartInfo(destino) { UseShellExecute = true });
            Informar("concluido", 100, terminou: true, ok: true, mensagem: "Instalador aberto.");
        }
        catch (Exception ex)
        {
            log("AtualizacaoAutomatica: falhou: " + ex.Message);
            // Keeps the last reported percentage, so the failure shows how far the download got.
            Informar("falhou", ProgressoAtual.Porcento, terminou: true, ok: false, mensagem: "A atualização falhou: " + ex.Message);
        }
    }
}
