using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using WinMX.Core;

namespace Tests;

/// <summary>
/// The peer-network secondary (WpnSession) against the project's own primary, signed in to the
/// peer cache stand-in, all on loopback; then the rules those jobs rest on.
/// </summary>
public sealed class WpnSessionTests
{
    // ---- rules -------------------------------------------------------------------------------

    [Fact]
    public async Task SavedPartialFileFinishesOnlyWithItsPublishedHash()
    {
        using var folder = new TempFolder();
        var content = Bytes(5000, 7);
        var file = Lookup(content);
        var destination = Path.Combine(folder.Path, "song.mp3");
        var partial = WpnSession.GetPartialDownloadPath(file, destination)!;

        // A partial file still short of the size is left for a ranged resume.
        File.WriteAllBytes(partial, content[..1200]);
        Assert.Equal(1200u, WpnSession.GetPartialDownloadBytes(file, destination));
        Assert.False(await WpnSession.TryFinishSavedDownloadAsync(file, destination));

        // A complete one is checked and moved into place without asking the source.
        File.WriteAllBytes(partial, content);
        Assert.True(await WpnSession.TryFinishSavedDownloadAsync(file, destination));
        Assert.Equal(content, File.ReadAllBytes(destination));
        Assert.False(File.Exists(partial));

        // Bytes that do not match the hash are emptied, so a retry starts over.
        var other = Path.Combine(folder.Path, "other.mp3");
        var corrupt = WpnSession.GetPartialDownloadPath(file, other)!;
        File.WriteAllBytes(corrupt, Bytes(5000, 8));
        await Assert.ThrowsAsync<InvalidDataException>(() => WpnSession.TryFinishSavedDownloadAsync(file, other));
        Assert.Equal(0, new FileInfo(corrupt).Length);
        Assert.False(File.Exists(other));
    }

    [Fact]
    public void SameDownloadMatchesOtherSourcesOnlyByARealContentHash()
    {
        var content = Bytes(5000, 7);
        var first = Lookup(content);
        var elsewhere = first with { Recipient = new("Other_00002", 0x0100007F, 4000), Text = @"C:\Shared files\x\copy.mp3" };
        Assert.True(WpnSession.SameDownload(first, elsewhere));
        Assert.False(WpnSession.SameDownload(first, elsewhere with { FileHash = Lookup(Bytes(5000, 9)).FileHash }));
        // An all-zero content hash (as a file under 17 bytes gets) says nothing about the content.
        var blank = new string('0', 32) + first.FileHash![32..];
        Assert.False(WpnSession.SameDownload(first with { FileHash = blank }, elsewhere with { FileHash = blank }));
        Assert.True(WpnSession.SameDownload(first with { FileHash = blank }, first with { FileHash = blank }));
    }

    [Fact]
    public async Task RateLimitPacesBytesAndZeroMeansUnlimited()
    {
        var limit = new TransferRateLimit();
        Assert.Equal(65536, limit.ChunkSize(65536));
        var watch = Stopwatch.StartNew();
        await limit.WaitAsync(1_000_000, CancellationToken.None);
        Assert.True(watch.ElapsedMilliseconds < 100);

        limit.BytesPerSecond = 20_000;
        Assert.Equal(2000, limit.ChunkSize(65536));
        watch.Restart();
        for (var chunk = 0; chunk < 3; chunk++) await limit.WaitAsync(2000, CancellationToken.None);
        // 6000 bytes at 20000 B/s take 300 ms.
        Assert.InRange(watch.ElapsedMilliseconds, 270, 2000);
    }

    // ---- helpers -----------------------------------------------------------------------------

    private static byte[] Bytes(int length, int seed)
    {
        var bytes = new byte[length];
        new Random(seed).NextBytes(bytes);
        return bytes;
    }

    /// <summary>A 7100 browse entry for content, with the identifier a share publishes.</summary>
    private static WpnLookup Lookup(byte[] content)
    {
        var size = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(size, (uint)content.Length);
        var hash = WpnFileHash.Compute(new MemoryStream(content)) + Convert.ToHexString(size);
        return new(new("Sharer_00001", 0x0100007F, 4000), 7100, @"C:\Shared files\Music\song.mp3",
            (uint)content.Length, hash);
    }

    private sealed class TempFolder : IDisposable
    {
        public string Path { get; } = Directory.CreateTempSubdirectory("wpns").FullName;
        public void Dispose() => Directory.Delete(Path, true);
    }
}
