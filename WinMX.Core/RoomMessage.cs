using System.Buffers.Binary;
using System.Text;

namespace WinMX.Core;

/// <summary>
/// One frame a room sent. Text is never null: for chat (201) it is "name: text", for an action
/// (203) "name text", with Speaker set to the name; other text frames carry their string with
/// colour codes kept.
/// </summary>
public sealed record RoomMessage(ushort Type, string Text, Participant? User = null,
    Participant? PreviousUser = null, string? Speaker = null, bool? Typing = null);

/// <summary>
/// Decodes frame payloads. Strings are Latin-1 and end at a NUL or at the end of the payload.
/// </summary>
public static class RoomMessages
{
    /// <summary>
    /// Never throws: a record cut short keeps the fields read so far, and a payload too short for
    /// a record gives no user.
    /// </summary>
    public static RoomMessage Decode(ushort type, byte[] payload)
    {
        int offset = 0;
        switch (type)
        {
            // Joined, listed and joined-with-address records: name, route, port, speed, files, rank.
            case 110 or 111 or 113 or 114 or 117:
                return new(type, "", ReadUser(payload, ref offset));
            // Renames: the old identity, then the new record.
            case 112 or 116:
            {
                var previous = ReadIdentity(payload, ref offset);
                return new(type, "", offset < payload.Length ? ReadUser(payload, ref offset) : null, previous);
            }
            // Left: the identity alone.
            case 115:
                return new(type, "", ReadIdentity(payload, ref offset));
            case 201 or 203:
            {
                string name = ReadString(payload, ref offset);
                string text = ReadString(payload, ref offset);
                return new(type, name + (type == 201 ? ": " : " ") + text, Speaker: name);
            }
            case 32320 when payload.Length > 0:
                offset = 1;
                return new(type, "", Speaker: ReadString(payload, ref offset), Typing: payload[0] != 0);
            default:
                return new(type, ReadString(payload, ref offset));
        }
    }

    private static Participant? ReadIdentity(byte[] payload, ref int offset)
    {
        if (payload.Length == 0) return null;
        string name = ReadString(payload, ref offset);
        uint address = Read(payload, ref offset, 4);
        return new(name, address, (ushort)Read(payload, ref offset, 2));
    }

    private static Participant? ReadUser(byte[] payload, ref int offset)
    {
        if (ReadIdentity(payload, ref offset) is not { } identity) return null;
        var speed = (ConnectionType)Read(payload, ref offset, 2);
        uint files = Read(payload, ref offset, 4);
        var rank = (RoomRank)Read(payload, ref offset, 1);
        return identity with { Speed = speed, Files = files, Rank = rank };
    }

    /// <summary>
    /// A little-endian field of 1, 2 or 4 bytes, or 0 when the payload ends before it.
    /// </summary>
    private static uint Read(byte[] payload, ref int offset, int size)
    {
        if (offset + size > payload.Length) { offset = payload.Length; return 0; }
        var field = payload.AsSpan(offset, size);
        offset += size;
        return size switch { 1 => field[0], 2 => BinaryPrimitives.ReadUInt16LittleEndian(field), _ => BinaryPrimitives.ReadUInt32LittleEndian(field) };
    }

    private static string ReadString(byte[] payload, ref int offset)
    {
        if (offset >= payload.Length) return "";
        int nul = Array.IndexOf(payload, (byte)0, offset);
        int end = nul < 0 ? payload.Length : nul;
        string text = Encoding.Latin1.GetString(payload, offset, end - offset);
        offset = Math.Min(end + 1, payload.Length);
        return text;
    }
}
