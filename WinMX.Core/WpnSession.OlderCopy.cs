/*
 * Keeps one encrypted TCP connection to a primary peer found through a peer cache, and runs every
 * chat, lookup, search, rename, channel-list, share-publishing and download exchange over it.
 * ConnectAsync tries the cached peers in turn and returns the first session that logs in. After
 * that, ListenAsync is the only reader: it decodes each incoming frame by type and raises events
 * or completes the pending request that a caller parked in a field. Rename, channel fetch,
 * download and alternate-source search therefore finish only while ListenAsync is running. All
 * outgoing frames go through SendAsync, which serializes writes, and the lifetime token that
 * ListenAsync or Dispose cancels stops every linked operation.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WinMX.Core;

public sealed class WpnSession : IDisposable
{
    private readonly TcpClient client;
    private readonly NetworkStream stream;
    /// <summary>
    /// Shared by the read loop and SendAsync. Frames are encrypted inside the writer lock, so they
    /// are encrypted in the same order they reach the stream.
    /// </summary>
    private readonly WinMxChatCipher cipher;
    /// <summary>
    /// Holds a count of one, so frames from the read loop, the keep-alive loop and callers are
    /// never interleaved on the stream.
    /// </summary>
    private readonly SemaphoreSlim writer = new(1);
    /// <summary>
    /// Cancelled when ListenAsync exits or on Dispose. Almost every send and wait here is linked to
    /// it, so closing the session ends them all.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Replaced as a whole and read with Volatile, because the read loop and upload callbacks on
    /// other threads check it. It is never changed in place here.
    /// </summary>
    private WpnIgnoredUsers ignoredUsers = new();
    /// <summary>
    /// Non-null only while FetchChannelsAsync is running. The read loop adds type 9102 channel
    /// frames to it only during that window.
    /// </summary>
    private ChannelCollection? collection;
    /// <summary>
    /// Set by RenameAsync and cleared by the read loop when the type 1120 reply arrives, or by
    /// RenameAsync itself on failure or timeout.
    /// </summary>
    private RenameRequest? pendingRename;
    /// <summary>
    /// At most one download per session. It is swapped with Interlocked and read with Volatile by
    /// both the read loop and the upload listener.
    /// </summary>
    private DownloadRequest? pendingDownload;
    private readonly TransferRateLimit downloadRate = new();
    private WpnUpload? uploads;
    private Action<string>? uploadDiagnostic;
    public WpnRecipient Identity { get; private set; }
    public int PrimaryTcpPort { get; }
    public bool UploadsEnabled => uploads is not null;
    public int ActiveUploadCount => uploads?.ActiveCount ?? 0;
    public event Action<string, WpnRecipient>? IdentityChanged;
    public event Action<WpnPrivateMessage>? PrivateMessage;
    public void SetIgnoredUsers(WpnIgnoredUsers users) => Volatile.Write(ref ignoredUsers, users);
    public event Action<WpnRecipient, string>? DeliveryNotice;
    public event Action<WpnLookup>? LookupReply;
    public event Action<WpnSearchResult>? SearchResult;
    private int nextSearchId;
    /// <summary>
    /// PrimaryTcpPort is the remote port of the connected socket, or 0 when the endpoint is not an
    /// IPEndPoint.
    /// </summary>
    internal WpnSession(TcpClient client, WinMxChatCipher cipher, WpnRecipient identity)
    {
        this.client = client; stream = client.GetStream(); this.cipher = cipher; Identity = identity;
        PrimaryTcpPort = (client.Client.RemoteEndPoint as IPEndPoint)?.Port ?? 0;
    }
    public const int MaximumUploadSlots = 16;
    /// <summary>
    /// Validates the nickname, fetches peers from the cache, and builds the optional uploader
    /// before any connection exists, so the same uploader serves whichever peer succeeds.
    /// </summary>
    public static async Task<WpnSession> ConnectAsync(string cache, int port, string nickname,
        ConnectionType speed, Action<string> status, CancellationToken token,
        Action<string>? diagnostic = null,
        ushort uploadPort = 0,
        Action<WpnUploadStatus>? uploadStatus = null, int uploadSlots = 1,
        bool allowReverseUploads = false)
    {
        if (string.IsNullOrWhiteSpace(nickname) || nickname.Length > 80 ||
            nickname.Any(c => c is < ' ' or > '~'))
            throw new ArgumentException("Enter a nickname of up to 80 printable ASCII characters.");

        status("Finding primary peers through the cache…");
        var peers = await PeerCacheClient.FetchAsync(cache, port, token);
        string fullName = ChatUsername.ForLogin(nickname);
        // Drops the last six characters of the login name, and only this base is sent at login.
        // The identity returned by the login becomes the session's Identity.
        string baseName = fullName[..^6];
        // An uploader exists when there is a listening port or reverse uploads are allowed. The
        // final argument is true only when a real port was given.
        var uploader = uploadPort == 0 && !allowReverseUploads
            ? null : new WpnUpload(uploadPort, diagnostic, uploadStatus, uploadSlots,
                uploadPort != 0);
        try
        {
            var session = await TrySecondaryPeersAsync(peers, async (peer, attemptToken) =>
            {
                // Each attempt uses its own IPv4 client, which is disposed on any failure so no
                // socket survives a failed attempt.
                var client = new TcpClient(AddressFamily.InterNetwork);
                try
                {
                    await client.ConnectAsync(peer.TcpEndpoint, attemptToken);
                    client.Client.SetSocketOption(SocketOptionLevel.Socket,
                        SocketOptionName.KeepAlive, true);
                    var (cipher, identity) = await WpnChannelBrowser.LoginWithIdentityAsync(
                        client.GetStream(), baseName, speed, attemptToken, uploadPort);
                    uint address = BinaryPrimitives.ReadUInt32LittleEndian(
                        peer.TcpEndpoint.Address.GetAddressBytes());
                    return new WpnSession(client, cipher,
                        new WpnRecipient(identity, address, peer.UdpPort));
                }
                catch
                {
                    client.Dispose();
                    throw;
                }
            }, status, token, diagnostic);
            // The uploader is attached only after a session exists. Its callbacks close over that
            // session and read its fields with Volatile, so they see ignore lists and downloads
            // set later from other threads.
            session.uploads = uploader;
            if (uploader is not null)
            {
                uploader.IsIgnored = name => Volatile.Read(ref session.ignoredUsers).Contains(name);
                // True only while ReceiveReverseDownloadAsync has installed a handler. When no
                // handler is installed, ReceiveReverseDownload returns a completed task and does
                // nothing.
                uploader.ExpectsReverseDownload = () => Volatile.Read(ref session.pendingDownload)?.ReverseTransfer is not null;
                uploader.ReceiveReverseDownload = (stream, address, name, path, size) =>
                    Volatile.Read(ref session.pendingDownload)?.ReverseTransfer?.Invoke(
                        stream, address, name, path, size) ?? Task.CompletedTask;
            }
            session.uploadDiagnostic = diagnostic;
            return session;
        }
        catch
        {
            // If no peer succeeded, the session never took ownership of the uploader, so it is
            // disposed here.
            uploader?.Dispose();
            throw;
        }
    }
    /// <summary>
    /// Tries peers one after another and returns the first result. Listed network and protocol
    /// errors move on to the next peer; any other exception, or cancellation of the caller's token,
    /// stops the search at once.
    /// </summary>
    internal static async Task<T> TrySecondaryPeersAsync<T>(
        IReadOnlyList<PrimaryPeer> peers,
        Func<PrimaryPeer, CancellationToken, Task<T>> connect,
        Action<string> status, CancellationToken token,
        Action<string>? diagnostic = null)
    {
        // Peers advertising free secondary slots come first, and cache order is kept within each
        // group. For example, A(0), B(2), C(0) is tried as B, A, C.
        IReadOnlyList<PrimaryPeer> ordered = [
            .. peers.Where(p => p.FreeSecondarySlots > 0),
            .. peers.Where(p => p.FreeSecondarySlots == 0)
        ];
        int attempted = 0;
        var failures = new List<string>();
        foreach (var peer in ordered)
        {
            token.ThrowIfCancellationRequested();
            status($"Trying {peer.TcpEndpoint}…");
            var started = Stopwatch.GetTimestamp();
            // A per-attempt token that is cancelled on failure, so any work still tied to a failed
            // attempt stops.
            using var attemptCancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
            var attemptToken = attemptCancellation.Token;
            attempted++;
            try
            {
                var session = await connect(peer, attemptToken);
                Trace.WriteLine($"Connected to {peer.TcpEndpoint} " +
                    $"(advertised free Secondary slots: {peer.FreeSecondarySlots})");
                return session;
            }
            catch (Exception error) when (!token.IsCancellationRequested &&
                (error is SocketException or IOException or TimeoutException or
                 OperationCanceledException or InvalidDataException))
            {
                attemptCancellation.Cancel();
                double seconds = Stopwatch.GetElapsedTime(started).TotalSeconds;
                Trace.WriteLine($"Peer {peer.TcpEndpoint} failed after " +
                    $"{seconds:0.000}s: {error.Message}");
                failures.Add(error is TimeoutException or OperationCanceledException
                    ? $"{peer.TcpEndpoint} timed out"
                    : DescribeAttemptFailure(error));
                if (diagnostic is not null)
                    foreach (var line in PeerCacheClient.DiagnoseConnectionFailure(error))
                        diagnostic($"Peer {peer.TcpEndpoint}: {line}");
            }
        }
        // Lists at most three failures. For example, five failures read "3 of 5 attempts failed:
        // a; b; c". With no peers at all, attempted is 0 and the text says no records were
        // returned.
        string summary = failures.Count == 0 ? "no peer records were returned" :
            $"{Math.Min(failures.Count, 3)} of {failures.Count} attempts failed: " +
            string.Join("; ", failures.Take(3));
        throw new InvalidOperationException(
            $"Could not connect to any of the {attempted} peers the cache offered ({summary}).");
    }
    /// <summary>
    /// EndOfStreamException only reaches its own arm because it is not one of the earlier types. It
    /// also counts as an IOException in the retry filter above.
    /// </summary>
    internal static string DescribeAttemptFailure(Exception error) => error switch
    {
        SocketException socket => socket.SocketErrorCode.ToString(),
        TimeoutException or OperationCanceledException => "timed out",
        InvalidDataException => "unexpected protocol response",
        EndOfStreamException => "peer closed the connection",
        _ => error.GetType().Name
    };
    /// <summary>
    /// The single reader for the connection. It runs until the lifetime token is cancelled or a
    /// read or send throws, and it starts the keep-alive loop alongside itself.
    /// </summary>
    public async Task ListenAsync()
    {
        var token = lifetime.Token;
        using var keepAlive = new PeriodicTimer(TimeSpan.FromMinutes(1));
        var keepAliveTask = KeepAliveAsync(keepAlive, token);
        try
        {
            while (!token.IsCancellationRequested)
            {
            var (type, body) = await WpnChannelBrowser.ReadFrameAsync(stream, cipher, token);
            switch (type)
            {
                // Channel entries are kept only while a fetch is running, up to 5,000 names, and a
                // repeated name overwrites the earlier one. Refreshing LastResult extends the
                // fetch's quiet window.
                case 9102:
                    var current = collection;
                    if (current is not null && WpnChannelBrowser.DecodeChannel(body) is { } channel)
                    {
                        if (current.Rooms.Count < 5_000) current.Rooms[channel.Name] = channel;
                        current.LastResult = Stopwatch.GetTimestamp();
                    }
                    break;
                // Messages from ignored senders are dropped without an acknowledgement. Other
                // messages are raised and then acknowledged. Handlers run on the read loop, so a
                // slow handler delays every later frame.
                case 5110:
                    if (DecodePrivateMessage(body) is { } message &&
                        !Volatile.Read(ref ignoredUsers).Contains(message.Sender.Name))
                    {
                        PrivateMessage?.Invoke(message);
                        await SendAsync(BuildAcknowledgement(message), token);
                    }
                    break;
                case 5101:
                    if (DecodeDelivery(body) is { } delivery)
                        DeliveryNotice?.Invoke(delivery.Recipient, delivery.Text);
                    break;
                // Handled only while a rename is pending and the body is exactly two bytes. The
                // number is zero-padded to five digits: base "bob" with id 42 becomes "bob_00042".
                // The pending rename is cleared before the waiter is released.
                case 1120 when pendingRename is { } rename && body.Length == 2:
                    ushort id = BinaryPrimitives.ReadUInt16LittleEndian(body);
                    Identity = Identity with { Name =
                        FormattableString.Invariant($"{rename.BaseName}_{id:00000}") };
                    await SendAsync(BuildIdentityUpdate(Identity.Name), token);
                    pendingRename = null;
                    IdentityChanged?.Invoke(rename.ScreenName, Identity);
                    rename.Confirmed.TrySetResult();
                    break;
                // Confirm returns the reply frame, or null when the request cannot be served, in
                // which case nothing is sent.
                case 8120:
                    uploadDiagnostic?.Invoke("Upstream primary relayed an upload request.");
                    byte[]? confirmation = uploads?.Confirm(body);
                    if (confirmation is not null)
                    {
                        await SendAsync(confirmation, token);
                        uploadDiagnostic?.Invoke("Upload confirmation sent to the upstream primary.");
                    }
                    else
                        uploadDiagnostic?.Invoke("Upload request not confirmed. " +
                            "Upload listener, published file, or slot unavailable.");
                    break;
                case 8150:
                    uploads?.StartReverseUpload(body, Identity.Name);
                    break;
                // Ignored unless a download is waiting. TrySetResult keeps the first parsed
                // endpoint, so duplicate replies have no effect. A port of 0 sends DownloadAsync
                // down the reverse-transfer path.
                case 8130 when Volatile.Read(ref pendingDownload) is { } download:
                    IPEndPoint? parsed =
                        WpnDownload.ReadEndpoint(body, Identity.Name, download.File, true);
                    if (parsed is not null)
                        download.Endpoint.TrySetResult(parsed);
                    break;
                case 6010:
                    if (WpnSearch.Decode(body) is { } result)
                        SearchResult?.Invoke(result);
                    break;
                // These decimal types are the same values as the hexadecimal cases in
                // DecodeLookup: 5002 is 0x138a, 5003 is 0x138b, 7100 is 0x1bbc, 7110 is 0x1bc6 and
                // 7120 is 0x1bd0.
                case 5002 or 5003 or 7100 or 7110 or 7120:
                    if (DecodeLookup(type, body) is { } reply)
                        LookupReply?.Invoke(reply);
                    break;
            }
            }
        }
        finally
        {
            // Cancelling lifetime stops the keep-alive loop and every linked operation, and a
            // rename still waiting is cancelled. Only the keep-alive cancellation caused by this
            // shutdown is swallowed.
            lifetime.Cancel();
            pendingRename?.Confirmed.TrySetCanceled();
            try { await keepAliveTask; }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        }
    }
    public Task SearchAsync(uint id, string query, WpnSearchMode mode)
        => SendAsync(WpnSearch.Request(id, query, mode), lifetime.Token);
    public Task StopSearchAsync(uint id) => SendAsync(WpnSearch.Stop(id), lifetime.Token);
    public bool IsClosed => lifetime.IsCancellationRequested;
    /// <summary>
    /// The first id is 1. The cast wraps the counter into the unsigned range once the int
    /// overflows.
    /// </summary>
    public uint NewSearchId() => (uint)Interlocked.Increment(ref nextSearchId);
    /// <summary>
    /// Sends an "any" search for the file and collects up to four alternate sources from new
    /// recipients. It returns when four arrive, after ten seconds, or throws if the caller or the
    /// session is cancelled.
    /// </summary>
    public async Task<IReadOnlyList<WpnLookup>> FindAlternateSourcesAsync(
        WpnLookup file, IReadOnlyCollection<WpnRecipient> attempted,
        CancellationToken token = default)
    {
        string? query = WpnSearch.RecoveryQuery(file);
        if (query is null) return [];
        uint id = NewSearchId();
        using var deadlineSource = CancellationTokenSource
            .CreateLinkedTokenSource(token, lifetime.Token);
        // Seeding this set with the sources already tried and this session's own identity means
        // those recipients, and any second result from the same recipient, are never returned.
        var seen = new HashSet<WpnRecipient>(attempted) { Identity };
        var matches = new List<WpnLookup>();
        var found = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var gate = new object();
        // Runs on the read-loop thread, so the list is guarded by gate. The fourth accepted match
        // completes the wait early.
        void HandleResult(WpnSearchResult result)
        {
            if (result.SearchId != id || !WpnSearch.IsAlternate(file, result.File)) return;
            lock (gate)
            {
                if (matches.Count >= 4 ||
                    !seen.Add(result.File.Recipient)) return;
                matches.Add(result.File);
                if (matches.Count == 4)
                    found.TrySetResult();
            }
        }
        SearchResult += HandleResult;
        bool searchSent = false;
        // The error is held so the search can be unsubscribed and stopped in finally first. It is
        // then rethrown with its original stack trace.
        object? completionError = null;
        try
        {
            deadlineSource.Token.ThrowIfCancellationRequested();
            await SearchAsync(id, query, WpnSearchMode.Any);
            searchSent = true;
            // WhenAny does not throw when the delay is cancelled, so the next line turns that
            // cancellation into an exception.
            await Task.WhenAny(found.Task, Task.Delay(
                TimeSpan.FromSeconds(10), deadlineSource.Token));
            deadlineSource.Token.ThrowIfCancellationRequested();
        }
        catch (Exception error) { completionError = error; }
        finally
        {
            SearchResult -= HandleResult;
            // A stop frame is sent only for a search that actually went out on a live session.
            // Network and cancellation errors from it are ignored.
            if (searchSent && !lifetime.IsCancellationRequested)
            {
                try { await StopSearchAsync(id); }
                catch (Exception error) when (error is IOException or SocketException or
                    ObjectDisposedException or OperationCanceledException) { }
            }
        }
        if (completionError is not null)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo
                .Capture((Exception)completionError).Throw();
        lock (gate) return [.. matches];
    }
    /// <summary>
    /// Only one rename may be outstanding. It waits up to twelve seconds for the read loop to
    /// handle the type 1120 reply, which sets the new Identity.
    /// </summary>
    public async Task RenameAsync(string screenName, ConnectionType speed)
    {
        if (string.IsNullOrWhiteSpace(screenName) || screenName.Length > 80 ||
            screenName.Any(c => c is < ' ' or > '~'))
            throw new ArgumentException("Enter a screen name of up to 80 printable ASCII characters.");
        if (pendingRename is not null)
            throw new InvalidOperationException("The primary has not answered the previous name change.");
        string fullName = ChatUsername.ForLogin(screenName);
        var request = new RenameRequest(screenName, fullName[..^6]);
        pendingRename = request;
        try { await SendAsync(BuildRenameRequest(request.BaseName, speed, Identity.Name,
                  uploads?.Port ?? 0), lifetime.Token);
              await request.Confirmed.Task.WaitAsync(TimeSpan.FromSeconds(12), lifetime.Token); }
        catch { if (ReferenceEquals(pendingRename, request)) pendingRename = null; throw; }
    }
    /// <summary>
    /// Concatenates a login frame and an identity-update frame for the current name into one
    /// buffer, so both go out in a single write and a single encryption pass.
    /// </summary>
    internal static byte[] BuildRenameRequest(string baseName, ConnectionType speed, string currentName,
        ushort uploadPort = 0, Action<WpnUploadStatus>? uploadStatus = null, int uploadSlots = 1)
    {
        byte[] login = WpnChannelBrowser.BuildLogin(baseName, speed, uploadPort);
        byte[] identity = BuildIdentityUpdate(currentName);
        var result = new byte[login.Length + identity.Length];
        int offset = 0;
        login.CopyTo(result.AsSpan(offset)); offset += login.Length;
        identity.CopyTo(result.AsSpan(offset)); offset += identity.Length;
        return result;
    }
    /// <summary>
    /// The name is sent as ASCII followed by a NUL terminator.
    /// </summary>
    private static byte[] BuildIdentityUpdate(string identity) =>
        ChatPacket.Frame(0x038d, Encoding.ASCII.GetBytes(identity + "\0"));
    /// <summary>
    /// Sends the list request, then polls every 150 ms. It stops at 5,000 rooms, after 12 quiet
    /// seconds with no rooms, after 4 quiet seconds since the last room, or at 25 seconds overall.
    /// For example, if rooms arrive from 3 s to 7 s, it stops near 11 s.
    /// </summary>
    public async Task<IReadOnlyList<WpnChannel>> FetchChannelsAsync(CancellationToken cancellationToken)
    {
        if (collection is not null) throw new InvalidOperationException("A channel request is already running.");
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lifetime.Token);
        stop.CancelAfter(TimeSpan.FromSeconds(25));
        var current = new ChannelCollection(); collection = current;
        try
        {
            await SendAsync(ChatPacket.Frame(0x238d, new byte[4]), stop.Token);
            while (current.Rooms.Count < 5_000 && Stopwatch.GetElapsedTime(current.LastResult) <
                TimeSpan.FromSeconds(current.Rooms.Count == 0 ? 12 : 4))
                await Task.Delay(150, stop.Token);
        }
        catch (OperationCanceledException) when (!lifetime.IsCancellationRequested && !cancellationToken.IsCancellationRequested) { }
        finally { collection = null; }
        return current.Rooms.Values.OrderBy(room => room.Name, StringComparer.OrdinalIgnoreCase).ToArray();
    }
    /// <summary>
    /// A browse sends two frames, 0x1b5a and then 0x1b59. A plain lookup sends only 0x1389.
    /// </summary>
    public async Task RequestLookupAsync(WpnRecipient recipient, bool browse)
    {
        // Names must fit Latin-1 without NUL characters, because the fields are NUL-separated
        // Latin-1 strings.
        if (recipient.PrimaryAddress == 0 || recipient.PrimaryPort == 0 ||
            string.IsNullOrWhiteSpace(recipient.Name) || recipient.Name.Length > 255 ||
            recipient.Name.Any(c => c is (char)0 or > (char)0xff))
            throw new ArgumentException("This user has no usable network handle.");
        if (browse)
            await SendAsync(BuildLookupRequest(0x1b5a, recipient), lifetime.Token);
        await SendAsync(BuildLookupRequest(browse ? (ushort)0x1b59 : (ushort)0x1389,
            recipient), lifetime.Token);
    }
    internal static byte[] BuildLookupRequest(ushort type, WpnRecipient recipient) =>
        ChatPacket.Frame(type, Encoding.Latin1.GetBytes(recipient.Handle + "\0" + recipient.Name + "\0"));
    /// <summary>
    /// The name comes before the handle on the wire, while TryParse takes the handle first.
    /// </summary>
    internal static bool ReadLookupRecipient(
        ref ReadOnlySpan<byte> fields, out WpnRecipient recipient)
    {
        recipient = null!;
        return ReadString(ref fields, out string name) &&
            ReadString(ref fields, out string handle) &&
            WpnRecipient.TryParse(handle, name, out recipient);
    }
    internal static WpnLookup? DecodeLookup(ushort type, ReadOnlySpan<byte> fields)
    {
        if (!ReadLookupRecipient(ref fields, out var recipient)) return null;
        switch (type)
        {
            // Needs 13 bytes: a u16 speed at offset 0, u32 seconds online at offset 2 and u16 file
            // count at offset 6. Bytes 8 to 11 are skipped, and the details string starts at
            // offset 12. For example, 3725 seconds is shown as 1:02:05.
            case 0x138a:
                if (fields.Length < 13) return null;
                var speed = (ConnectionType)BinaryPrimitives.ReadUInt16LittleEndian(fields);
                var online = TimeSpan.FromSeconds(
                    BinaryPrimitives.ReadUInt32LittleEndian(fields[2..]));
                var files = BinaryPrimitives.ReadUInt16LittleEndian(fields[6..]);
                fields = fields[12..];
                if (!ReadString(ref fields, out var details)) return null;
                return new WpnLookup(recipient, type,
                    $"Connection: {speed}{Environment.NewLine}" +
                    $"Online: {online:g}{Environment.NewLine}" +
                    $"Shared files: {files}{Environment.NewLine}{details}");
            // After the list string, at least 24 bytes must remain. The first 20 become a
            // 40-character hex string and the u32 at offset 20 is the number. SameDownload
            // compares these two values.
            case 0x1bbc:
                if (!ReadString(ref fields, out var list) || fields.Length < 24)
                    return null;
                return new WpnLookup(recipient, type, list,
                    BinaryPrimitives.ReadUInt32LittleEndian(fields[20..]),
                    Convert.ToHexString(fields[..20]));
            case 0x138b: case 0x1bc6: case 0x1bd0:
                return new WpnLookup(recipient, type, "");
            default: return null;
        }
    }
    /// <summary>
    /// Text is limited to 500 characters between space and U+00FF, so each character encodes as one
    /// Latin-1 byte and the NUL separators stay unambiguous.
    /// </summary>
    public Task SendPrivateAsync(WpnRecipient recipient, string text)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        if (recipient.PrimaryAddress == 0 || recipient.PrimaryPort == 0 ||
            string.IsNullOrWhiteSpace(recipient.Name) || recipient.Name.Length > 255 ||
            recipient.Name.Any(c => c is (char)0 or > (char)0xff))
            throw new ArgumentException("A full network username and valid primary address and port are required.");
        if (text.Length > 500 || text.Any(c => c is < ' ' or > '\u00ff'))
            throw new ArgumentException("Enter up to 500 characters supported by the legacy chat encoding.");
        return SendAsync(BuildPrivate(recipient, text), lifetime.Token);
    }
    internal static byte[] BuildPrivate(WpnRecipient recipient, string text) =>
        ChatPacket.Frame(0x13ec, Encoding.Latin1.GetBytes(recipient.Handle + "\0" + recipient.Name + "\0" + text + "\0"));
    /// <summary>
    /// The first 12 bytes are a message id that the acknowledgement echoes back, followed by
    /// recipient, handle and text strings. The minimum of 15 is those 12 bytes plus three
    /// terminators.
    /// </summary>
    internal static WpnPrivateMessage? DecodePrivateMessage(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < 15) return null;
        var rest = bytes[12..];
        return ReadString(ref rest, out var recipient) && ReadString(ref rest, out var handle) &&
            ReadString(ref rest, out var text) && WpnRecipient.TryParse(handle, recipient, out var sender)
            ? new WpnPrivateMessage(sender, text, bytes[..12].ToArray(), recipient) : null;
    }
    /// <summary>
    /// Echoes the handle and sender name as the message carried them, then the 12-byte id and a
    /// NUL-terminated "SENT".
    /// </summary>
    internal static byte[] BuildAcknowledgement(WpnPrivateMessage message)
    {
        byte[] recipient = Encoding.Latin1.GetBytes(message.WireHandle + "\0" + message.Sender.Name + "\0");
        return ChatPacket.Frame(0x144f,
            [.. recipient, .. message.MessageId, .. "SENT\0"u8]);
    }
    private static (WpnRecipient Recipient, string Text)? DecodeDelivery(ReadOnlySpan<byte> fields)
    {
        if (!ReadString(ref fields, out var recipient) || !ReadString(ref fields, out var handle) || !WpnRecipient.TryParse(handle, recipient, out var parsed)) return null;
        return ReadString(ref fields, out var text) ? (parsed, text) : null;
    }
    /// <summary>
    /// When no terminator is found, it returns false with an empty value and leaves the span
    /// unchanged. Otherwise it advances past the NUL.
    /// </summary>
    private static bool ReadString(ref ReadOnlySpan<byte> fields, out string value)
    {
        int end = fields.IndexOf((byte)0); value = end < 0 ? "" : Encoding.Latin1.GetString(fields[..end]);
        if (end < 0) return false;
        fields = fields[(end + 1)..]; return true;
    }
    /// <summary>
    /// Sends a queue-status frame at once when uploads exist, then once a minute. A send that takes
    /// over eight seconds disposes the client, which also makes the read loop fail.
    /// </summary>
    private async Task KeepAliveAsync(PeriodicTimer timer, CancellationToken token)
    {
        bool sendImmediately = uploads is not null;
        while (sendImmediately || await timer.WaitForNextTickAsync(token))
        {
            sendImmediately = false;
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(TimeSpan.FromSeconds(8));
            var slots = uploads?.GetSlotCounts() ?? (1, 1);
            try { await SendAsync(WpnChannelBrowser.BuildQueueStatus(slots.Item1, slots.Item2), timeout.Token); }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                client.Dispose();
                throw new TimeoutException("The primary connection stopped accepting keep-alive traffic.");
            }
        }
    }
    /// <summary>
    /// The read loop completes Endpoint on a type 8130 reply. ReverseTransfer is volatile because
    /// the download sets it and the upload listener invokes it on another thread.
    /// </summary>
    private sealed record DownloadRequest(WpnLookup File)
    {
        public volatile Func<Stream, IPAddress, string, string, uint?, Task>? ReverseTransfer;
        public TaskCompletionSource<IPEndPoint> Endpoint { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
    private sealed class DownloadRetryLimitException(Exception cause) : IOException(
        "The source stopped responding. The incomplete download is saved when a file identifier is available.", cause);
    public static uint GetPartialDownloadBytes(WpnLookup file, string destination) =>
        WpnDownload.PartialBytes(file, destination);
    /// <summary>
    /// Both entries must be file results with the same number. They match if they are equal
    /// records, or if the first has a 40-digit hex hash with a non-zero digit in its first 32 and
    /// WpnSearch treats them as alternates.
    /// </summary>
    public static bool SameDownload(WpnLookup first, WpnLookup second) =>
        first.Type == 0x1bbc && second.Type == 0x1bbc && first.Number == second.Number &&
        (first == second || first.FileHash is { Length: 40 } hash &&
        hash.All(Uri.IsHexDigit) && hash.AsSpan(0, 32).IndexOfAnyExcept('0') >= 0 &&
        WpnSearch.IsAlternate(first, second));
    /// <summary>
    /// Only one download may be pending per session. Each attempt requests the file, waits up to 30
    /// seconds for the endpoint, then receives directly, or through a reverse connection when the
    /// port is 0.
    /// </summary>
    public async Task DownloadAsync(WpnLookup file, string destination,
        CancellationToken token = default, IProgress<uint>? progress = null,
        IProgress<TimeSpan>? retrying = null, int maxRetries = 3)
    {
        ArgumentNullException.ThrowIfNull(file);
        ArgumentOutOfRangeException.ThrowIfNegative(maxRetries);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(maxRetries, 3);
        if (file.Type != 0x1bbc) throw new ArgumentException("Choose a file from the browse results.", nameof(file));
        if (File.Exists(destination)) throw new IOException("Choose a filename that does not already exist.");
        var request = new DownloadRequest(file);
        if (Interlocked.CompareExchange(ref pendingDownload, request, null) is not null)
            throw new InvalidOperationException("Another download is already running on this connection.");
        using var transfer = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token);
        try {
        int retry = 0;
        // Retryable errors wait 2 << retry seconds: 2, 4 and 8 s for retries 0, 1 and 2. With
        // maxRetries 3 that allows four attempts, and the fourth failure throws
        // DownloadRetryLimitException. If the transfer is cancelled, the filter fails and the
        // error propagates unchanged.
        while (true) { try {
        using var negotiation = CancellationTokenSource.CreateLinkedTokenSource(transfer.Token);
        negotiation.CancelAfter(TimeSpan.FromSeconds(30));
        await SendAsync(WpnDownload.BuildRequest(file), negotiation.Token);
        var endpoint = await request.Endpoint.Task.WaitAsync(negotiation.Token);
        if (endpoint.Port == 0)
        {
            await ReceiveReverseDownloadAsync(request, endpoint.Address, destination,
                transfer.Token, progress);
            return;
        }
        await WpnDownload.ReceiveAsync(endpoint, Identity.Name, file,
            destination, transfer.Token, progress, downloadRate); return;
        } catch (Exception error) when (!transfer.IsCancellationRequested &&
            IsRetryableDownloadError(error)) {
        if (retry == maxRetries)
            throw new DownloadRetryLimitException(error);
        TimeSpan delay = TimeSpan.FromSeconds(2 << retry);
        retrying?.Report(delay);
        await Task.Delay(delay, transfer.Token);
        // Each retry gets a fresh request, because the previous Endpoint may already hold an
        // endpoint.
        request = new(file);
        Interlocked.Exchange(ref pendingDownload, request);
        } retry++; }}
        finally { Interlocked.CompareExchange(ref pendingDownload, null, request); }
    }
    /// <summary>
    /// Requires a listening port and a partial-file path. It installs a handler that the upload
    /// listener calls for each incoming reverse connection, then sends the request.
    /// </summary>
    private async Task ReceiveReverseDownloadAsync(
        DownloadRequest request, IPAddress source, string destination,
        CancellationToken token, IProgress<uint>? progress)
    {
        if (uploads is not { Port: not 0 })
            throw new InvalidOperationException("This source needs an incoming connection. " +
                "Enable the Secondary TCP listener and reconnect.");
        if (WpnDownload.PartialPath(request.File, destination) is null)
            throw new InvalidDataException("The source did not advertise a file identifier " +
                "for a reverse transfer.");
        using var reverse = CancellationTokenSource.CreateLinkedTokenSource(token);
        var reverseToken = reverse.Token;
        using var arrivalDeadline = CancellationTokenSource.CreateLinkedTokenSource(reverseToken);
        arrivalDeadline.CancelAfter(TimeSpan.FromSeconds(30));
        var arrived = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var completed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        int claimed = 0;
        // Only the first connection that matches the file, source and size is claimed. Later ones,
        // or any arriving after cancellation, return without reading.
        request.ReverseTransfer = async (stream, address, name, path, size) =>
        {
            if (reverseToken.IsCancellationRequested || !WpnDownload.MatchesReverse(
                request.File, source, address, name, path, size) ||
                Interlocked.CompareExchange(ref claimed, 1, 0) != 0) return;
            arrived.TrySetResult();
            try
            {
                await WpnDownload.ReceiveReverseAsync(stream, request.File, destination,
                    reverseToken, progress, downloadRate);
                completed.TrySetResult();
            }
            catch (OperationCanceledException) when (reverseToken.IsCancellationRequested)
                { completed.TrySetCanceled(reverseToken); }
            catch (Exception error) when (error is
                IOException or SocketException or InvalidDataException or
                UnauthorizedAccessException or OperationCanceledException or ArgumentException)
            { completed.TrySetException(error); }
        };
        try
        {
            uploadDiagnostic?.Invoke("Requesting a reverse transfer from a source " +
                "with no incoming TCP port.");
            await SendAsync(WpnDownload.BuildReverseRequest(request.File), arrivalDeadline.Token);
            // The source has 30 seconds to connect. After that, the transfer itself is bound only
            // by the caller's token.
            await arrived.Task.WaitAsync(arrivalDeadline.Token);
            await completed.Task.WaitAsync(token);
            uploadDiagnostic?.Invoke("Reverse transfer completed.");
        }
        finally
        {
            // Removing the handler and cancelling reverse stops a transfer still in progress when
            // the caller gives up or the wait fails.
            request.ReverseTransfer = null;
            reverse.Cancel();
        }
    }
    public static bool IsDownloadRetryLimit(Exception error) => error is DownloadRetryLimitException;
    /// <summary>
    /// Also retries an IOException that wraps a SocketException, which is how stream reads can
    /// surface socket failures.
    /// </summary>
    internal static bool IsRetryableDownloadError(Exception error) => error is OperationCanceledException
        or TimeoutException or EndOfStreamException or SocketException ||
        error is IOException { InnerException: SocketException };
    public void SetTransferLimits(int downloadBytesPerSecond, int uploadBytesPerSecond)
    {
        downloadRate.BytesPerSecond = downloadBytesPerSecond;
        uploads?.SetRateLimit(uploadBytesPerSecond);
    }
    public void SetUploadSlots(int slots) => uploads?.SetSlotLimit(slots);
    public void RestrictUploadsTo(IReadOnlyList<SharedFile> files) =>
        uploads?.RestrictFiles(files);
    /// <summary>
    /// A one-shot flag, so each connection publishes a file list at most once.
    /// </summary>
    private int sharePublicationStarted;
    private int publishedFileCount;
    public uint PublishedFileCount => (uint)Volatile.Read(ref publishedFileCount);
    public async Task<(int Published, int Skipped)> PublishSharedFilesAsync(IReadOnlyList<SharedFile> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        if (Interlocked.Exchange(ref sharePublicationStarted, 1) != 0)
            throw new InvalidOperationException("A file list was already sent on this " +
                "Secondary connection. Disconnect and reconnect before publishing a new list.");
        // Scans on the thread pool. The uploader receives the entries before any frame is sent,
        // and each frame gets eight seconds plus a 100 ms gap. Skipped counts the input files that
        // produced no entry.
        var entries = await Task.Run(() => WpnShareCatalog.Scan(files, lifetime.Token), lifetime.Token);
        uploads?.SetFiles(entries);
        foreach (byte[] frame in WpnSharedFiles.BuildFrames(entries))
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            deadline.CancelAfter(TimeSpan.FromSeconds(8));
            await SendAsync(frame, deadline.Token);
            await Task.Delay(100, lifetime.Token);
        }
        Volatile.Write(ref publishedFileCount, entries.Count);
        return (entries.Count, files.Count - entries.Count);
    }
    /// <summary>
    /// Waiting for the lock is outside the try, so cancellation while queued leaves the connection
    /// open. Any failure after the lock is taken, including cancellation, disposes the client.
    /// </summary>
    private async Task SendAsync(byte[] frame, CancellationToken token)
    {
        await writer.WaitAsync(token);
        try { token.ThrowIfCancellationRequested(); cipher.Encrypt(frame); await stream.WriteAsync(frame, token); }
        catch { client.Dispose(); throw; }
        finally { writer.Release(); }
    }
    public void Dispose() { lifetime.Cancel(); uploads?.Dispose(); client.Dispose(); }
    /// <summary>
    /// LastResult starts when the fetch begins, so the quiet window counts from the request.
    /// </summary>
    private sealed class ChannelCollection { public Dictionary<string, WpnChannel> Rooms { get; } = new(StringComparer.Ordinal); public long LastResult { get; set; } = Stopwatch.GetTimestamp(); }
    /// <summary>
    /// Confirmed is completed by the read loop and cancelled when ListenAsync ends.
    /// </summary>
    private sealed record RenameRequest(string ScreenName, string BaseName)
    {
        public TaskCompletionSource Confirmed { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
