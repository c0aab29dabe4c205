using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace WinMX.Core;

/// <summary>
/// Advertises one room on the local networks. Every 10 s each IPv4 interface broadcasts a UDP
/// datagram to port 6260 with the room's address for that interface (or for the public address
/// when one is known), its user count, limit and topic, NUL-separated in Latin-1.
/// </summary>
public sealed class LanRooms : IDisposable
{
    public const int Port = 6260;
    private readonly CancellationTokenSource lifetime = new();

    private LanRooms() { }

    /// <summary><c>describe</c> is asked every round; null leaves the room unlisted for that round.</summary>
    public static LanRooms Start(Func<WpnChannel?> describe, Func<IPAddress?>? publicAddress = null)
    {
        var rooms = new LanRooms();
        _ = LanRooms.AdvertiseAsync(describe, publicAddress, rooms.lifetime.Token);
        return rooms;
    }

    private static async Task AdvertiseAsync(Func<WpnChannel?> describe, Func<IPAddress?>? publicAddress, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            if (describe() is { } channel)
            {
                // The described address is a loopback one; only its room name and port are kept.
                string room = channel.Name[..^13];
                int port = RoomAddress.Endpoint(channel.Name).Port;
                var outside = publicAddress?.Invoke();
                foreach (var local in NetworkInterface.GetAllNetworkInterfaces()
                    .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
                    .SelectMany(nic => nic.GetIPProperties().UnicastAddresses).Select(unicast => unicast.Address)
                    .Where(ip => ip.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip)))
                {
                    string address = RoomAddress.ForEndpoint(room, new IPEndPoint(outside ?? local, port));
                    byte[] datagram = Encoding.Latin1.GetBytes($"{address}\0{channel.Users}\0{channel.Limit}\0{channel.Topic}\0");
                    try
                    {
                        using var udp = new UdpClient(new IPEndPoint(local, 0)) { EnableBroadcast = true };
                        await udp.SendAsync(datagram, datagram.Length, new IPEndPoint(IPAddress.Broadcast, LanRooms.Port));
                    }
                    catch (SocketException) { }
                }
            }
            try { await Task.Delay(TimeSpan.FromSeconds(10), token); }
            catch (OperationCanceledException) { return; }
        }
    }

    public void Dispose() => lifetime.Cancel();
}
