using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace WinMX.Core;

/// <summary>
/// A frame is the type (u16 LE), the payload length (u16 LE), then the payload.
/// </summary>
public static class ChatPacket
{
    public static byte[] Frame(ushort type, ReadOnlySpan<byte> payload = default)
    {
        if (payload.Length > ushort.MaxValue) throw new ArgumentOutOfRangeException(nameof(payload), "A frame payload holds at most 65535 bytes.");
        var frame = new byte[4 + payload.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(frame, type);
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(2), (ushort)payload.Length);
        payload.CopyTo(frame.AsSpan(4));
        return frame;
    }

    /// <summary>
    /// Non-empty, and every character printable Latin-1 (U+0020–U+007E or U+00A0–U+00FF).
    /// </summary>
    public static bool IsWireRoomAddress(string value) =>
        !string.IsNullOrEmpty(value) && value.All(character => character is >= ' ' and <= '~' or >= '\u00A0' and <= '\u00FF');
}

/// <summary>
/// A room address is the room name, '_', the IPv4 address as eight hex digits of its octets read
/// little-endian, then the port as four hex digits: 127.0.0.1:51234 gives "Name_0100007FC822".
/// </summary>
public static class RoomAddress
{
    public static string ForEndpoint(string name, IPEndPoint endpoint)
    {
        if (endpoint.Address.AddressFamily != AddressFamily.InterNetwork) throw new ArgumentException("A room address needs an IPv4 endpoint.", nameof(endpoint));
        uint address = BinaryPrimitives.ReadUInt32LittleEndian(endpoint.Address.GetAddressBytes());
        return name + "_" + address.ToString("X8", CultureInfo.InvariantCulture) + endpoint.Port.ToString("X4", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Any malformed address throws FormatException: a name of at least one character, '_', and
    /// 12 hex digits naming a non-zero port.
    /// </summary>
    public static IPEndPoint Endpoint(string address)
    {
        if (address is null || address.Length < 14 || address[address.Length - 13] != '_')
            throw new FormatException("A room address ends in '_' and 12 hex digits.");
        string digits = address.Substring(address.Length - 12);
        if (!uint.TryParse(digits.Substring(0, 8), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint ip)
            || !ushort.TryParse(digits.Substring(8), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out ushort port) || port == 0)
            throw new FormatException("A room address ends in '_' and 12 hex digits.");
        var bytes = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, ip);
        return new IPEndPoint(new IPAddress(bytes), port);
    }
}

/// <summary>
/// A WinMX login is the screen name followed by three digits, '_' and five digits.
/// </summary>
public static class ChatUsername
{
    private static readonly Regex Suffix = new("[0-9]{3}_[0-9]{5}\\z", RegexOptions.CultureInvariant);
    private static readonly Random Digits = new();

    /// <summary>
    /// Drops the login suffix: "Visitor001_00001" gives "Visitor". Other names come back unchanged.
    /// </summary>
    public static string ScreenName(string login)
    {
        var suffix = Suffix.Match(login);
        return suffix.Success && suffix.Index > 0 ? login.Substring(0, suffix.Index) : login;
    }

    /// <summary>
    /// Adds a random login suffix, unless the name already carries one.
    /// </summary>
    public static string ForLogin(string screenName)
    {
        if (ScreenName(screenName) != screenName) return screenName;
        int first, second;
        lock (Digits) { first = Digits.Next(1000); second = Digits.Next(100000); }
        return screenName + first.ToString("000", CultureInfo.InvariantCulture) + "_" + second.ToString("00000", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Non-empty, and every character printable Latin-1. Callers check the length.
    /// </summary>
    public static bool IsWireName(string name) => ChatPacket.IsWireRoomAddress(name);
}
