/*
 * Loads ConnectionInfo.json from the process's current directory on the first call and caches it.
 * A read or parse failure, or JSON null, throws and caches nothing, so the next call tries again.
 */
using Remotely.Shared.Models;
using System.Text.Json;

namespace Remotely.Agent.Services;

public interface IConfigService
{
    ConnectionInfo GetConnectionInfo();
}

/// <summary>Reads ConnectionInfo.json from the working folder once, then keeps it.</summary>
public class ConfigService : IConfigService
{
    private ConnectionInfo? _connectionInfo;

    public ConnectionInfo GetConnectionInfo() =>
        _connectionInfo ??= JsonSerializer.Deserialize<ConnectionInfo>(File.ReadAllText("ConnectionInfo.json"))
            ?? throw new InvalidDataException("ConnectionInfo.json is empty.");
}
