using System.Buffers.Binary;
using System.Text;

namespace WinMX.Core;

/// <summary>Which files a search asks for; the network's media filters are not used here.</summary>
public enum WpnSearchMode : byte
{
    Any,
}

/// <summary>One file found by search <see cref="SearchId"/>; File is a 7100 browse entry.</summary>
public sealed record WpnSearchResult(uint SearchId, WpnLookup File);

/// <summary>
/// Search frames: 6000 request (u32 id, u8 mode, query), 6001 stop (u32 id), and 6010 result
/// (u32 id, then the same fields as a 7100 browse entry).
/// </summary>
public static class WpnSearch
{
    public static byte[] Request(uint id, string query, WpnSearchMode mode)
    {
        var text = Encoding.Latin1.GetBytes(query + "\0");
        var payload = new byte[5 + text.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(payload, id);
        payload[4] = (byte)mode;
        text.CopyTo(payload, 5);
        return ChatPacket.Frame(6000, payload);
    }

    public static byte[] Stop(uint id)
    {
        var payload = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(payload, id);
        return ChatPacket.Frame(6001, payload);
    }

    /// <summary>Reads a 6000 request; null when the payload is malformed or the query is blank.</summary>
    internal static (uint Id, WpnSearchMode Mode, string Query)? ReadRequest(ReadOnlySpan<byte> payload)
    {
        if (payload.Length < 6 || payload[^1] != 0) return null;
        var query = Encoding.Latin1.GetString(payload[5..^1]);
        return string.IsNullOrWhiteSpace(query) || query.Contains('\0') ? null
            : (BinaryPrimitives.ReadUInt32LittleEndian(payload), (WpnSearchMode)payload[4], query);
    }

    /// <summary>Every word of the query must occur in the file's path, ignoring case.</summary>
    internal static bool Matches(string query, WpnShareEntry file) =>
        query.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .All(word => file.WirePath.Contains(word, StringComparison.OrdinalIgnoreCase));

    /// <summary>A 6010 result for search <paramref name="id"/> naming one of owner's files.</summary>
    internal static byte[] Result(uint id, WpnRecipient owner, WpnShareEntry file)
    {
        // The browse entry's 4-byte frame header is overwritten by the search id.
        var payload = WpnIncomingSecondaries.BuildBrowseEntry(owner, file);
        BinaryPrimitives.WriteUInt32LittleEndian(payload, id);
        return ChatPacket.Frame(6010, payload);
    }

    public static WpnSearchResult? Decode(ReadOnlySpan<byte> fields) =>
        fields.Length > 4 && WpnSession.DecodeLookup(7100, fields[4..]) is { } file
            ? new(BinaryPrimitives.ReadUInt32LittleEndian(fields), file)
            : null;

    /// <summary>
    /// The words of the file's name without folder or extension, e.g. "My Song Live" for
    /// C:\Shared files\Music\My Song - Live.mp3; null when the file has no identifier to match
    /// alternates by or its name has no words.
    /// </summary>
    public static string? RecoveryQuery(WpnLookup file)
    {
        if (file.Type != 7100 || file.FileHash is not { Length: 40 }) return null;
        var name = file.Text[(file.Text.LastIndexOfAny(['\\', '/']) + 1)..];
        var dot = name.LastIndexOf('.');
        if (dot > 0) name = name[..dot];
        var words = new string(name.Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray())
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return words.Length == 0 ? null : string.Join(" ", words);
    }

    /// <summary>The candidate is the same content: a browse entry with equal size and identifier.</summary>
    public static bool IsAlternate(WpnLookup original, WpnLookup candidate) =>
        candidate.Type == 7100 && candidate.Number == original.Number &&
        original.FileHash is { Length: 40 } hash &&
        hash.Equals(candidate.FileHash, StringComparison.OrdinalIgnoreCase);
}

/// <summary>Counts searches sent in the last 60 seconds.</summary>
public sealed class WpnSearchActivity
{
    private readonly Queue<long> sent = new();

    public void Record()
    {
        lock (sent) sent.Enqueue(Environment.TickCount64);
    }

    public int Count(long now)
    {
        lock (sent)
        {
            while (sent.Count > 0 && now - sent.Peek() >= 60_000) sent.Dequeue();
            return sent.Count;
        }
    }
}
