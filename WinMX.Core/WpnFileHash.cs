/*
 * Produces the 32-hex-digit content hash that WpnDownload compares with the first 32 digits of a
 * published identifier. Compute reads 128 KiB blocks at spaced offsets, and AddBlock folds each
 * one into a single 16-byte state.
 */
using System.Security.Cryptography;
namespace WinMX.Core;

/// <summary>
/// Computes the content part of the identifier WinMX publishes for a file.
/// </summary>
public static class WpnFileHash
{
    private const int BlockSize = 128 * 1024;
    private const int HashSize = 16;

    /// <summary>
    /// Computes the hash of blocks sampled across the file's content, as 32
    /// upper-case hex digits.
    /// </summary>
    public static string Compute(Stream file)
    {
        ArgumentNullException.ThrowIfNull(file);
        file.Position = 0;
        long size = file.Length;
        // Blocks are sampled at least five blocks apart, or every tenth block for large files. A
        // 10 MiB file has 80 blocks, so step is 8 blocks and the blocks at 0, 1 MiB and so on
        // through 9 MiB are read. A file of at most 640 KiB gives one block.
        long step = Math.Max(5, size / BlockSize / 10) * BlockSize;
        var hash = new byte[HashSize];
        var block = new byte[BlockSize];
        for (long offset = 0; offset < size;)
        {
            int bytes = (int)Math.Min(BlockSize, size - offset);
            file.Position = offset; file.ReadExactly(block.AsSpan(0, bytes));
            AddBlock(block.AsSpan(0, bytes), hash);
            if (step >= size - offset) break;
            offset += step;
        }
        return Convert.ToHexString(hash);
    }

    private static void AddBlock(ReadOnlySpan<byte> block, Span<byte> hash)
    {
        byte marker = 201; byte chunkIndex = 0;
        // Each 16-byte chunk is added bytewise, then mixed by XOR chaining and a rotating marker.
        // A chunk is used only if at least one byte follows it, so a full block leaves its last 16
        // bytes out.
        for (int offset = 0; offset < block.Length - HashSize; offset += HashSize)
        {
            for (int byteIndex = 0; byteIndex < HashSize; byteIndex++)
                hash[byteIndex] += block[offset + byteIndex];
            hash[0] ^= marker;
            for (int byteIndex = 1; byteIndex < HashSize; byteIndex++)
                hash[byteIndex] ^= hash[byteIndex - 1];
            byte rotated = (byte)(chunkIndex + hash[^1]);
            marker = (byte)(rotated << 1 | rotated >> 7);
            chunkIndex++;
        }
    }
}
