/*
 * Downloads a file from a WinMX source, either by connecting to the endpoint the source reports or
 * over a stream the source opened back to us. Request packets are built for the chat connection.
 * Replies are checked against the same WpnLookup before an endpoint or notice is accepted. The
 * transfer then greets, sends a GET line, checks the size and copies the payload. When the
 * published identifier is a 40-digit hex hash, bytes go to a partial file named from that hash and
 * size, so a later attempt resumes it in ranged mode and the result is hash-checked before it
 * moves to the destination; otherwise a uniquely named temporary file is written without resume.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
namespace WinMX.Core;

internal static class WpnDownload
{
    /// <summary>
    /// Builds the transfer request from the recipient's handle, name and file path, each
    /// null-terminated in Latin-1 and followed by three fixed bytes, framed as packet type 8001.
    /// </summary>
    internal static byte[] BuildRequest(WpnLookup file)
    {
        // The path must be 1 to 1024 characters, each from 32 to 255 so Latin-1 encodes it byte
        // for byte, and free of double quotes because SendGetAsync sends it inside quotes.
        if (file.Text.Length is 0 or > 1024 || file.Text.Any(character => character is < (char)32 or '"' or > (char)255))
            throw new InvalidDataException(
                "The source filename cannot be used in a WinMX transfer request.");
        var body = Encoding.Latin1.GetBytes(
            $"{file.Recipient.Handle}\0{file.Recipient.Name}\0{file.Text}\0");
        // The payload is the body plus three trailing bytes: 10, 0 and 0.
        var payload = new byte[3 + body.Length];
        int index = 0; body.CopyTo(payload.AsSpan(index, body.Length));
        index += body.Length; payload[index++] = 10; payload[index++] = 0;
        payload[index] = 0;
        return ChatPacket.Frame(8001, payload);
    }

    /// <summary>
    /// Parses the reply to a transfer request: requester, handle, name and path strings, then
    /// exactly 6 bytes of IPv4 address and little-endian port. Returns null unless the requester
    /// equals identity and the recipient and path match file exactly.
    /// </summary>
    internal static IPEndPoint? ReadEndpoint(
        ReadOnlySpan<byte> payload, string identity, WpnLookup file,
        bool allowReverse = false)
    {
        if (!ReadString(ref payload, out var requester) ||
            !requester.Equals(identity, StringComparison.Ordinal) ||
            !ReadString(ref payload, out var handle) ||
            !ReadString(ref payload, out var name) ||
            !WpnRecipient.TryParse(name, handle, out var match) ||
            match != file.Recipient ||
            !ReadString(ref payload, out var path) ||
            !path.Equals(file.Text, StringComparison.Ordinal) ||
            payload.Length != 6) return null;
        var address = new IPAddress(payload[..4].ToArray());
        // Example: the bytes 0x39 0x18, read little-endian, give 0x1839 = 6201.
        ushort port = BinaryPrimitives.ReadUInt16LittleEndian(payload[4..]);
        // A zero port yields an endpoint with port 0 only when allowReverse is set, marking the
        // reverse path; otherwise the reply is refused.
        if (port == 0)
            return allowReverse ? new IPEndPoint(address, 0) : null;
        return address.Equals(IPAddress.Any) ||
            address.Equals(IPAddress.Broadcast) ? null : new(address, port);
    }

    /// <summary>
    /// Carries the same null-terminated handle, name and path as BuildRequest but without the
    /// trailing bytes, framed as type 8010.
    /// </summary>
    internal static byte[] BuildReverseRequest(WpnLookup file) =>
        ChatPacket.Frame(8010,
            Encoding.Latin1.GetBytes($"{file.Recipient.Handle}\0{file.Recipient.Name}\0{file.Text}\0"));
    /// <summary>
    /// Checks an incoming reverse connection against the lookup. The remote address must equal
    /// expected unless expected is IPAddress.Any. Name and path compare case-insensitively, and a
    /// reported size, when given, must equal file.Number.
    /// </summary>
    internal static bool MatchesReverse(
        WpnLookup file, IPAddress expected, IPAddress remote, string? name,
        string? path, uint? size) =>
        (expected.Equals(IPAddress.Any) || expected.Equals(remote)) &&
        file.Recipient.Name.Equals(name, StringComparison.OrdinalIgnoreCase) &&
        file.Text.Equals(path, StringComparison.OrdinalIgnoreCase) &&
        (size is null || size == file.Number);

    /// <summary>
    /// Takes one null-terminated Latin-1 string off the front of bytes and advances past the
    /// terminator. With no terminator it returns false, sets value to empty and leaves bytes
    /// unchanged, so chained reads in an || expression stop at the first failure.
    /// </summary>
    internal static bool ReadString(ref ReadOnlySpan<byte> bytes, out string value)
    {
        int terminator = bytes.IndexOf((byte)0);
        value = terminator < 0 ? "" : Encoding.Latin1.GetString(bytes[..terminator]);
        if (terminator < 0) return false;
        bytes = bytes[(terminator + 1)..]; return true;
    }
    /// <summary>
    /// The partial name carries the upper-case hash and the expected size, e.g. song.mp3.&lt;40 hex
    /// digits&gt;.4000000.part, so only a download with the same identifier and size resumes it;
    /// null when the identifier is not 40 hex digits.
    /// </summary>
    internal static string? PartialPath(WpnLookup file, string destination)
    {
        string? hash = file.FileHash;
        return hash is { Length: 40 } && hash.All(Uri.IsHexDigit)
            ? $"{destination}.{hash.ToUpperInvariant()}.{file.Number}.part"
            : null;
    }
    /// <summary>
    /// Bytes already saved for a resumable download, or 0 when there is no usable partial: the
    /// destination already exists, or the partial is missing, is a reparse point, is larger than
    /// the file or cannot be inspected.
    /// </summary>
    internal static uint PartialBytes(WpnLookup file, string destination)
    {
        string? partial = PartialPath(file, destination);
        if (partial is null || File.Exists(destination)) return 0;
        try
        {
            var info = new FileInfo(partial);
            return info.Exists &&
                (info.Attributes & FileAttributes.ReparsePoint) == 0 &&
                info.Length <= file.Number ? (uint)info.Length : 0;
        }
        catch (Exception exception) when (exception is IOException or
            UnauthorizedAccessException or ArgumentException) { return 0; }
    }

    /// <summary>
    /// Takes the resumable path when the identifier allows it and the direct path otherwise. The
    /// 30-second timeout is linked to token and re-armed by ReceivePayloadAsync on each read, so it
    /// limits idle time rather than the whole transfer.
    /// </summary>
    internal static async Task ReceiveAsync(
        IPEndPoint endpoint, string nickname, WpnLookup file, string destination,
        CancellationToken token, IProgress<uint>? progress = null, TransferRateLimit? limit = null)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        string? hash = file.FileHash, partial = PartialPath(file, destination);
        if (hash is null || partial is null)
        {
            await ReceiveDirectAsync(endpoint, nickname, file, destination,
                timeout, progress, limit); return;
        }
        await SaveResumableAsync(file, destination, hash, partial, progress, async output =>
        {
            using var client = new TcpClient(AddressFamily.InterNetwork) { NoDelay = true };
            await client.ConnectAsync(endpoint, timeout.Token);
            using var stream = client.GetStream();
            // A non-empty partial asks for mode M, which switches ReceivePayloadAsync to ranged
            // requests starting at the saved length; an empty one asks for mode 0 and a single
            // stream of the whole file.
            bool resume = output.Position > 0;
            await SendGetAsync(stream, nickname, file.Text, resume ? "M" : "0", timeout.Token);
            // The source echoes the size before any data, and a mismatch with the browse list
            // aborts before the partial is written.
            await ReadSizeAsync(stream, file.Number, timeout.Token);
            await ReceivePayloadAsync(stream, output, file.Number, resume, timeout,
                progress, limit);
        });
    }

    /// <summary>
    /// Here no greeting, GET or size check is exchanged: sending M goes straight to ranged reads
    /// from the partial's current length. Without a 40-digit identifier it throws, because nothing
    /// can be saved resumably.
    /// </summary>
    internal static Task ReceiveReverseAsync(
        Stream stream, WpnLookup file, string destination,
        CancellationToken token, IProgress<uint>? progress, TransferRateLimit? limit = null)
    {
        string hash = file.FileHash ?? throw new InvalidDataException(
            "A reverse transfer requires the published WinMX file identifier.");
        string partial = PartialPath(file, destination) ?? throw new InvalidDataException(
            "A reverse transfer requires the published WinMX file identifier.");
        return SaveResumableAsync(file, destination, hash, partial, progress, async output =>
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            await stream.WriteAsync("M"u8.ToArray(), timeout.Token);
            await ReceivePayloadAsync(stream, output, file.Number, true, timeout,
                progress, limit);
        });
    }

    /// <summary>
    /// Finishes a download whose partial file already holds every byte: the hash is checked and
    /// the file moved to the destination without asking the source. False when there is nothing
    /// complete to finish; a complete file that fails the check is emptied and refused.
    /// </summary>
    internal static async Task<bool> TryFinishSavedDownloadAsync(
        WpnLookup file, string destination, CancellationToken token, IProgress<uint>? progress = null)
    {
        token.ThrowIfCancellationRequested();
        if (file.FileHash is not { } hash || PartialPath(file, destination) is not { } partial ||
            !File.Exists(partial) || PartialBytes(file, destination) != file.Number) return false;
        // SaveResumableAsync skips receive when the partial already holds file.Number bytes, so
        // the no-op delegate leaves only the hash check and the move.
        await SaveResumableAsync(file, destination, hash, partial, progress, _ => Task.CompletedTask);
        return true;
    }

    /// <summary>
    /// Reads an 8100 queue notice (u16 position) or an 8140 failure notice (reason text) that
    /// follows the source's handle, name and path, echoed as in the request for this file.
    /// </summary>
    internal static (ushort? Position, string? Failure)? ReadTransferNotice(
        ushort type, ReadOnlySpan<byte> payload, WpnLookup file)
    {
        // The echoed recipient and path must match the request exactly, or the notice is not for
        // this file and null is returned.
        if (!WpnSession.ReadLookupRecipient(ref payload, out var source) || source != file.Recipient ||
            !ReadString(ref payload, out var path) || !path.Equals(file.Text, StringComparison.Ordinal))
            return null;
        // An 8100 notice must carry exactly two bytes after the path, read little-endian as the
        // queue position.
        if (type == 8100)
            return payload.Length == 2 ? (BinaryPrimitives.ReadUInt16LittleEndian(payload), null) : null;
        // Any other type is read as a failure reason that must be the last null-terminated field;
        // an empty reason gets a stock message.
        return ReadString(ref payload, out var reason) && payload.IsEmpty
            ? (null, reason.Length == 0 ? "The source refused the transfer." : reason)
            : null;
    }

    /// <summary>
    /// Owns the partial file for one attempt. It opens the file without sharing, appends from its
    /// current end through receive, then hashes the whole file against the first 32 digits of the
    /// identifier, which is the length WpnFileHash yields. Only on a match does it move the file to
    /// destination.
    /// </summary>
    private static async Task SaveResumableAsync(
        WpnLookup file, string destination, string hash, string partial,
        IProgress<uint>? progress, Func<FileStream, Task> receive)
    {
        // An existing destination would make the final File.Move throw, so it is refused before
        // any download work.
        if (File.Exists(destination)) throw new IOException("Choose a new destination filename.");
        // A partial that is a link is refused rather than opened and written through.
        if (File.Exists(partial) &&
            (File.GetAttributes(partial) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("The partial download path is a link. Choose a new destination filename.");
        var output = new FileStream(partial, FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None, 65536, FileOptions.Asynchronous);
        try
        {
            // A partial longer than file.Number cannot belong to this file.
            if (output.Length > file.Number)
                throw new IOException("The partial file is larger than expected. Choose a new destination filename.");
            // Writing resumes at the end, and progress first reports the saved length, e.g.
            // 1500000 of 4000000 bytes.
            output.Position = output.Length;
            progress?.Report((uint)output.Position);
            if (output.Position < file.Number) await receive(output);
            if (!WpnFileHash.Compute(output).Equals(hash[..32],
                StringComparison.OrdinalIgnoreCase))
            {
                // A mismatch empties the partial so the next attempt starts from byte 0 instead of
                // resuming bad data.
                output.SetLength(0);
                throw new InvalidDataException(
                    "The download did not match the published file hash. Retry to start again.");
            }
        }
        finally { await output.DisposeAsync(); }
        // The move comes after the stream is disposed, since the open FileShare.None handle would
        // block it.
        File.Move(partial, destination);
    }

    /// <summary>
    /// Fallback without resume: greets, sends GET in mode 0 and hands the stream to
    /// ReceiveFileAsync, which checks the size and writes a temporary file.
    /// </summary>
    private static async Task ReceiveDirectAsync(
        IPEndPoint endpoint, string nickname, WpnLookup file, string destination,
        CancellationTokenSource timeout, IProgress<uint>? progress, TransferRateLimit? limit)
    {
        using var peer = new TcpClient(AddressFamily.InterNetwork) { NoDelay = true };
        await peer.ConnectAsync(endpoint, timeout.Token);
        using var stream = peer.GetStream();
        await SendGetAsync(stream, nickname, file.Text, "0", timeout.Token);
        await ReceiveFileAsync(stream, file.Number, destination, timeout, progress, limit);
    }

    /// <summary>
    /// Handshake shared by both outgoing paths: waits for the source's single '1' byte, then sends
    /// GET followed by the nickname, the quoted path and the mode.
    /// </summary>
    private static async Task SendGetAsync(
        Stream stream, string nickname, string path, string mode,
        CancellationToken token)
    {
        var greeting = new byte[1]; await stream.ReadExactlyAsync(greeting, token);
        if (greeting[0] != '1')
            throw new InvalidDataException("The source did not send a WinMX transfer greeting.");
        await stream.WriteAsync("GET"u8.ToArray(), token);
        await stream.WriteAsync(Encoding.Latin1.GetBytes(
            $"{nickname} \"{path}\" {mode}"), token);
    }

    /// <summary>
    /// The source sends the size as decimal ASCII digits with no terminator, so exactly as many
    /// bytes as the expected size has digits are read and compared; for 4000000 that is 7 bytes,
    /// which must read 4000000.
    /// </summary>
    private static async Task ReadSizeAsync(Stream stream, uint size, CancellationToken token)
    {
        var expectedSize = Encoding.ASCII.GetBytes(size.ToString(CultureInfo.InvariantCulture));
        var reportedSize = new byte[expectedSize.Length];
        await stream.ReadExactlyAsync(reportedSize, token);
        if (!reportedSize.AsSpan().SequenceEqual(expectedSize))
            throw new InvalidDataException("The source did not confirm the file size from the browse list.");
    }

    /// <summary>
    /// Copies from stream into output, starting at output's current position, until output.Position
    /// reaches size.
    /// </summary>
    internal static async Task ReceivePayloadAsync(
        Stream stream, Stream output, uint size, bool resume,
        CancellationTokenSource timeout, IProgress<uint>? progress = null,
        TransferRateLimit? limit = null)
    {
        var buffer = new byte[65536];
        var range = new byte[8];
        var reply = new byte[8];
        long lastReport = Stopwatch.GetTimestamp();
        while (output.Position < size)
        {
            // Each CancelAfter resets the 30-second deadline, so the transfer fails only after 30
            // seconds without progress.
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            uint start = (uint)output.Position;
            uint rangeEnd = size;
            if (resume)
            {
                // In resume mode, bytes come in windows of at most 2040. The window start and end
                // go out as two little-endian uint values, and the source must echo the same 8
                // bytes. With size 5000 and start 0 the windows are 0-2040, 2040-4080 and
                // 4080-5000. Adding as ulong keeps start plus 2040 from wrapping near
                // uint.MaxValue.
                rangeEnd = (uint)Math.Min(size, start + 2040ul);
                BinaryPrimitives.WriteUInt32LittleEndian(range, start);
                BinaryPrimitives.WriteUInt32LittleEndian(range.AsSpan(4), rangeEnd);
                await stream.WriteAsync(range, timeout.Token);
                await stream.ReadExactlyAsync(reply, timeout.Token);
                if (!reply.AsSpan().SequenceEqual(range))
                    throw new InvalidDataException("The source returned a different byte range.");
            }
            while (output.Position < rangeEnd)
            {
                timeout.CancelAfter(TimeSpan.FromSeconds(30));
                // Reads never cross the window end, and a rate limit may shrink the chunk below
                // the 64 KiB buffer.
                int bytes = await stream.ReadAsync(buffer.AsMemory(0,
                    (int)Math.Min(rangeEnd - output.Position,
                        limit?.ChunkSize(buffer.Length) ?? buffer.Length)),
                    timeout.Token);
                // A zero read means the peer closed; the bytes already written stay in output for
                // a resumable retry.
                if (bytes == 0)
                    throw new EndOfStreamException("The source disconnected before sending the full file.");
                // The limiter is paid after the read and before the write, which paces the next
                // read.
                if (limit is not null) await limit.WaitAsync(bytes, timeout.Token);
                await output.WriteAsync(buffer.AsMemory(0, bytes), timeout.Token);
                long now = Stopwatch.GetTimestamp();
                // Progress goes out at most every 500 ms, plus once when output reaches size, so
                // callers see the final count.
                if (output.Position == size ||
                    Stopwatch.GetElapsedTime(lastReport, now).TotalMilliseconds >= 500)
                {
                    lastReport = now; progress?.Report((uint)output.Position);
                }
            }
        }
    }

    /// <summary>
    /// Non-resumable save: checks the echoed size, then writes all bytes to a new uniquely named
    /// file beside destination and moves it into place. The finally removes the temporary file
    /// after a failure; after a successful move it names a file that no longer exists, which
    /// File.Delete ignores.
    /// </summary>
    internal static async Task ReceiveFileAsync(
        Stream stream, uint size, string destination, CancellationTokenSource timeout,
        IProgress<uint>? progress = null, TransferRateLimit? limit = null)
    {
        await ReadSizeAsync(stream, size, timeout.Token);
        progress?.Report(0);
        string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".part";
        try
        {
            using (var output = new FileStream(temporary, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous))
                await ReceivePayloadAsync(stream, output, size, false, timeout, progress, limit);
            File.Move(temporary, destination);
        }
        finally { File.Delete(temporary); }
    }
}
