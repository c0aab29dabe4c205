using System.Buffers.Binary;
using System.Net;
using System.Runtime.CompilerServices;

namespace WinMX.Core;

/// <summary>
/// A request on a primary's cache link or primary-peer link: IPv4 origin, u16 UDP port, u16 TCP
/// port and u32 request id. Channel-list requests are handed on by the cache to every primary.
/// </summary>
public sealed record WpnPrimaryRequest(ushort Type, IPAddress Origin, ushort UdpPort, ushort TcpPort, uint RequestId)
{
    internal const ushort ChannelListType = 9203;
    internal const int Size = 12;

    public bool IsChannelList => Type == ChannelListType;

    /// <summary>A plain (unencrypted) channel-list frame; each link encrypts its own copy.</summary>
    internal static byte[] CreateChannelList(IPAddress observed, ushort udpPort, ushort tcpPort, uint requestId) =>
        ChatPacket.Frame(ChannelListType, Fields(observed, udpPort, tcpPort, requestId));

    internal static byte[] Fields(IPAddress origin, ushort udpPort, ushort tcpPort, uint requestId)
    {
        var fields = new byte[Size];
        origin.MapToIPv4().GetAddressBytes().CopyTo(fields, 0);
        BinaryPrimitives.WriteUInt16LittleEndian(fields.AsSpan(4), udpPort);
        BinaryPrimitives.WriteUInt16LittleEndian(fields.AsSpan(6), tcpPort);
        BinaryPrimitives.WriteUInt32LittleEndian(fields.AsSpan(8), requestId);
        return fields;
    }

    internal static WpnPrimaryRequest? Read(ushort type, ReadOnlySpan<byte> fields) =>
        fields.Length < Size ? null : new(type, new IPAddress(fields[..4].ToArray()),
            BinaryPrimitives.ReadUInt16LittleEndian(fields[4..]), BinaryPrimitives.ReadUInt16LittleEndian(fields[6..]),
            BinaryPrimitives.ReadUInt32LittleEndian(fields[8..]));

    /// <summary>
    /// Yields the opening request, then every request read from the link; frames too short for a
    /// request are skipped. The link closing ends the session with EndOfStreamException.
    /// </summary>
    internal static async IAsyncEnumerable<WpnPrimaryRequest> ReadSessionAsync(
        Stream stream, WinMxChatCipher cipher, WpnPrimaryRequest opening, [EnumeratorCancellation] CancellationToken token)
    {
        yield return opening;
        while (true)
        {
            var (type, fields) = await WpnChannelBrowser.ReadFrameAsync(stream, cipher, token).ConfigureAwait(false);
            if (Read(type, fields) is { } request) yield return request;
        }
    }
}

/// <summary>Remembers up to capacity requests and refuses a repeat within the window.</summary>
internal sealed class WpnPrimaryListingHistory(int capacity, long windowMs)
{
    private readonly Dictionary<WpnPrimaryRequest, long> seen = [];
    private readonly Queue<WpnPrimaryRequest> order = new();

    internal bool TryBegin(WpnPrimaryRequest request, long now)
    {
        lock (seen)
        {
            if (seen.TryGetValue(request, out var started) && now - started < windowMs) return false;
            if (!seen.ContainsKey(request)) order.Enqueue(request);
            seen[request] = now;
            while (order.Count > capacity) seen.Remove(order.Dequeue());
            return true;
        }
    }
}
