/*
 * Serves shared files over TCP and pushes them to downloaders that asked for a reverse transfer.
 * Confirm answers a relayed request by recording a one-minute grant for that user and path. Claim
 * later spends the grant, either when the downloader connects and sends GET (ServeGetAsync) or
 * when a reverse order makes us dial out (StartReverseUpload, then PushAsync). SendFileAsync then
 * streams the file under the shared rate limit and reports progress. The gate lock guards the
 * grants, the active count and the last public contact. The file map and path filter are swapped
 * whole through Volatile writes.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WinMX.Core;

/// <summary>
/// Serves shared files over the transfer exchange WpnDownload reads, and pushes files to
/// downloaders that asked for a reverse transfer. A listener greets with '1'; a downloader then
/// sends "GET" and "nick \"path\" mode", gets the size in decimal and, in mode M, asks for 8-byte
/// ranges that are echoed before their bytes. A reverse pusher sends "SND" and
/// "name\0path\0size\0" instead, and the downloader answers 'M' and asks for ranges.
/// </summary>
internal sealed class WpnUpload : IDisposable
{
    internal const ushort ConfirmType = 8121;
    private readonly TcpListener? listener;
    private readonly CancellationTokenSource lifetime = new();
    private readonly Action<string>? diagnostic;
    private readonly Action<WpnUploadStatus>? status;
    private readonly TransferRateLimit rate = new();
    private readonly object gate = new();
    /// <summary>
    /// Pending grants from Confirm, with expiry on the Environment.TickCount64 scale. They count
    /// against the slot limit together with active, and there are at most 256 of them.
    /// </summary>
    private readonly List<(string User, string Path, long ExpiresAt)> authorized = [];
    /// <summary>
    /// Keyed by wire path, ignoring case. SetFiles replaces the whole map, so readers see either
    /// the old map or the new one, never one half built.
    /// </summary>
    private Dictionary<string, WpnShareEntry> files = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Null means no restriction; otherwise a file is served only when its local path is in this
    /// set.
    /// </summary>
    private HashSet<string>? allowedPaths;
    private int slotLimit;
    /// <summary>
    /// Uploads claimed and not yet finished. Only Claim raises it; the finally blocks in PushAsync
    /// and ServeGetAsync lower it.
    /// </summary>
    private int active;
    private DateTimeOffset? lastPublicTcp;

    internal WpnUpload(ushort port, Action<string>? diagnostic, Action<WpnUploadStatus>? status, int slots, bool listen)
    {
        this.diagnostic = diagnostic;
        this.status = status;
        SetSlotLimit(slots);
        // Without a listener Port stays 0, but Confirm and reverse pushes still work.
        if (!listen) return;
        listener = new TcpListener(IPAddress.Any, port);
        listener.Start();
        // Read back from the listener so that a requested port of 0 reports the port actually
        // bound.
        Port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
        _ = AcceptAsync(listener);
    }

    internal ushort Port { get; }
    internal DateTimeOffset? LastPublicTcp { get { lock (gate) return lastPublicTcp; } }
    internal int ActiveCount => Volatile.Read(ref active);
    internal Func<string, bool>? IsIgnored { get; set; }
    internal Func<bool>? ExpectsReverseDownload { get; set; }
    internal Func<Stream, IPAddress, string?, string?, uint?, Task>? ReceiveReverseDownload { get; set; }

    /// <summary>The upload slots offered and the one download a session runs at a time.</summary>
    internal (int Uploads, int Downloads) GetSlotCounts() => (Volatile.Read(ref slotLimit), 1);
    internal void SetRateLimit(int bytesPerSecond) => rate.BytesPerSecond = bytesPerSecond;
    /// <summary>
    /// Negative slots clamp to 0, and Confirm then refuses every request because active plus
    /// pending is always at least 0.
    /// </summary>
    internal void SetSlotLimit(int slots) => Volatile.Write(ref slotLimit, Math.Clamp(slots, 0, WpnSession.MaximumUploadSlots));

    internal void RestrictFiles(IReadOnlyList<SharedFile> allowed) => Volatile.Write(ref allowedPaths,
        allowed.Select(file => file.Path).ToHashSet(StringComparer.OrdinalIgnoreCase));

    internal void SetFiles(IReadOnlyList<WpnShareEntry> entries)
    {
        var map = new Dictionary<string, WpnShareEntry>(StringComparer.OrdinalIgnoreCase);
        // Entries without a local path are not served. A later entry with the same wire path
        // replaces an earlier one.
        foreach (var entry in entries) if (entry.LocalPath is not null) map[entry.WirePath] = entry;
        Volatile.Write(ref files, map);
    }

    internal static bool IsPublicCallbackAddress(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        var bytes = address.GetAddressBytes();
        return bytes.Length == 4 && bytes is not ([0, ..] or [>= 224, ..] or [10, ..] or [127, ..]
            or [169, 254, ..] or [172, >= 16 and <= 31, ..] or [192, 168, ..] or [100, >= 64 and <= 127, ..]);
    }

    /// <summary>
    /// A file must be in the map and, when a restriction is set, its local path must be in the
    /// allowed set.
    /// </summary>
    private WpnShareEntry? Find(string path) =>
        Volatile.Read(ref files).TryGetValue(path, out var entry) &&
        (Volatile.Read(ref allowedPaths) is not { } allowed || allowed.Contains(entry.LocalPath!)) ? entry : null;

    /// <summary>
    /// Answers a relayed request (primary handle, downloader, path, 3 flag bytes): the downloader
    /// may fetch the path, or have it pushed, within a minute. Returns the confirmation frame for
    /// the primary, or null without the file or a free slot.
    /// </summary>
    internal byte[]? Confirm(ReadOnlySpan<byte> fields)
    {
        // The first string (the primary handle) is skipped, then the user and path are read, and
        // exactly three flag bytes must remain.
        var rest = fields;
        if (!WpnDownload.ReadString(ref rest, out _) ||
            !WpnDownload.ReadString(ref rest, out var user) || !WpnDownload.ReadString(ref rest, out var path) ||
            rest.Length != 3 || IsIgnored?.Invoke(user) == true || Find(path) is null) return null;
        lock (gate)
        {
            var now = Environment.TickCount64;
            // Expired grants are removed before counting so they stop holding slots.
            authorized.RemoveAll(entry => entry.ExpiresAt <= now);
            // For example, with a slot limit of 3, 2 active uploads and 1 pending grant, 3 >= 3
            // and the request is refused.
            if (active + authorized.Count >= slotLimit || authorized.Count >= 256) return null;
            authorized.Add((user, path, now + 60_000));
        }
        // The confirmation echoes the received fields unchanged.
        return ChatPacket.Frame(ConfirmType, fields);
    }

    /// <summary>
    /// Follows a reverse-push order (uploader, primary handle, downloader, path, IPv4 and port of
    /// the downloader) by dialling the downloader and sending the file.
    /// </summary>
    internal void StartReverseUpload(byte[] fields, string ownName)
    {
        ReadOnlySpan<byte> rest = fields;
        // The uploader must be our own name, ignoring case. The handle is skipped, then the user
        // and path are read, and exactly six bytes must remain: four IPv4 bytes in network order
        // and a little-endian u16 port.
        if (!WpnDownload.ReadString(ref rest, out var uploader) || !uploader.Equals(ownName, StringComparison.OrdinalIgnoreCase) ||
            !WpnDownload.ReadString(ref rest, out _) || !WpnDownload.ReadString(ref rest, out var user) ||
            !WpnDownload.ReadString(ref rest, out var path) || rest.Length != 6 ||
            IsIgnored?.Invoke(user) == true || Find(path) is not { } entry) return;
        var endpoint = new IPEndPoint(new IPAddress(rest[..4].ToArray()), BinaryPrimitives.ReadUInt16LittleEndian(rest[4..]));
        // Port 0 is dropped before Claim runs. Claim needs an earlier Confirm grant for the same
        // user and path, and the slot it takes is released in PushAsync's finally.
        if (endpoint.Port != 0 && Claim(user, path) is not null) _ = PushAsync(endpoint, ownName, user, entry);
    }

    private async Task PushAsync(IPEndPoint endpoint, string ownName, string user, WpnShareEntry entry)
    {
        try
        {
            using var client = new TcpClient(AddressFamily.InterNetwork) { NoDelay = true };
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            // The 30-second deadline is renewed by SendFileAsync and CopyAsync on each range and
            // chunk, so it acts as an idle timeout rather than a limit on the whole transfer.
            deadline.CancelAfter(TimeSpan.FromSeconds(30));
            await client.ConnectAsync(endpoint, deadline.Token).ConfigureAwait(false);
            var stream = client.GetStream();
            var greeting = new byte[1];
            await stream.ReadExactlyAsync(greeting, deadline.Token).ConfigureAwait(false);
            if (greeting[0] != '1') throw new InvalidDataException("The downloader did not greet.");
            // The header is "SND" followed by our name, the wire path and the decimal size, each
            // ending in a NUL.
            await stream.WriteAsync(Encoding.Latin1.GetBytes(FormattableString.Invariant(
                $"SND{ownName}\0{entry.WirePath}\0{entry.Size}\0")), deadline.Token).ConfigureAwait(false);
            var mode = new byte[1];
            await stream.ReadExactlyAsync(mode, deadline.Token).ConfigureAwait(false);
            if (mode[0] != 'M') throw new InvalidDataException("The downloader did not ask for ranges.");
            // A pushed file is always sent in ranged mode.
            await SendFileAsync(stream, user, entry, true, deadline).ConfigureAwait(false);
        }
        catch (Exception exception) when (IsTransferError(exception))
        {
            diagnostic?.Invoke($"Reverse upload to {user} failed: {exception.Message}");
        }
        finally { lock (gate) active--; }
    }

    private async Task AcceptAsync(TcpListener server)
    {
        while (!lifetime.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await server.AcceptTcpClientAsync().ConfigureAwait(false); }
            catch (Exception exception) when (exception is SocketException or ObjectDisposedException or OperationCanceledException)
            {
                // Dispose cancels lifetime and stops the listener, which makes the pending accept
                // throw; the loop then returns instead of retrying.
                if (lifetime.IsCancellationRequested) return;
                continue;
            }
            // Each connection is served concurrently and is not awaited.
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                client.NoDelay = true;
                var remote = ((IPEndPoint)client.Client.RemoteEndPoint!).Address;
                // Only a connection from a public address updates this time.
                if (IsPublicCallbackAddress(remote)) lock (gate) lastPublicTcp = DateTimeOffset.UtcNow;
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                deadline.CancelAfter(TimeSpan.FromSeconds(30));
                var stream = client.GetStream();
                await stream.WriteAsync("1"u8.ToArray(), deadline.Token).ConfigureAwait(false);
                var command = new byte[3];
                await stream.ReadExactlyAsync(command, deadline.Token).ConfigureAwait(false);
                // Any other command, or SND when no reverse download is expected, falls through,
                // and the using block closes the connection.
                if (command.AsSpan().SequenceEqual("GET"u8))
                    await ServeGetAsync(stream, deadline).ConfigureAwait(false);
                else if (command.AsSpan().SequenceEqual("SND"u8) && ExpectsReverseDownload?.Invoke() == true &&
                    ReceiveReverseDownload is { } receive)
                {
                    var name = await ReadFieldAsync(stream, deadline.Token).ConfigureAwait(false);
                    var path = await ReadFieldAsync(stream, deadline.Token).ConfigureAwait(false);
                    var size = await ReadFieldAsync(stream, deadline.Token).ConfigureAwait(false);
                    // A size that is not all digits, or that overflows a u32, is passed on as
                    // null.
                    await receive(stream, remote.IsIPv4MappedToIPv6 ? remote.MapToIPv4() : remote, name, path,
                        uint.TryParse(size, NumberStyles.None, CultureInfo.InvariantCulture, out var bytes) ? bytes : null)
                        .ConfigureAwait(false);
                }
            }
            catch (Exception exception) when (IsTransferError(exception))
            {
                diagnostic?.Invoke($"Incoming transfer connection failed: {exception.Message}");
            }
        }
    }

    private async Task ServeGetAsync(Stream stream, CancellationTokenSource deadline)
    {
        // The request line is "nick \"path\" mode": it ends one space and one character after the
        // second quote.
        var line = new List<byte>();
        var quotes = 0;
        var single = new byte[1];
        // Stops once two quotes have been seen and the byte before last is a quote, that is, one
        // byte after the closing quote. For bob "a.mp3" followed by a space, the loop ends on that
        // space, and the mode byte is read next.
        while (quotes < 2 || line.Count < 2 || line[^2] != '"')
        {
            // Caps the request line at about 2200 bytes.
            if (line.Count > 2200) throw new InvalidDataException("The transfer request is too long.");
            await stream.ReadExactlyAsync(single, deadline.Token).ConfigureAwait(false);
            line.Add(single[0]);
            if (single[0] == '"') quotes++;
        }
        await stream.ReadExactlyAsync(single, deadline.Token).ConfigureAwait(false);
        var text = Encoding.Latin1.GetString(line.ToArray());
        var open = text.IndexOf(" \"", StringComparison.Ordinal);
        // The nick must be non-empty, the byte after the closing quote must be a space, and the
        // mode must be '0' or 'M'.
        if (open <= 0 || line[^1] != ' ' || single[0] is not (byte)'0' and not (byte)'M')
            throw new InvalidDataException("The transfer request is malformed.");
        var user = text[..open];
        // For the text bob "a.mp3" followed by a space, open is 3, so the path is text[5..^2],
        // giving a.mp3.
        var path = text[(open + 2)..^2];
        // Without a grant the connection closes before any size is sent.
        if (Claim(user, path) is not { } entry) return;
        try
        {
            // The size is sent in ASCII decimal with no terminator.
            await stream.WriteAsync(Encoding.ASCII.GetBytes(entry.Size.ToString(CultureInfo.InvariantCulture)),
                deadline.Token).ConfigureAwait(false);
            await SendFileAsync(stream, user, entry, single[0] == 'M', deadline).ConfigureAwait(false);
        }
        finally { lock (gate) active--; }
    }

    /// <summary>Takes the confirmed grant for the user and path, and with it an active slot.</summary>
    private WpnShareEntry? Claim(string user, string path)
    {
        var now = Environment.TickCount64;
        lock (gate)
        {
            // Only the first unexpired grant matching user and path (ignoring case) is used, so
            // each Confirm permits one transfer.
            var index = authorized.FindIndex(grant => grant.ExpiresAt > now &&
                grant.User.Equals(user, StringComparison.OrdinalIgnoreCase) &&
                grant.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
            // Find is checked again because the file map or restriction may have changed since
            // Confirm.
            if (index < 0 || Find(path) is not { } entry) return null;
            authorized.RemoveAt(index);
            // The grant is removed and active is raised under the same lock, so Confirm's count of
            // active plus pending stays consistent.
            active++;
            return entry;
        }
    }

    /// <summary>Sends the whole file, or answers ranges until the downloader closes.</summary>
    private async Task SendFileAsync(Stream stream, string user, WpnShareEntry entry, bool ranged, CancellationTokenSource deadline)
    {
        // The Cancel of this source is handed out in each status report so the upload can be
        // stopped from outside.
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token);
        var id = Guid.NewGuid();
        ulong sent = 0;
        // Report captures sent, so each report carries the byte count reached so far.
        void Report(string message, bool running, bool complete) => status?.Invoke(new WpnUploadStatus(
            id, entry.WirePath, user, entry.Size, sent, message, running, complete, cancel.Cancel));
        Report("Uploading", true, false);
        using var file = new FileStream(entry.LocalPath!, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true);
        var buffer = new byte[65536];
        var range = new byte[8];
        try
        {
            if (!ranged)
                sent += await CopyAsync(file, stream, entry.Size, buffer, deadline, cancel.Token).ConfigureAwait(false);
            else while (sent < entry.Size)
            {
                deadline.CancelAfter(TimeSpan.FromSeconds(30));
                // If the downloader closes before sending a full 8-byte range, the loop ends
                // without error and the upload reports Complete.
                if (await stream.ReadAtLeastAsync(range, 8, false, cancel.Token).ConfigureAwait(false) < 8) break;
                var start = BinaryPrimitives.ReadUInt32LittleEndian(range);
                var end = BinaryPrimitives.ReadUInt32LittleEndian(range.AsSpan(4));
                // The end is exclusive and each range is at most 64 KiB. For example, 0–65536
                // sends the first 65536 bytes, while 10–5 is rejected.
                if (end < start || end > entry.Size || end - start > 65536)
                    throw new InvalidDataException("The downloader asked for a range outside the file.");
                // Each range is echoed before its bytes, as the downloader expects.
                await stream.WriteAsync(range, cancel.Token).ConfigureAwait(false);
                file.Position = start;
                sent += await CopyAsync(file, stream, end - start, buffer, deadline, cancel.Token).ConfigureAwait(false);
            }
            Report("Complete", false, true);
        }
        catch
        {
            // Any failure is reported as Stopped and then rethrown to the caller's catch.
            Report("Stopped", false, false);
            throw;
        }
    }

    private async Task<uint> CopyAsync(Stream source, Stream target, uint count, byte[] buffer,
        CancellationTokenSource deadline, CancellationToken token)
    {
        for (var left = count; left > 0;)
        {
            deadline.CancelAfter(TimeSpan.FromSeconds(30));
            // Each read is no larger than the bytes left or the rate limiter's chunk size for the
            // 64 KiB buffer.
            var read = await source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(left, rate.ChunkSize(buffer.Length))),
                token).ConfigureAwait(false);
            // A file shorter than its published size fails here with an IOException subtype, which
            // the callers treat as a transfer error.
            if (read == 0) throw new EndOfStreamException("The shared file is shorter than published.");
            // Waits on the rate limiter before writing each chunk.
            await rate.WaitAsync(read, token).ConfigureAwait(false);
            await target.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
            left -= (uint)read;
        }
        // Returning count is exact because the loop exits only after every byte has been written.
        return count;
    }

    private static async Task<string> ReadFieldAsync(Stream stream, CancellationToken token)
    {
        var bytes = new List<byte>();
        var single = new byte[1];
        while (true)
        {
            await stream.ReadExactlyAsync(single, token).ConfigureAwait(false);
            // The NUL ends the field and is not included in it.
            if (single[0] == 0) return Encoding.Latin1.GetString(bytes.ToArray());
            // Caps each field at 1100 bytes.
            if (bytes.Count >= 1100) throw new InvalidDataException("The reverse transfer header is too long.");
            bytes.Add(single[0]);
        }
    }

    private static bool IsTransferError(Exception exception) => exception is IOException or SocketException or
        InvalidDataException or OperationCanceledException or ObjectDisposedException or UnauthorizedAccessException;

    public void Dispose()
    {
        // Cancelling lifetime also cancels every deadline linked to it, so running transfers stop
        // along with the accept loop.
        lifetime.Cancel();
        listener?.Stop();
    }
}
