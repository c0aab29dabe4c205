using System.Net;
using System.Security.Cryptography;

namespace WinMX.Core;

/// <summary>Server side of the key-block exchange for primary, secondary and cache links.</summary>
internal static class WpnPrimaryHandshake
{
    /// <summary>
    /// Answers a client block (already read after the '1' greeting) with the server block whose id
    /// follows the client's (80 gets 81, 82 gets 83), and returns the link's cipher.
    /// </summary>
    internal static async Task<WinMxChatCipher> AcceptClientBlockAsync(Stream stream, byte[] block, CancellationToken token)
    {
        var cipher = new WinMxChatCipher();
        await stream.WriteAsync(cipher.CreateServerReply(block, (byte)(WinMxChatCipher.ReadBlockId(block) + 1)), token).ConfigureAwait(false);
        return cipher;
    }
}

/// <summary>
/// Room listings sent to other primaries: a requester is first probed with a UDP hello, and each
/// listed room is then answered with one room reply datagram.
/// </summary>
internal static class WpnRoomAdvertisement
{
    /// <summary>
    /// Sends a hello (65) carrying a fresh key and our TCP port; a primary answers 66 echoing the key.
    /// </summary>
    internal static async Task<bool> VerifyRequesterAsync(ushort ourTcpPort, Func<byte[], ValueTask<byte[]>> probeExchange)
    {
        var key = WpnPrimaryUdp.CreateLegacyKey();
        var port = new byte[2];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(port, ourTcpPort);
        var hello = WpnPrimaryUdp.Packet(65, 0, [], 15);
        key.CopyTo(hello, 5);
        port.CopyTo(hello, 11);
        WpnUdpCipher.Encrypt(hello);
        var reply = (await probeExchange(hello).ConfigureAwait(false)).ToArray();
        if (reply.Length != 17) return false;
        WpnUdpCipher.Decrypt(reply);
        return reply[4] == 66 && reply.AsSpan(5, 6).SequenceEqual(key);
    }

    internal static async Task<bool> ReplyAsync(WpnPrimaryRequest request, string name, string topic,
        uint users, uint limit, ushort port, IPEndPoint requester,
        Func<IPEndPoint, byte[], CancellationToken, Task> send, CancellationToken token)
    {
        if (!request.IsChannelList || port == 0 || string.IsNullOrEmpty(name)) return false;
        var reply = WpnPrimaryUdp.BuildRoomReply(request.RequestId, port, users, limit, name, topic);
        if (reply.Length > 2048) return false;
        WpnUdpCipher.Encrypt(reply);
        await send(requester, reply, token).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Serves a verified primary peer: every channel-list request it mirrors is answered with one
    /// reply per listed room, sent to the verified endpoint, at most once per request window.
    /// </summary>
    internal static async Task ServeVerifiedPeerAsync(Stream stream, WinMxChatCipher cipher, IPEndPoint requester,
        Func<HostedRoom[]> rooms, WpnPrimaryListingHistory history,
        Func<IPEndPoint, byte[], CancellationToken, Task> send, CancellationToken token)
    {
        while (true)
        {
            var (type, fields) = await WpnChannelBrowser.ReadFrameAsync(stream, cipher, token).ConfigureAwait(false);
            if (WpnPrimaryRequest.Read(type, fields) is not { IsChannelList: true } request ||
                !history.TryBegin(request, Environment.TickCount64)) continue;
            foreach (var room in rooms())
                await ReplyAsync(request, room.ListingName, room.ListingTopic, room.ParticipantCount,
                    room.ParticipantLimit, (ushort)room.Port, requester, send, token).ConfigureAwait(false);
        }
    }
}
