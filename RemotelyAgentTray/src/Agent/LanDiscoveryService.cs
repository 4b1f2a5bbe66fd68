/*
 * Runs peer discovery over UDP. Start binds the shared port, launches Listen in the background and
 * starts a timer whose Tick sends this device's beacon and prunes stale peers. Listen passes each
 * parsed beacon to Heard, which records it keyed by connect code. The timer and the receive loop
 * both touch _peers under _lock. PeersChanged is raised outside the lock, and only when a peer
 * appears, changes or is dropped.
 */
using Remotely.Agent.Models;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Remotely.Agent.Services;

/// <summary>
/// Finds the other computers running the tray on the local network: each one broadcasts a beacon
/// {MachineName, ConnectCode} every few seconds on a fixed UDP port and listens on it. A peer
/// silent for 15 s is dropped. The broadcast address is the setting OBDADOR_LAN_BROADCAST.
/// </summary>
public sealed class LanDiscoveryService : IDisposable
{
    public const int DiscoveryPort = 47810;
    private static readonly TimeSpan BeaconInterval = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan PeerLifetime = TimeSpan.FromSeconds(15);

    private readonly object _lock = new();
    private readonly Dictionary<string, (LanPeer Peer, DateTime LastSeen)> _peers = new();
    private UdpClient? _udp;
    private System.Threading.Timer? _timer;
    /// <summary>
    /// Read on every tick and every received beacon, so a changed connect code is both sent and
    /// excluded without restarting.
    /// </summary>
    private Func<string> _connectCode = () => string.Empty;
    private Func<string> _machineName = () => string.Empty;

    public event EventHandler? PeersChanged;

    public void Start(Func<string> machineName, Func<string> connectCode)
    {
        // A second Start does nothing and keeps the first callbacks and socket.
        if (_udp is not null)
        {
            return;
        }
        _machineName = machineName;
        _connectCode = connectCode;

        var udp = new UdpClient();
        // Set before Bind, which is where it takes effect.
        udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        udp.EnableBroadcast = true;
        udp.Client.Bind(new IPEndPoint(IPAddress.Any, DiscoveryPort));
        _udp = udp;

        _ = Listen(udp);
        // A due time of zero sends the first beacon immediately, then one every 3 s.
        _timer = new System.Threading.Timer(_ => Tick(), null, TimeSpan.Zero, BeaconInterval);
    }

    public IReadOnlyList<LanPeer> GetPeers()
    {
        lock (_lock)
        {
            return _peers.Values.Select(x => x.Peer).OrderBy(x => x.MachineName, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    /// <summary>
    /// Read for each beacon; a missing or unparsable value falls back to 255.255.255.255.
    /// </summary>
    private static IPAddress BroadcastAddress =>
        IPAddress.TryParse(Environment.GetEnvironmentVariable("OBDADOR_LAN_BROADCAST"), out var address)
            ? address
            : IPAddress.Broadcast;

    private void Tick()
    {
        try
        {
            var beacon = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { MachineName = _machineName(), ConnectCode = _connectCode() }));
            _udp?.Send(beacon, beacon.Length, new IPEndPoint(BroadcastAddress, DiscoveryPort));
        }
        catch (Exception ex)
        {
            Tray.Program.Log("LanDiscoveryService: beacon failed: " + ex.Message);
        }

        bool dropped;
        lock (_lock)
        {
            // A peer is dropped after more than 15 s without a beacon, roughly five missed 3 s
            // intervals.
            var silent = _peers.Where(x => DateTime.UtcNow - x.Value.LastSeen > PeerLifetime).Select(x => x.Key).ToList();
            silent.ForEach(code => _peers.Remove(code));
            dropped = silent.Count > 0;
        }
        if (dropped)
        {
            PeersChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private async Task Listen(UdpClient udp)
    {
        while (true)
        {
            UdpReceiveResult received;
            try
            {
                received = await udp.ReceiveAsync();
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (SocketException)
            {
                // Dispose clears _udp before closing the socket, so a socket error after Dispose
                // ends the loop. Any other socket error is skipped and receiving continues.
                if (_udp is null)
                {
                    return;
                }
                continue;
            }

            try
            {
                var peer = JsonSerializer.Deserialize<LanPeer>(Encoding.UTF8.GetString(received.Buffer));
                if (peer is not null)
                {
                    // Address comes from the packet's source and overrides any Address in the
                    // payload.
                    peer.Address = received.RemoteEndPoint.Address.ToString();
                    Heard(peer);
                }
            }
            catch (JsonException)
            {
                // Not a beacon.
            }
        }
    }

    private void Heard(LanPeer peer)
    {
        // Blank codes and this device's own code are ignored, so the device never lists itself
        // when it hears its own broadcast.
        if (string.IsNullOrWhiteSpace(peer.ConnectCode) || peer.ConnectCode == _connectCode())
        {
            return;
        }

        bool changed;
        lock (_lock)
        {
            // Every beacon refreshes LastSeen, but listeners are told only about a new code or a
            // changed name or address.
            changed = !_peers.TryGetValue(peer.ConnectCode, out var known)
                || known.Peer.MachineName != peer.MachineName
                || known.Peer.Address != peer.Address;
            _peers[peer.ConnectCode] = (peer, DateTime.UtcNow);
        }
        if (changed)
        {
            PeersChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void Dispose()
    {
        _timer?.Dispose();
        var udp = _udp;
        _udp = null;
        udp?.Close();
    }
}
