// Stand-in for the WinMX peer cache: speaks the protocol of WinMX.Core's PeerCacheClient.
// Primaries (key block 80) sign in with their ports and free secondary slots, are told the
// address the cache saw, and stay registered while their link is open; channel-list requests
// they send are handed on to every other registered primary. Secondaries (key block 82) get the
// list of registered primaries.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using WinMX.Core;

namespace PeerCache;

public sealed class PeerCacheServer : IDisposable
{
    private readonly TcpListener listener;
    private readonly CancellationTokenSource lifetime = new();
    private readonly Action<string>? log;
    private readonly ConcurrentDictionary<Primary, byte> primaries = new();

    private sealed class Primary(Stream stream, WinMxChatCipher cipher, IPAddress address, ushort tcpPort, ushort udpPort, int freeSlots)
    {
        internal readonly SemaphoreSlim Writer = new(1);
        internal Stream Stream { get; } = stream;
        internal WinMxChatCipher Cipher { get; } = cipher;
        internal IPAddress Address { get; } = address;
        internal ushort TcpPort { get; } = tcpPort;
        internal ushort UdpPort { get; } = udpPort;
        internal int FreeSlots { get; } = freeSlots;
    }

    public PeerCacheServer(IPAddress address, int port, Action<string>? log = null)
    {
        this.log = log;
        listener = new TcpListener(address, port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _ = AcceptAsync();
    }

    public int Port { get; }

    private async Task AcceptAsync()
    {
        while (!lifetime.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(lifetime.Token); }
            catch (Exception) when (lifetime.IsCancellationRequested) { return; }
            catch (SocketException) { continue; }
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            var token = lifetime.Token;
            var remote = ((IPEndPoint)client.Client.RemoteEndPoint!).Address.MapToIPv4();
            Primary? primary = null;
            try
            {
                var stream = client.GetStream();
                WinMxChatCipher cipher;
                int id;
                using (var signIn = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    signIn.CancelAfter(TimeSpan.FromSeconds(10));
                    var block = await WpnIncomingHandshake.ReadClientBlockAsync(stream, signIn.Token);
                    id = WinMxChatCipher.ReadBlockId(block);
                    if (id is not (PeerCacheClient.PrimaryKeyId or WpnChannelBrowser.SecondaryKeyId)) return;
                    cipher = await WpnPrimaryHandshake.AcceptClientBlockAsync(stream, block, signIn.Token);
                    var (type, fields) = await WpnChannelBrowser.ReadFrameAsync(stream, cipher, signIn.Token);
                    if (id == WpnChannelBrowser.SecondaryKeyId)
                    {
                        if (type != PeerCacheClient.ListRequest) return;
                        var rows = primaries.Keys.SelectMany(entry =>
                            PeerCacheClient.BuildPeer(entry.Address, entry.TcpPort, entry.UdpPort, entry.FreeSlots)).ToArray();
                        var reply = ChatPacket.Frame(PeerCacheClient.ListReply, rows);
                        cipher.Encrypt(reply);
                        await stream.WriteAsync(reply, signIn.Token);
                        log?.Invoke($"Listed {primaries.Count} primaries to {remote}.");
                        return;
                    }
                    if (type != PeerCacheClient.PrimaryLogin || PeerCacheClient.ReadPrimaryLogin(fields) is not { } login) return;
                    primary = new Primary(stream, cipher, remote, login.TcpPort, login.UdpPort, login.FreeSlots);
                    primaries[primary] = 0;
                    await SendAsync(primary, PeerCacheClient.BuildWelcome(remote, login.UdpPort, login.TcpPort, null), signIn.Token);
                }
                log?.Invoke($"Primary {remote}:{primary.TcpPort} signed in.");
                while (true)
                {
                    var (type, fields) = await WpnChannelBrowser.ReadFrameAsync(stream, cipher, token);
                    if (type != WpnPrimaryRequest.ChannelListType) continue;
                    foreach (var other in primaries.Keys.Where(other => other != primary))
                    {
                        try { await SendAsync(other, ChatPacket.Frame(type, fields), token); }
                        catch (Exception exception) when (exception is IOException or ObjectDisposedException) { }
                    }
                }
            }
            catch (Exception exception) when (exception is IOException or SocketException or InvalidDataException
                or OperationCanceledException or ObjectDisposedException) { }
            finally
            {
                if (primary is not null && primaries.TryRemove(primary, out _))
                    log?.Invoke($"Primary {remote}:{primary.TcpPort} left.");
            }
        }
    }

    private static async Task SendAsync(Primary primary, byte[] frame, CancellationToken token)
    {
        await primary.Writer.WaitAsync(token);
        try
        {
            primary.Cipher.Encrypt(frame);
            await primary.Stream.WriteAsync(frame, token);
        }
        finally { primary.Writer.Release(); }
    }

    public void Dispose()
    {
        lifetime.Cancel();
        listener.Stop();
    }
}
