using System.Buffers.Binary;
using System.Text;

namespace WinMX.Core;

/// <summary>
/// The secondary side of a primary link: sign-in, frame reading and the frames a secondary sends
/// besides its requests. WpnIncomingSecondaries.ServeAsync is the primary side.
/// </summary>
internal static class WpnChannelBrowser
{
    internal const byte SecondaryKeyId = 82;
    internal const ushort LoginType = 906;
    internal const ushort NameAssigned = 1120;
    internal const ushort QueueStatusType = 1110;
    internal const ushort KeepAliveType = 1130;
    internal const ushort ChannelRow = 9102;

    /// <summary>
    /// Reads the '1' greeting, sends a client block with the secondary id, then the login, and
    /// returns the cipher and the full name the primary assigned (base name plus "_NNNNN").
    /// </summary>
    internal static async Task<(WinMxChatCipher Cipher, string Name)> LoginWithIdentityAsync(
        Stream stream, string baseName, ConnectionType speed, CancellationToken token, ushort uploadPort = 0)
    {
        var cipher = await ClientHandshakeAsync(stream, SecondaryKeyId, token).ConfigureAwait(false);
        var login = BuildLogin(baseName, speed, uploadPort);
        cipher.Encrypt(login);
        await stream.WriteAsync(login, token).ConfigureAwait(false);
        var (type, fields) = await ReadFrameAsync(stream, cipher, token).ConfigureAwait(false);
        if (type != NameAssigned || fields.Length != 2)
            throw new InvalidDataException("The primary did not assign a secondary name.");
        var suffix = BinaryPrimitives.ReadUInt16LittleEndian(fields);
        return (cipher, FormattableString.Invariant($"{baseName}_{suffix:00000}"));
    }

    /// <summary>Client side of the key-block exchange that opens every encrypted link.</summary>
    internal static async Task<WinMxChatCipher> ClientHandshakeAsync(Stream stream, byte keyId, CancellationToken token)
    {
        var greeting = new byte[1];
        await stream.ReadExactlyAsync(greeting, token).ConfigureAwait(false);
        if (greeting[0] != '1') throw new InvalidDataException("The peer did not send a WinMX greeting.");
        var cipher = new WinMxChatCipher();
        await stream.WriteAsync(cipher.CreateClientBlock(keyId), token).ConfigureAwait(false);
        var reply = new byte[16];
        await stream.ReadExactlyAsync(reply, token).ConfigureAwait(false);
        cipher.AcceptServerReply(reply);
        return cipher;
    }

    /// <summary>Reads one frame: the 4-byte header, then its payload, both decrypted.</summary>
    internal static async Task<(ushort Type, byte[] Fields)> ReadFrameAsync(
        Stream stream, WinMxChatCipher cipher, CancellationToken token)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, token).ConfigureAwait(false);
        cipher.Decrypt(header);
        var fields = new byte[BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(2))];
        await stream.ReadExactlyAsync(fields, token).ConfigureAwait(false);
        cipher.Decrypt(fields);
        return (BinaryPrimitives.ReadUInt16LittleEndian(header), fields);
    }

    /// <summary>Login: base name, then u16 connection type and u16 upload port.</summary>
    internal static byte[] BuildLogin(string baseName, ConnectionType speed, ushort uploadPort)
    {
        var name = Encoding.Latin1.GetBytes(baseName + "\0");
        var payload = new byte[name.Length + 4];
        name.CopyTo(payload, 0);
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(name.Length), (ushort)speed);
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(name.Length + 2), uploadPort);
        return ChatPacket.Frame(LoginType, payload);
    }

    internal static (string BaseName, ushort Speed, ushort UploadPort)? ReadLogin(ReadOnlySpan<byte> fields)
    {
        if (!WpnDownload.ReadString(ref fields, out var name) || fields.Length != 4 ||
            name.Length is 0 or > 90 || name.Any(char.IsControl)) return null;
        return (name, BinaryPrimitives.ReadUInt16LittleEndian(fields), BinaryPrimitives.ReadUInt16LittleEndian(fields[2..]));
    }

    internal static byte[] BuildQueueStatus(int uploads, int downloads)
    {
        var payload = new byte[4];
        BinaryPrimitives.WriteUInt16LittleEndian(payload, (ushort)Math.Clamp(uploads, 0, ushort.MaxValue));
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(2), (ushort)Math.Clamp(downloads, 0, ushort.MaxValue));
        return ChatPacket.Frame(QueueStatusType, payload);
    }

    /// <summary>An empty frame that keeps the link busy; the primary does not answer it.</summary>
    internal static byte[] BuildKeepAliveRequest() => ChatPacket.Frame(KeepAliveType);

    /// <summary>Channel row: u32 users, u32 limit, then the room address and topic.</summary>
    internal static byte[] BuildChannel(WpnChannel room)
    {
        var payload = new byte[8];
        BinaryPrimitives.WriteUInt32LittleEndian(payload, room.Users);
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(4), room.Limit);
        return ChatPacket.Frame(ChannelRow, [.. payload, .. Encoding.Latin1.GetBytes(room.Name + "\0" + room.Topic + "\0")]);
    }

    internal static WpnChannel? DecodeChannel(ReadOnlySpan<byte> fields)
    {
        if (fields.Length < 10) return null;
        var users = BinaryPrimitives.ReadUInt32LittleEndian(fields);
        var limit = BinaryPrimitives.ReadUInt32LittleEndian(fields[4..]);
        fields = fields[8..];
        return WpnDownload.ReadString(ref fields, out var name) && name.Length > 0 &&
            WpnDownload.ReadString(ref fields, out var topic)
            ? new WpnChannel(name, users, limit, topic) : null;
    }
}
