using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace WinMX.Core;

/// <summary>
/// The project's side of the peer cache. Every link opens with the key-block exchange: a block
/// with the primary id (80) signs a primary in, one with the secondary id (82) asks for the list
/// of primaries. Frames are encrypted like every other link.
/// </summary>
public static class PeerCacheClient
{
    internal const byte PrimaryKeyId = 80;
    internal const ushort PrimaryLogin = 9200;
    internal const ushort PrimaryWelcome = 9201;
    internal const ushort ListRequest = 9210;
    internal const ushort ListReply = 9211;
    private const int PeerSize = 10;

    /// <summary>Asks the cache for the primaries that accept secondaries.</summary>
    public static async Task<IReadOnlyList<PrimaryPeer>> FetchAsync(string host, int port, CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(15));
        using var client = new TcpClient(AddressFamily.InterNetwork);
        try
        {
            await client.ConnectAsync(host, port, deadline.Token).ConfigureAwait(false);
            var stream = client.GetStream();
            var cipher = await WpnChannelBrowser.ClientHandshakeAsync(stream, WpnChannelBrowser.SecondaryKeyId, deadline.Token).ConfigureAwait(false);
            var request = ChatPacket.Frame(ListRequest);
            cipher.Encrypt(request);
            await stream.WriteAsync(request, deadline.Token).ConfigureAwait(false);
            var (type, fields) = await WpnChannelBrowser.ReadFrameAsync(stream, cipher, deadline.Token).ConfigureAwait(false);
            if (type != ListReply || fields.Length % PeerSize != 0)
                throw new InvalidDataException("The peer cache sent an unexpected reply.");
            var peers = new List<PrimaryPeer>();
            for (var offset = 0; offset < fields.Length; offset += PeerSize)
            {
                var row = fields.AsSpan(offset, PeerSize);
                var tcpPort = BinaryPrimitives.ReadUInt16LittleEndian(row[4..]);
                var udpPort = BinaryPrimitives.ReadUInt16LittleEndian(row[6..]);
                if (tcpPort == 0 || udpPort == 0) continue;
                peers.Add(new(new IPEndPoint(new IPAddress(row[..4].ToArray()), tcpPort), udpPort,
                    BinaryPrimitives.ReadUInt16LittleEndian(row[8..])));
            }
            if (peers.Count == 0) throw new IOException("The peer cache listed no primaries.");
            return peers;
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new TimeoutException("The peer cache did not answer within 15 seconds.");
        }
    }

    /// <summary>One list row: IPv4, u16 TCP port, u16 UDP port, u16 free secondary slots.</summary>
    internal static byte[] BuildPeer(IPAddress address, ushort tcpPort, ushort udpPort, int freeSlots)
    {
        var row = new byte[PeerSize];
        address.MapToIPv4().GetAddressBytes().CopyTo(row, 0);
        BinaryPrimitives.WriteUInt16LittleEndian(row.AsSpan(4), tcpPort);
        BinaryPrimitives.WriteUInt16LittleEndian(row.AsSpan(6), udpPort);
        BinaryPrimitives.WriteUInt16LittleEndian(row.AsSpan(8), (ushort)Math.Clamp(freeSlots, 0, ushort.MaxValue));
        return row;
    }

    /// <summary>
    /// Signs a primary in: sends its TCP and UDP ports and free secondary slots, and reads the
    /// welcome, which is also the opening request of the session and carries the address the
    /// cache saw and, after it, a peer the cache has verified (IPv4 and UDP port, zero for none).
    /// </summary>
    internal static async Task<(WinMxChatCipher Cipher, IPEndPoint VerifiedPeer, WpnPrimaryRequest Opening)>
        SignInPrimaryAsync(Stream stream, ushort tcpPort, ushort udpPort, int freeSlots, CancellationToken token)
    {
        var cipher = await WpnChannelBrowser.ClientHandshakeAsync(stream, PrimaryKeyId, token).ConfigureAwait(false);
        var login = new byte[6];
        BinaryPrimitives.WriteUInt16LittleEndian(login, tcpPort);
        BinaryPrimitives.WriteUInt16LittleEndian(login.AsSpan(2), udpPort);
        BinaryPrimitives.WriteUInt16LittleEndian(login.AsSpan(4), (ushort)freeSlots);
        var frame = ChatPacket.Frame(PrimaryLogin, login);
        cipher.Encrypt(frame);
        await stream.WriteAsync(frame, token).ConfigureAwait(false);
        var (type, fields) = await WpnChannelBrowser.ReadFrameAsync(stream, cipher, token).ConfigureAwait(false);
        if (type != PrimaryWelcome || fields.Length != WpnPrimaryRequest.Size + 6 ||
            WpnPrimaryRequest.Read(type, fields) is not { } opening)
            throw new InvalidDataException("The peer cache did not accept the primary sign-in.");
        var verified = new IPEndPoint(new IPAddress(fields.AsSpan(WpnPrimaryRequest.Size, 4).ToArray()),
            BinaryPrimitives.ReadUInt16LittleEndian(fields.AsSpan(WpnPrimaryRequest.Size + 4)));
        return (cipher, verified, opening);
    }

    internal static (ushort TcpPort, ushort UdpPort, int FreeSlots)? ReadPrimaryLogin(ReadOnlySpan<byte> fields) =>
        fields.Length == 6
            ? (BinaryPrimitives.ReadUInt16LittleEndian(fields), BinaryPrimitives.ReadUInt16LittleEndian(fields[2..]),
                BinaryPrimitives.ReadUInt16LittleEndian(fields[4..]))
            : null;

    /// <summary>The welcome: the request fields (observed address, ports) then the verified peer.</summary>
    internal static byte[] BuildWelcome(IPAddress observed, ushort udpPort, ushort tcpPort, IPEndPoint? verified)
    {
        var verifiedBytes = new byte[6];
        if (verified is not null)
        {
            verified.Address.MapToIPv4().GetAddressBytes().CopyTo(verifiedBytes, 0);
            BinaryPrimitives.WriteUInt16LittleEndian(verifiedBytes.AsSpan(4), (ushort)verified.Port);
        }
        return ChatPacket.Frame(PrimaryWelcome,
            [.. WpnPrimaryRequest.Fields(observed, udpPort, tcpPort, 0), .. verifiedBytes]);
    }

    /// <summary>Hint lines for a failed sign-in to a primary or the cache.</summary>
    public static IEnumerable<string> DiagnoseConnectionFailure(Exception error)
    {
        switch (error)
        {
            case SocketException { SocketErrorCode: SocketError.ConnectionRefused }:
                yield return "Nothing accepted the connection on that port: the program is not running there or a firewall rejects it.";
                break;
            case SocketException { SocketErrorCode: SocketError.TimedOut or SocketError.HostUnreachable or SocketError.NetworkUnreachable }:
                yield return "The address could not be reached: check the network connection and the address.";
                break;
            case SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData }:
                yield return "The host name could not be resolved: check the peer cache setting.";
                break;
            case EndOfStreamException or IOException { InnerException: SocketException }:
                yield return "The peer closed the connection during sign-in; it may be full or restarting.";
                break;
            case InvalidDataException:
                yield return "The peer answered with something other than the expected sign-in.";
                break;
            case TimeoutException or OperationCanceledException:
                yield return "The peer did not answer in time; it may be busy or behind a firewall.";
                break;
            default:
                yield return $"{error.GetType().Name}: {error.Message}";
                break;
        }
    }
}
