using System.Buffers.Binary;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace WinMX.Core;

/// <summary>
/// UDP datagrams between primaries, before encryption with WpnUdpCipher: four random bytes, the
/// type at 4 and the subtype at 5, then the body.
/// </summary>
internal static class WpnPrimaryUdp
{
    internal const byte RoomReply = 71;

    /// <summary>Six random key bytes for a hello exchange.</summary>
    internal static byte[] CreateLegacyKey() => RandomNumberGenerator.GetBytes(6);

    internal static byte[] Packet(byte type, byte subtype, ReadOnlySpan<byte> body, int minimumLength = 0)
    {
        var packet = new byte[Math.Max(6 + body.Length, minimumLength)];
        RandomNumberGenerator.Fill(packet.AsSpan(0, 4));
        packet[4] = type; packet[5] = subtype;
        body.CopyTo(packet.AsSpan(6));
        return packet;
    }

    /// <summary>
    /// Room reply (71): u32 request id, u16 room TCP port, u32 users, u32 limit, then the listing
    /// name and topic. The room address is built from the sender's address and the port.
    /// </summary>
    internal static byte[] BuildRoomReply(uint requestId, ushort port, uint users, uint limit, string name, string topic)
    {
        var fields = new byte[14];
        BinaryPrimitives.WriteUInt32LittleEndian(fields, requestId);
        BinaryPrimitives.WriteUInt16LittleEndian(fields.AsSpan(4), port);
        BinaryPrimitives.WriteUInt32LittleEndian(fields.AsSpan(6), users);
        BinaryPrimitives.WriteUInt32LittleEndian(fields.AsSpan(10), limit);
        return Packet(RoomReply, 0, [.. fields, .. Encoding.Latin1.GetBytes(name + "\0" + topic + "\0")]);
    }

    internal static WpnChannel? ReadRoomReply(byte[] decrypted, IPAddress source, uint requestId)
    {
        if (decrypted.Length < 22 || decrypted[4] != RoomReply) return null;
        ReadOnlySpan<byte> fields = decrypted.AsSpan(6);
        if (BinaryPrimitives.ReadUInt32LittleEndian(fields) != requestId) return null;
        var port = BinaryPrimitives.ReadUInt16LittleEndian(fields[4..]);
        var users = BinaryPrimitives.ReadUInt32LittleEndian(fields[6..]);
        var limit = BinaryPrimitives.ReadUInt32LittleEndian(fields[10..]);
        fields = fields[14..];
        if (port == 0 || !WpnDownload.ReadString(ref fields, out var name) || name.Length == 0 ||
            !WpnDownload.ReadString(ref fields, out var topic)) return null;
        return new WpnChannel(RoomAddress.ForEndpoint(name, new IPEndPoint(source.MapToIPv4(), port)), users, limit, topic);
    }
}

/// <summary>
/// Sends a private message to another primary in two steps: 74/65 opens the exchange with the
/// session ids, key, sender and recipient (answered by 74/66 echoing ids and key); 74/67 carries
/// the text (answered by 74/68 with the delivery status).
/// </summary>
internal static class WpnPrimaryPrivateMessage
{
    internal const byte Type = 74;

    internal static async Task<string> SendAsync(Func<byte[], Task<byte[]>> exchange,
        uint session1, uint session2, byte[] key, string senderName, string recipientName, string text)
    {
        var sessions = Sessions(session1, session2);
        var opening = await Step(exchange, WpnPrimaryUdp.Packet(Type, 65,
            [.. sessions, .. key, .. Encoding.Latin1.GetBytes(senderName + "\0" + recipientName + "\0")])).ConfigureAwait(false);
        if (!opening.AsSpan(6, 8).SequenceEqual(sessions) || !opening.AsSpan(14, 6).SequenceEqual(key))
            throw new InvalidDataException("The recipient's primary answered another exchange.");
        var status = await Step(exchange, WpnPrimaryUdp.Packet(Type, 67,
            [.. sessions, .. Encoding.Latin1.GetBytes(text + "\0")])).ConfigureAwait(false);
        ReadOnlySpan<byte> fields = status.AsSpan(14);
        if (!status.AsSpan(6, 8).SequenceEqual(sessions) || !WpnDownload.ReadString(ref fields, out var result))
            throw new InvalidDataException("The recipient's primary sent no delivery status.");
        return result;
    }

    private static async Task<byte[]> Step(Func<byte[], Task<byte[]>> exchange, byte[] request)
    {
        WpnUdpCipher.Encrypt(request);
        var reply = (await exchange(request).ConfigureAwait(false)).ToArray();
        WpnUdpCipher.Decrypt(reply);
        if (reply.Length < 20) throw new InvalidDataException("The recipient's primary sent a short reply.");
        return reply;
    }

    internal static byte[] Sessions(uint session1, uint session2)
    {
        var sessions = new byte[8];
        BinaryPrimitives.WriteUInt32LittleEndian(sessions, session1);
        BinaryPrimitives.WriteUInt32LittleEndian(sessions.AsSpan(4), session2);
        return sessions;
    }
}

/// <summary>
/// The receiving end of WpnPrimaryPrivateMessage. An opening is remembered per endpoint and
/// session ids for 15 seconds, so the text that follows can be matched to its sender.
/// </summary>
internal sealed class WpnPrimaryInbox(WpnRecipient identity, Func<string, bool> isIgnored)
{
    private readonly Dictionary<(IPEndPoint, ulong), (string Sender, bool ForUs, long ExpiresAt)> open = [];

    internal (byte[]? Reply, WpnPrivateMessage? Message) Receive(IPEndPoint endpoint, byte[] decrypted, long now)
    {
        if (decrypted.Length < 14 || decrypted[4] != WpnPrimaryPrivateMessage.Type) return (null, null);
        var sessions = decrypted.AsSpan(6, 8);
        var key = (endpoint, BinaryPrimitives.ReadUInt64LittleEndian(sessions));
        ReadOnlySpan<byte> fields = decrypted.AsSpan(14);
        foreach (var expired in open.Where(entry => entry.Value.ExpiresAt <= now).ToArray()) open.Remove(expired.Key);
        if (decrypted[5] == 65)
        {
            if (fields.Length < 6 || open.Count >= 256) return (null, null);
            var secret = fields[..6].ToArray();
            fields = fields[6..];
            if (!WpnDownload.ReadString(ref fields, out var sender) || sender.Length == 0 ||
                !WpnDownload.ReadString(ref fields, out var recipient)) return (null, null);
            open[key] = (sender, recipient.Equals(identity.Name, StringComparison.OrdinalIgnoreCase), now + 15000);
            return (WpnPrimaryUdp.Packet(WpnPrimaryPrivateMessage.Type, 66, [.. sessions, .. secret]), null);
        }
        if (decrypted[5] != 67 || !open.Remove(key, out var state) ||
            !WpnDownload.ReadString(ref fields, out var text) || text.Length is 0 or > 500) return (null, null);
        string status;
        WpnPrivateMessage? message = null;
        if (!state.ForUs) status = "User not found";
        else if (isIgnored(state.Sender)) status = "User not reachable";
        else
        {
            status = "SENT";
            var sender = new WpnRecipient(state.Sender,
                BinaryPrimitives.ReadUInt32LittleEndian(endpoint.Address.MapToIPv4().GetAddressBytes()), (ushort)endpoint.Port);
            message = new WpnPrivateMessage(sender, text, [], "");
        }
        return (WpnPrimaryUdp.Packet(WpnPrimaryPrivateMessage.Type, 68,
            [.. sessions, .. Encoding.Latin1.GetBytes(status + "\0")], 20), message);
    }
}
