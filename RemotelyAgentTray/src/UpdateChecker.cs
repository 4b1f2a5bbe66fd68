/*
 * Downloads a JSON manifest from the server's downloads path and returns an UpdateInfo only when
 * it names a parseable version newer than the running assembly. Every failure, missing field or
 * non-newer version yields null, so callers treat null as nothing to do. Required is computed here
 * from Mandatory and MinimumVersion, not read from the JSON.
 */
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Remotely.Agent.Tray;

public sealed class UpdateInfo
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("url")]
    public string Url { get; set; } = string.Empty;

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    [JsonPropertyName("mandatory")]
    public bool Mandatory { get; set; }

    [JsonPropertyName("minimumVersion")]
    public string? MinimumVersion { get; set; }

    /// <summary>
    /// Excluded from JSON; set only by CheckForUpdateAsync.
    /// </summary>
    [JsonIgnore]
    public bool Required { get; set; }
}

internal static class UpdateChecker
{
    public static Version CurrentVersion =>
        Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);

    public static async Task<UpdateInfo?> CheckForUpdateAsync(string serverBaseUrl)
    {
        if (string.IsNullOrWhiteSpace(serverBaseUrl))
        {
            return null;
        }

        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            // TrimEnd prevents a double slash when the base URL ends in one.
            var json = await client.GetStringAsync(serverBaseUrl.TrimEnd('/') + "/downloads/tray-version.json");
            var update = JsonSerializer.Deserialize<UpdateInfo>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            });

            if (update is null || string.IsNullOrWhiteSpace(update.Version) || string.IsNullOrWhiteSpace(update.Url))
            {
                return null;
            }

            if (!Version.TryParse(update.Version, out var available))
            {
                return null;
            }

            var current = CurrentVersion;
            if (available <= current)
            {
                return null;
            }

            update.Required = update.Mandatory
                || (Version.TryParse(update.MinimumVersion, out var minimum) && current < minimum);

            return update;
        }
        catch (Exception error)
        {
            Program.Log("UpdateChecker: check failed: " + error.Message);
            return null;
        }
    }
}
