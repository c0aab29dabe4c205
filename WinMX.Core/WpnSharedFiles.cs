/*
 * Writes and reads frames of type 4003 that list shared files. Each payload holds a NUL-terminated
 * Latin-1 folder path followed by file entries. Each entry is a NUL-terminated name plus 34 bytes
 * of metadata: a 16-byte hash and the size written twice as little-endian 32-bit values.
 * BuildFrames groups entries by folder and splits each group across frames of up to BatchSize
 * bytes, repeating the folder at the start of each. ReadBatch parses one such payload.
 */
using System.Buffers.Binary;
using System.Text;

namespace WinMX.Core;

internal static class WpnSharedFiles
{
    const int BatchSize = 3068;
    const int MetadataSize = 34;

    internal static IReadOnlyList<WpnShareEntry> ReadBatch(ReadOnlySpan<byte> payload)
    {
        // A missing, empty or control-character folder gives an empty result.
        if (!ReadText(ref payload, out var folder)) return Array.Empty<WpnShareEntry>();
        var entries = new List<WpnShareEntry>();
        while (!payload.IsEmpty)
        {
            // A name with a path separator, or fewer than 34 bytes left, discards the whole batch,
            // including entries already parsed.
            if (!ReadText(ref payload, out var name) || name.IndexOfAny(['\\', '/']) >= 0 || payload.Length < MetadataSize)
                return Array.Empty<WpnShareEntry>();
            var size = BinaryPrimitives.ReadUInt32LittleEndian(payload[16..]);
            // An entry whose two size fields differ is skipped, but parsing goes on with the next
            // one.
            if (size == BinaryPrimitives.ReadUInt32LittleEndian(payload[20..]))
                entries.Add(new WpnShareEntry(folder, name, Convert.ToHexString(payload[..16]), size, null));
            payload = payload[MetadataSize..];
        }

        return entries;
    }

    static bool ReadText(ref ReadOnlySpan<byte> payload, out string value)
    {
        // end is -1 when there is no terminator and 0 for an empty string; both fail, and the span
        // moves past the NUL only on success.
        var end = payload.IndexOf((byte)0);
        value = end > 0 ? Encoding.Latin1.GetString(payload[..end]) : "";
        if (end <= 0 || value.Any(char.IsControl)) return false;
        payload = payload[(end + 1)..];
        return true;
    }

    internal static IEnumerable<byte[]> BuildFrames(IEnumerable<WpnShareEntry> entries)
    {
        foreach (var folderEntries in entries.GroupBy(entry => entry.Folder, StringComparer.OrdinalIgnoreCase))
        {
            // Ends the folder with exactly one backslash and a NUL, so "C:\Shared files\Music" and
            // "C:\Shared files\Music\" encode the same way.
            var folderBytes = Encoding.Latin1.GetBytes(folderEntries.Key.TrimEnd('\\') + "\\\0");
            using var payload = new MemoryStream(BatchSize);
            payload.Write(folderBytes);
            foreach (var entry in folderEntries)
            {
                var name = Encoding.Latin1.GetBytes(entry.Name + '\0');
                // When the next name and its metadata would push the payload past 3068 bytes, the
                // current payload goes out as a frame and a new one starts with the folder again.
                if (payload.Length + name.Length + MetadataSize > BatchSize)
                {
                    yield return ChatPacket.Frame(4003, payload.ToArray());
                    payload.SetLength(0);
                    payload.Write(folderBytes);
                }

                payload.Write(name);
                var metadata = new byte[MetadataSize];
                // Hash must be valid hex; bytes 24 to 33 of the metadata stay zero.
                Convert.FromHexString(entry.Hash).CopyTo(metadata, 0);
                BinaryPrimitives.WriteUInt32LittleEndian(metadata.AsSpan(16), entry.Size);
                // The size is written twice to match the equality check in ReadBatch.
                BinaryPrimitives.WriteUInt32LittleEndian(metadata.AsSpan(20), entry.Size);
                payload.Write(metadata);
            }

            yield return ChatPacket.Frame(4003, payload.ToArray());
        }
    }
}
