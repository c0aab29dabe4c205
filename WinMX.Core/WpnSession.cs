/*
 * Keeps one encrypted TCP connection to an upstream primary peer open and routes everything that
 * goes over it. ConnectAsync gets candidate peers from a cache and signs in through
 * TrySecondaryPeersAsync, which races attempts and disposes any extra winner. It then wires the
 * optional uploader's callbacks to the chosen session. ListenAsync is the only reader: it decodes
 * each frame by type and either raises an event or completes the pending request object that
 * another method installed with Interlocked.CompareExchange. Rename, channel fetch, lookup, search
 * and download calls therefore finish only while ListenAsync is running. Every write goes through
 * SendAsync, which serialises frames so the shared cipher stays in step, and any failed write
 * closes the client, which ends the listen loop.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace WinMX.Core;

/// <summary>
/// Maintains a WPN secondary login: a logged-in session through an upstream primary used for
/// private messages, lookups, searches, channel lists, shared files and transfers.
/// </summary>
public sealed class WpnSession : IDisposable
{
    /// <summary>
    /// Admits one writer at a time, so frames are encrypted and written in the same order and the
    /// byte streams of two frames never interleave.
    /// </summary>
    private readonly SemaphoreSlim writer = new(1);
    private readonly TcpClient client;
    private readonly NetworkStream stream;
    /// <summary>
    /// Shared by ListenAsync, which passes it to ReadFrameAsync, and by SendAsync, which encrypts
    /// outgoing frames with it.
    /// </summary>
    private readonly WinMxChatCipher cipher;
    /// <summary>
    /// Cancelled by Dispose and by ListenAsync when it exits. IsClosed reports it, and every send
    /// and wait in the class links to it.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Set to false once PublishPrimarySharesAsync adopts a host library's uploader, so that
    /// Dispose leaves that uploader alone.
    /// </summary>
    private bool ownsUploads = true;
    /// <summary>
    /// Non-null only while FetchChannelsAsync runs. ListenAsync adds channel rows to it only during
    /// that window.
    /// </summary>
    private ChannelCollection? collection;
    /// <summary>
    /// Installed by RenameAsync and cleared by ListenAsync when the primary assigns the new name.
    /// </summary>
    private RenameRequest? pendingRename;
    /// <summary>
    /// The single download being negotiated. ListenAsync and the uploader callbacks read it from
    /// other threads, so access goes through Volatile or Interlocked.
    /// </summary>
    private DownloadRequest? pendingDownload;
    private WpnUpload? uploads;
    private Action<string>? diagnosticLog;
    /// <summary>
    /// Limits the diagnostic lines about undecodable search replies to 8 for the whole session.
    /// </summary>
    private int undecodedSearchReplies;
    /// <summary>
    /// Always replaced as a whole object, never changed in place, so readers using Volatile.Read
    /// see either the old list or the new one.
    /// </summary>
    private WpnIgnoredUsers ignoredUsers = new();
    private readonly WpnSearchActivity searchActivity = new();
    /// <summary>
    /// Stopwatch timestamp taken at construction. ConnectedFor measures from it.
    /// </summary>
    private readonly long connectedAt = Stopwatch.GetTimestamp();
    private readonly TransferRateLimit downloadRate = new();
    /// <summary>
    /// Lets only one publish or append run at a time, so two callers cannot both see an unpublished
    /// list.
    /// </summary>
    private readonly SemaphoreSlim sharePublication = new(1);
    /// <summary>
    /// Incremented before use, so the first id handed out is 1.
    /// </summary>
    private int nextSearchId;
    public const int MaximumUploadSlots = 16;
    /// <summary>
    /// Null until the first file list is sent. UpdatePublishedSharesAsync treats null as "not yet
    /// published".
    /// </summary>
    private WpnShareEntry[]? publishedShares;
    private int publishedFileCount;
    /// <summary>
    /// Null means lookups may show every published file. Otherwise only files whose local paths are
    /// in the set are shown.
    /// </summary>
    private HashSet<string>? lookupAllowedPaths;
    public WpnRecipient Identity { get; private set; }
    public event Action<string, WpnRecipient>? IdentityChanged;
    public event Action<WpnPrivateMessage>? PrivateMessage;
    /// <summary>
    /// Swaps in a new ignore list. The listen loop and the uploader's IsIgnored callback pick it up
    /// on their next read.
    /// </summary>
    public void SetIgnoredUsers(WpnIgnoredUsers users) =>
        Volatile.Write(ref ignoredUsers, users);
    public event Action<WpnRecipient, string>? DeliveryNotice;
    public event Action<WpnLookup>? LookupReply;
    public event Action<WpnSearchResult>? SearchResult;
    public int PrimaryTcpPort { get; }
    public IPAddress? LocalAddress { get; }
    /// <summary>
    /// Reports 0 when there is no uploader.
    /// </summary>
    public ushort IncomingUploadPort => uploads?.Port ?? 0;
    public DateTimeOffset? LastPublicIncomingTcp => uploads?.LastPublicTcp;
    public bool UploadsEnabled => uploads is not null;
    public int ActiveUploadCount => uploads?.ActiveCount ?? 0;

    /// <summary>
    /// Used only by ConnectAsync after a successful sign-in. The port is 0 and the address null if
    /// the socket's endpoints are not IP endpoints.
    /// </summary>
    internal WpnSession(TcpClient client, WinMxChatCipher cipher, WpnRecipient identity)
    {
        this.client = client;
        stream = client.GetStream();
        this.cipher = cipher;
        Identity = identity;
        PrimaryTcpPort = (client.Client.RemoteEndPoint as IPEndPoint)?.Port ?? 0;
        LocalAddress = (client.Client.LocalEndPoint as IPEndPoint)?.Address;
    }

    /// <summary>
    /// Checks the nickname, fetches candidate primaries, creates the optional uploader, signs in to
    /// the first peer that accepts, and returns the session with the uploader attached. The caller
    /// must then start ListenAsync.
    /// </summary>
    public static async Task<WpnSession> ConnectAsync(
        string cache,
        int port,
        string nickname,
        ConnectionType speed,
        Action<string> status,
        CancellationToken token,
        Action<string>? diagnostic = null,
        ushort uploadPort = 0,
        Action<WpnUploadStatus>? uploadStatus = null,
        int uploadSlots = 1,
        bool allowReverseUploads = false)
    {
        if (nickname.Length > 80 || !ChatUsername.IsWireName(nickname))
            throw new ArgumentException("Enter a nickname of up to 80 WinMX-compatible characters.");
        status("Finding primary peers through the cache…");
        var candidates = await PeerCacheClient.FetchAsync(cache, port, token).ConfigureAwait(false);
        // Cuts the last six characters from the login form of the name. That is the length of the
        // "_NNNNN" suffix that ListenAsync adds when a name is assigned.
        var baseName = ChatUsername.ForLogin(nickname)[..^6];
        // An uploader exists only if a listening port is given or reverse uploads are allowed. The
        // last argument tells it whether to listen, so reverse-only mode gets an uploader with no
        // listener.
        var uploader = uploadPort != 0 || allowReverseUploads
            ? new WpnUpload(uploadPort, diagnostic, uploadStatus, uploadSlots, uploadPort != 0)
            : null;
        try
        {
            var session = await TrySecondaryPeersAsync(
                candidates,
                async (peer, attemptToken) =>
                {
                    // Each attempt uses its own client, which is disposed if sign-in fails, so
                    // failed candidates leave no sockets open.
                    var client = new TcpClient(AddressFamily.InterNetwork);
                    try
                    {
                        await client.ConnectAsync(peer.TcpEndpoint, attemptToken).ConfigureAwait(false);
                        // TCP keep-alive on top of the one-minute application pings from
                        // KeepAliveAsync.
                        client.Client.SetSocketOption(
                            SocketOptionLevel.Socket,
                            SocketOptionName.KeepAlive,
                            true);
                        var (cipher, name) = await WpnChannelBrowser.LoginWithIdentityAsync(
                            client.GetStream(),
                            baseName,
                            speed,
                            attemptToken,
                            uploadPort).ConfigureAwait(false);
                        var primaryAddress = BinaryPrimitives.ReadUInt32LittleEndian(peer.TcpEndpoint.Address.GetAddressBytes());
                        // LookupSpeed is used later when this session answers whois lookups.
                        return new WpnSession(client, cipher, new WpnRecipient(name, primaryAddress, peer.UdpPort))
                            { LookupSpeed = (ushort)speed };
                    }
                    catch
                    {
                        client.Dispose();
                        throw;
                    }
                },
                status,
                token,
                diagnostic,
                session => session.Dispose()).ConfigureAwait(false);
            // The uploader is attached only after a single session has won. Its callbacks capture
            // that session and read its fields live.
            session.uploads = uploader;
            if (uploader is not null)
            {
                uploader.IsIgnored = name => Volatile.Read(ref session.ignoredUsers).Contains(name);
                // True only while a download is waiting for a reverse connection, meaning
                // ReceiveReverseDownloadAsync has installed a handler.
                uploader.ExpectsReverseDownload =
                    () => Volatile.Read(ref session.pendingDownload)?.ReverseTransfer is not null;
                // Passes an incoming reverse stream to the pending download's handler. If no
                // handler is installed, it completes at once and nothing is received.
                uploader.ReceiveReverseDownload = (stream, address, name, path, size) =>
                    Volatile.Read(ref session.pendingDownload)?.ReverseTransfer?.Invoke(stream, address, name, path, size)
                    ?? Task.CompletedTask;
            }
            // Set only after sign-in, so the session's own diagnostic messages start once it is
            // connected.
            session.diagnosticLog = diagnostic;
            return session;
        }
        catch
        {
            // Any failure, including cancellation or every peer failing, disposes the uploader so
            // its listener does not outlive the failed connect.
            uploader?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Tries every distinct primary endpoint, most free secondary slots first, until one accepts the
    /// secondary sign-in: choosing a single peer can waste a many-second timeout on a busy or full peer.
    /// </summary>
    internal static async Task<T> TrySecondaryPeersAsync<T>(
        IReadOnlyList<PrimaryPeer> peers,
        Func<PrimaryPeer, CancellationToken, Task<T>> connect,
        Action<string> status,
        CancellationToken token,
        Action<string>? diagnostic = null,
        Action<T>? discard = null)
    {
        // Sorting is stable and DistinctBy keeps the first entry for each endpoint. A duplicate
        // endpoint therefore keeps the entry that reports the most free secondary slots.
        var candidates = peers.OrderByDescending(peer => peer.FreeSecondarySlots)
            .DistinctBy(peer => peer.TcpEndpoint).ToArray();
        Exception? lastError = null;

        // Returns the failure in the tuple for the listed network and protocol exceptions. Any
        // other exception faults the task and comes out where it is awaited.
        async Task<(T? Success, Exception? Error)> Attempt(int index, CancellationToken batchToken)
        {
            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(batchToken);
            // Each attempt gets 8 seconds, and also stops when the batch is cancelled.
            attempt.CancelAfter(TimeSpan.FromSeconds(8));
            var peer = candidates[index];
            status($"Secondary sign-in {index + 1}/{candidates.Length}: trying {peer.TcpEndpoint}…");
            try { return ((await connect(peer, attempt.Token).ConfigureAwait(false))!, null); }
            catch (Exception ex) when (ex is SocketException or IOException or InvalidDataException
                or OperationCanceledException)
            {
                // A cancellation that came from the 8-second timer rather than the batch becomes a
                // TimeoutException. That keeps it separate from a batch cancelled because another
                // attempt won or the caller gave up.
                if (ex is OperationCanceledException && !batchToken.IsCancellationRequested)
                    ex = new TimeoutException("The peer did not complete Secondary sign-in within 8 seconds.", ex);
                // Attempts cancelled by their batch are not logged, so losing a race does not show
                // up as a peer failure.
                if (!batchToken.IsCancellationRequested)
                {
                    diagnostic?.Invoke($"Secondary candidate {index + 1}/{candidates.Length} failed: {DescribeAttemptFailure(ex)}.");
                    Trace.WriteLine($"Peer {peer.TcpEndpoint} failed: {ex.Message}");
                    if (diagnostic is not null)
                        foreach (var line in PeerCacheClient.DiagnoseConnectionFailure(ex))
                            diagnostic($"Peer {peer.TcpEndpoint}: {line}");
                }
                return (default, ex);
            }
        }

        // With a discard action, batches hold two candidates. For example, five candidates run as
        // pairs (1,2), (3,4) and then 5 alone. Without a discard action, candidates are tried one
        // by one.
        var step = discard is null ? 1 : 2;
        for (var batchStart = 0; batchStart < candidates.Length; batchStart += step)
        {
            token.ThrowIfCancellationRequested();
            using var batch = CancellationTokenSource.CreateLinkedTokenSource(token);
            var active = new List<Task<(T? Success, Exception? Error)>> { Attempt(batchStart, batch.Token) };
            // The second candidate in a pair starts after 250 ms, or earlier if the first attempt
            // finishes. It is skipped if the first attempt has already succeeded.
            if (step == 2 && batchStart + 1 < candidates.Length)
            {
                using var stagger = CancellationTokenSource.CreateLinkedTokenSource(batch.Token);
                await Task.WhenAny(active[0], Task.Delay(250, stagger.Token)).ConfigureAwait(false);
                // Stops the 250 ms delay timer once it is no longer needed.
                stagger.Cancel();
                if (!token.IsCancellationRequested
                    && (!active[0].IsCompletedSuccessfully || active[0].Result.Error is not null))
                    active.Add(Attempt(batchStart + 1, batch.Token));
            }
            try
            {
                while (active.Count > 0)
                {
                    var finished = await Task.WhenAny(active).ConfigureAwait(false);
                    active.Remove(finished);
                    var (success, error) = await finished.ConfigureAwait(false);
                    if (error is null)
                    {
                        // The first success is returned. If the caller cancelled in the meantime,
                        // the session is discarded and the cancellation is thrown.
                        if (!token.IsCancellationRequested) return success!;
                        discard?.Invoke(success!);
                        token.ThrowIfCancellationRequested();
                    }
                    // A failure is kept as the last error and the loop waits for the other attempt
                    // in the batch, if there is one.
                    lastError = error;
                    token.ThrowIfCancellationRequested();
                }
            }
            finally
            {
                // Cancels the other attempt in the batch, waits for it to finish, and disposes it
                // if it still succeeded. No second connection is left open behind the returned
                // one.
                batch.Cancel();
                foreach (var overlap in active)
                {
                    var overlapResult = await overlap.ConfigureAwait(false);
                    if (overlapResult.Error is null)
                        discard?.Invoke(overlapResult.Success!);
                }
            }
        }
        // If the caller cancelled, cancellation is thrown rather than the "no primary accepted"
        // error.
        token.ThrowIfCancellationRequested();
        var detail = lastError is null ? "" : $" Last response: {lastError.Message}";
        throw new IOException(
            $"No primary accepted the secondary connection after {candidates.Length} distinct peer attempts.{detail}",
            lastError);
    }

    /// <summary>
    /// Describes why a secondary sign-in attempt failed, for diagnostics.
    /// </summary>
    internal static string DescribeAttemptFailure(Exception error) => error switch
    {
        SocketException socket => socket.SocketErrorCode.ToString(),
        TimeoutException or OperationCanceledException => "timed out",
        InvalidDataException => "unexpected protocol response",
        EndOfStreamException => "peer closed the connection",
        IOException { InnerException: SocketException socket } => socket.SocketErrorCode.ToString(),
        _ => error.GetType().Name,
    };

    /// <summary>
    /// Reads and dispatches frames until a read fails or the session is disposed. Event handlers
    /// run on this loop, so a slow handler delays every later frame, including replies that other
    /// methods are waiting for.
    /// </summary>
    public async Task ListenAsync()
    {
        var token = lifetime.Token;
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        // Pings run alongside the reader and are awaited when the loop ends.
        var pings = KeepAliveAsync(timer, token);
        try
        {
            while (!token.IsCancellationRequested)
            {
                var (type, fields) = await WpnChannelBrowser.ReadFrameAsync(stream, cipher, token).ConfigureAwait(false);
                if (type is WpnChannelBrowser.ChannelRow && Volatile.Read(ref collection) is { } target)
                {
                    if (WpnChannelBrowser.DecodeChannel(fields) is { } room)
                    {
                        // Rows beyond 5000 are dropped, but LastResult is still refreshed, so
                        // FetchChannelsAsync sees that rows are still arriving.
                        if (target.Rooms.Count < 5000)
                        {
                            // Progress is reported only for new rooms or rooms whose record
                            // changed, so a repeated row does not report twice.
                            var changed = !target.Rooms.TryGetValue(room.Name, out var previous) || previous != room;
                            target.Rooms[room.Name] = room;
                            if (changed) target.Progress?.Report(room);
                        }
                        // This timestamp is what FetchChannelsAsync uses to decide that the list
                        // has gone quiet.
                        Volatile.Write(ref target.LastResult, Stopwatch.GetTimestamp());
                    }
                }
                else if (type is 5110 &&
                    DecodePrivateMessage(fields) is { } personal)
                {
                    // Messages from ignored users raise no event and get no acknowledgement.
                    if (!Volatile.Read(ref ignoredUsers).Contains(personal.Sender.Name))
                    {
                        PrivateMessage?.Invoke(personal);
                        // The acknowledgement is sent only after every PrivateMessage handler has
                        // returned.
                        await SendAsync(BuildAcknowledgement(personal), token).ConfigureAwait(false);
                    }
                }
                else if (type is 5101 &&
                         DecodeDelivery(fields) is { } delivery)
                {
                    DeliveryNotice?.Invoke(delivery.Target, delivery.Message);
                }
                else if (type is WpnChannelBrowser.NameAssigned && pendingRename is { } rename &&
                         fields.Length == 2)
                {
                    // The payload is exactly a two-byte little-endian suffix. For example, base
                    // "bob" with suffix 42 becomes "bob_00042".
                    var suffix = BinaryPrimitives.ReadUInt16LittleEndian(fields);
                    var updated = Identity with
                    {
                        Name = FormattableString.Invariant($"{rename.BaseName}_{suffix:00000}"),
                    };
                    // Without an uploader, it advertises one upload and one download slot.
                    var allocated = uploads?.GetSlotCounts() ?? (1, 1);
                    // The queue status and the identity update are joined into one send, so no
                    // other frame can be written between them.
                    await SendAsync(WpnChannelBrowser.BuildQueueStatus(allocated.Uploads, allocated.Downloads)
                        .Concat(BuildIdentityUpdate(updated.Name)).ToArray(), token).ConfigureAwait(false);
                    // Identity changes only after the update frame is written. If that send
                    // throws, the loop ends and the finally block cancels the pending rename.
                    Identity = updated;
                    pendingRename = null;
                    diagnosticLog?.Invoke("Upstream Primary confirmed the Secondary name change on the existing connection.");
                    IdentityChanged?.Invoke(rename.ScreenName, Identity);
                    rename.Confirmed.TrySetResult();
                }
                else if (type is 8120)
                {
                    diagnosticLog?.Invoke("Upstream primary relayed an upload request.");
                    // Confirm returns null when there is no listener, no matching published file
                    // or no free slot. In that case nothing is sent back.
                    if (uploads?.Confirm(fields) is { } confirmation)
                    {
                        await SendAsync(confirmation, token).ConfigureAwait(false);
                        diagnosticLog?.Invoke("Upload confirmation sent to the upstream primary.");
                    }
                    else
                        diagnosticLog?.Invoke("Upload request not confirmed. Upload listener, published file, or slot unavailable.");
                }
                else if (type is 8150)
                    uploads?.StartReverseUpload(fields, Identity.Name);
                else if (type is 8130 &&
                         Volatile.Read(ref pendingDownload) is { } direct &&
                         WpnDownload.ReadEndpoint(fields, Identity.Name, direct.File, true) is { } endpoint)
                {
                    direct.Endpoint.TrySetResult(endpoint);
                }
                else if (type is 8100 or 8140 &&
                    Volatile.Read(ref pendingDownload) is { } waiting &&
                    WpnDownload.ReadTransferNotice(type, fields, waiting.File) is { } notice)
                {
                    if (notice.Position is { } position)
                        waiting.OnQueuePosition?.Invoke(position);
                    if (notice.Failure is { } failure)
                        waiting.Endpoint.TrySetException(new DownloadSourceRejectedException(failure));
                }
                else if (type is 6010 &&
                    WpnSearch.Decode(fields) is { } result)
                {
                    SearchResult?.Invoke(result);
                }
                else if (type is 6010 && diagnosticLog is not null &&
                         undecodedSearchReplies < 8)
                {
                    undecodedSearchReplies++;
                    diagnosticLog($"Search reply received but could not be decoded ({fields.Length} payload bytes).");
                }
                else if (type is 5001 or 7001 &&
                    IsLookupForThisSession(fields))
                {
                    // The reply is awaited inside the loop, so a browse reply sends every share
                    // entry before the next incoming frame is read.
                    await ReplyToLookupAsync(type, token).ConfigureAwait(false);
                }
                else if (type is 5002 or 5003 or 7100 or 7110 or 7120)
                {
                    if (DecodeLookup(type, fields) is { } lookup)
                        LookupReply?.Invoke(lookup);
                }
            }
        }
        finally
        {
            // Cancelling here makes IsClosed true and stops every send and wait linked to
            // lifetime.
            lifetime.Cancel();
            if (pendingRename is not null)
                diagnosticLog?.Invoke("The Secondary connection ended while a name change was awaiting confirmation.");
            // Ends a waiting RenameAsync at once instead of letting it wait out its 12 seconds.
            pendingRename?.Confirmed.TrySetCanceled();
            // Only a cancellation caused by the session ending is ignored. Any other keep-alive
            // failure, such as the TimeoutException from SendWithin8sAsync, is rethrown here.
            try { await pings.ConfigureAwait(false); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        }
    }

    public async Task SearchAsync(uint id, string query, WpnSearchMode mode)
    {
        await SendAsync(WpnSearch.Request(id, query, mode), this.lifetime.Token).ConfigureAwait(false);
        // Recorded only after the send succeeds, so failed sends do not count toward
        // SearchesPerMinute.
        searchActivity.Record();
        diagnosticLog?.Invoke($"Search request {id} sent to the upstream primary.");
    }

    public int SearchesPerMinute => searchActivity.Count(Environment.TickCount64);

    public Task StopSearchAsync(uint id) => SendAsync(WpnSearch.Stop(id), this.lifetime.Token);
    /// <summary>Whether the upstream connection has ended.</summary>
    public bool IsClosed => lifetime.IsCancellationRequested;

    /// <summary>Elapsed time since WPN accepted the upstream identity.</summary>
    public TimeSpan ConnectedFor => Stopwatch.GetElapsedTime(connectedAt);
    /// <summary>
    /// Interlocked.Increment wraps past int.MaxValue, and the unchecked cast turns int.MinValue
    /// into 2147483648, so ids keep growing as unsigned values.
    /// </summary>
    public uint NewSearchId() => unchecked((uint)Interlocked.Increment(ref nextSearchId));

    public Task<IReadOnlyList<WpnLookup>> FindAlternateSourcesAsync(
        WpnLookup file,
        IReadOnlyCollection<WpnRecipient> attempted,
        CancellationToken token = default) =>
        FindAlternateSourcesAsync(file, result => attempted.Contains(result.Recipient), false, token);

    public Task<IReadOnlyList<WpnLookup>> FindAlternateDownloadSourcesAsync(
        WpnLookup file,
        IReadOnlyCollection<WpnLookup> attempted,
        CancellationToken token = default)
    {
        // Tried sources are compared as recipient and path pairs, so the same user offering a
        // different path still counts as a new source.
        var routes = attempted.Select(source => (source.Recipient, source.Text)).ToHashSet();
        return FindAlternateSourcesAsync(file, result =>
            routes.Contains((result.Recipient, result.Text)), true, token);
    }

    /// <summary>
    /// Runs a search for copies of the file and collects up to four usable matches. It returns
    /// after 10 seconds, or sooner once four are found.
    /// </summary>
    private async Task<IReadOnlyList<WpnLookup>> FindAlternateSourcesAsync(
        WpnLookup file,
        Func<WpnLookup, bool> alreadyAttempted,
        bool allowNewPaths,
        CancellationToken token)
    {
        var query = WpnSearch.RecoveryQuery(file);
        // A file without a recovery query returns an empty list and sends nothing.
        if (query is null) return [];
        var id = NewSearchId();
        // When new paths are not allowed, the route is always "", which leaves one match per
        // recipient.
        var seen = new HashSet<(WpnRecipient Recipient, string Route)>();
        var matches = new List<WpnLookup>();
        var found = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Record runs on the listen loop while this method later reads matches, so both sides take
        // this lock.
        var gate = new object();
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token);
        var deadlineToken = deadline.Token;
        // Becomes true only once the search was sent, so a stop frame is never sent for a search
        // that never started.
        var active = false;
        void Record(WpnSearchResult result)
        {
            // Keeps results for this search id that come from someone else, are alternates of the
            // file, and have not been tried yet.
            if (result.SearchId == id && result.File.Recipient != Identity &&
                WpnSearch.IsAlternate(file, result.File) && !alreadyAttempted(result.File))
                lock (gate)
                    if (matches.Count < 4 &&
                        seen.Add((result.File.Recipient, allowNewPaths ? result.File.Text : "")))
                    {
                        matches.Add(result.File);
                        if (matches.Count == 4) found.TrySetResult();
                    }
        }

        // The handler is subscribed before the request goes out, so no early reply is missed.
        SearchResult += Record;
        try
        {
            deadlineToken.ThrowIfCancellationRequested();
            await SearchAsync(id, query, WpnSearchMode.Any).ConfigureAwait(false);
            active = true;
            // A cancelled delay makes WhenAny return without throwing. The next line turns that
            // cancellation into an exception.
            await Task.WhenAny(found.Task, Task.Delay(TimeSpan.FromSeconds(10), deadline.Token)).ConfigureAwait(false);
            deadlineToken.ThrowIfCancellationRequested();
        }
        finally
        {
            SearchResult -= Record;
            // A stop frame is sent only while the connection is alive. Failures while sending it
            // are ignored so they cannot replace the result or the original error.
            if (active && !lifetime.IsCancellationRequested)
                try { await StopSearchAsync(id).ConfigureAwait(false); }
                catch (Exception ex)
                    when (ex is IOException or SocketException or OperationCanceledException or
                              ObjectDisposedException) { }
        }
        lock (gate) return matches.ToArray();
    }

    /// <summary>
    /// Asks the primary for a new name on the existing connection and waits up to 12 seconds for
    /// ListenAsync to confirm it.
    /// </summary>
    public async Task RenameAsync(string screenName, ConnectionType speed)
    {
        if (screenName.Length > 80 || !ChatUsername.IsWireName(screenName))
            throw new ArgumentException("Enter a screen name of up to 80 WinMX-compatible characters.");
        var rename = new RenameRequest(screenName, ChatUsername.ForLogin(screenName)[..^6]);
        // A second rename is refused while the first one is unanswered.
        if (Interlocked.CompareExchange(ref pendingRename, rename, null) is not null)
            throw new InvalidOperationException("The primary has not answered the previous name change.");
        try
        {
            await SendAsync(BuildRenameRequest(rename.BaseName, speed, Identity.Name,
                uploads?.Port ?? 0), lifetime.Token).ConfigureAwait(false);
            await rename.Confirmed.Task.WaitAsync(TimeSpan.FromSeconds(12), lifetime.Token).ConfigureAwait(false);
        }
        catch
        {
            // Clears pendingRename only if it still holds this request, since ListenAsync may
            // already have cleared it.
            Interlocked.CompareExchange(ref pendingRename, null, rename);
            throw;
        }
    }

    /// <summary>
    /// Joins a fresh login frame for the new base name with an identity-update frame that carries
    /// the current name.
    /// </summary>
    internal static byte[] BuildRenameRequest(
        string baseName,
        ConnectionType speed,
        string currentName,
        ushort uploadPort = 0,
        Action<WpnUploadStatus>? uploadStatus = null,
        int uploadSlots = 1)
    {
        var login = WpnChannelBrowser.BuildLogin(baseName, speed,
            uploadPort);
        var identityUpdate = BuildIdentityUpdate(currentName);
        var frame = new byte[login.Length + identityUpdate.Length];
        var offset = 0;
        login.CopyTo(frame.AsSpan(offset)); offset += login.Length;
        identityUpdate.CopyTo(frame.AsSpan(offset)); offset += identityUpdate.Length;
        return frame;
    }

    /// <summary>
    /// Frame 909 carries the name as Latin-1 text followed by a NUL.
    /// </summary>
    private static byte[] BuildIdentityUpdate(string identity) => ChatPacket.Frame(
        909, [.. System.Text.Encoding.Latin1.GetBytes(identity + "\0")]);

    /// <summary>
    /// Requests the channel list and collects rows that ListenAsync delivers. It returns whatever
    /// arrived, sorted by name.
    /// </summary>
    public async Task<IReadOnlyList<WpnChannel>> FetchChannelsAsync(
        CancellationToken cancellationToken,
        IProgress<WpnChannel>? progress = null)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lifetime.Token);
        // However long rows keep arriving, the fetch stops after 25 seconds.
        stop.CancelAfter(TimeSpan.FromSeconds(25));
        var current = new ChannelCollection(progress);
        if (Interlocked.CompareExchange(ref collection, current, null) is not null)
            throw new InvalidOperationException("A channel request is already running.");
        try
        {
            await SendAsync(ChatPacket.Frame(9101, new byte[4]), stop.Token).ConfigureAwait(false);
            // Polls every 150 ms. The wait ends at 5000 rooms, after 12 seconds with no rows at
            // all, or 4 seconds after the latest row. For example, if rows stop 3 seconds in, the
            // fetch returns at about 7 seconds.
            while (current.Rooms.Count < 5000 &&
                   Stopwatch.GetElapsedTime(Volatile.Read(ref current.LastResult)) <
                   TimeSpan.FromSeconds(current.Rooms.Count == 0 ? 12 : 4))
                await Task.Delay(150, stop.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!lifetime.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
        }
        finally
        {
            // Detaches the collection so the listen loop stops adding rows and another fetch can
            // start.
            Volatile.Write(ref collection, null);
        }
        return current.Rooms.Values.OrderBy(room => room.Name, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Shared between the listen loop, which writes rows, and FetchChannelsAsync, which polls them.
    /// That is why it uses a concurrent dictionary and volatile access to the timestamp.
    /// </summary>
    private sealed class ChannelCollection
    {
        public ChannelCollection(IProgress<WpnChannel>? progress)
        {
            Progress = progress;
            Rooms = new(StringComparer.Ordinal);
        }

        public IProgress<WpnChannel>? Progress { get; }
        public ConcurrentDictionary<string, WpnChannel> Rooms { get; }
        /// <summary>
        /// Starts at creation time, so the 12-second wait for a first row counts from the request.
        /// </summary>
        public long LastResult = Stopwatch.GetTimestamp();
    }

    private sealed record RenameRequest(string ScreenName, string BaseName)
    {
        /// <summary>
        /// Runs continuations asynchronously so that RenameAsync's continuation does not run inside
        /// ListenAsync's TrySetResult call.
        /// </summary>
        public TaskCompletionSource Confirmed { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// A lookup counts as addressed to this session only if the payload is exactly a handle and a
    /// name with nothing after them. Address and port must match exactly, and the name must match
    /// ignoring case.
    /// </summary>
    private bool IsLookupForThisSession(ReadOnlySpan<byte> payload) =>
        ReadLookupRecipient(ref payload, out var remote) && payload.IsEmpty &&
        remote.PrimaryAddress == Identity.PrimaryAddress &&
        remote.PrimaryPort == Identity.PrimaryPort &&
        remote.Name.Equals(Identity.Name, StringComparison.OrdinalIgnoreCase);

    private async Task ReplyToLookupAsync(ushort type, CancellationToken token)
    {
        // Read this connection's own immutable snapshot.
        var owner = Identity;
        // Uses only the files allowed by RestrictUploadsTo.
        var shares = GetLookupShares();
        if (type is 5001)
            await SendAsync(WpnIncomingSecondaries.BuildWhoisReply(
                    owner, LookupSpeed, LookupOnlineSeconds, (uint)shares.Length), token)
                .ConfigureAwait(false);
        else
        {
            // A browse reply is one entry frame per share, followed by a 7110 frame that carries
            // this session's own recipient.
            foreach (var file in shares)
                await SendAsync(WpnIncomingSecondaries.BuildBrowseEntry(owner, file), token)
                    .ConfigureAwait(false);
            await SendAsync(BuildLookupRequest(7110, owner), token)
                .ConfigureAwait(false);
        }
    }

    public async Task RequestLookupAsync(WpnRecipient recipient, bool browse)
    {
        // The name must be non-blank, at most 255 characters, free of NUL and inside the Latin-1
        // range, because it goes on the wire as NUL-terminated Latin-1.
        if (recipient.PrimaryAddress == 0 || recipient.PrimaryPort == 0 ||
            string.IsNullOrWhiteSpace(recipient.Name) || recipient.Name.Length > 255 ||
            recipient.Name.Any(c => c == 0 || c > 255))
            throw new ArgumentException("This user has no usable network handle.");
        // A browse sends 7002 and then 7001. A whois sends only 5001.
        if (browse) await SendAsync(BuildLookupRequest(7002, recipient), lifetime.Token)
            .ConfigureAwait(false);
        await SendAsync(BuildLookupRequest(
            browse ? (ushort)7001 : (ushort)5001, recipient), lifetime.Token)
            .ConfigureAwait(false);
    }

    internal static byte[] BuildLookupRequest(ushort type, WpnRecipient recipient) =>
        ChatPacket.Frame(type,
            [.. System.Text.Encoding.Latin1.GetBytes(recipient.Handle + "\0" + recipient.Name + "\0")]);

    /// <summary>
    /// Consumes two NUL-terminated strings, the handle and then the name, and moves the span past
    /// them. The recipient is null when parsing fails.
    /// </summary>
    internal static bool ReadLookupRecipient(ref ReadOnlySpan<byte> fields,
        out WpnRecipient recipient)
    {
        recipient = null!;
        return ReadString(ref fields, out var handle) && ReadString(ref fields, out var name) &&
               WpnRecipient.TryParse(name, handle, out recipient!);
    }

    internal static WpnLookup? DecodeLookup(ushort type, ReadOnlySpan<byte> fields)
    {
        if (!ReadLookupRecipient(ref fields, out var sender)) return null;
        switch (type)
        {
            case 5002:
                // Layout after the recipient: speed as u16 at 0, online seconds as u32 at 2, share
                // count as u16 at 6, bytes 8 to 11 skipped, and the about text from 12. A length
                // of at least 13 leaves room for at least the text's terminating NUL.
                if (fields.Length < 13) return null;
                var speed = (ConnectionType)BinaryPrimitives.ReadUInt16LittleEndian(fields);
                var online = TimeSpan.FromSeconds(
                    BinaryPrimitives.ReadUInt32LittleEndian(fields[2..]));
                var shares = BinaryPrimitives.ReadUInt16LittleEndian(fields[6..]);
                fields = fields[12..];
                if (!ReadString(ref fields, out var about)) return null;
                return new WpnLookup(sender, type,
                    $"Connection: {speed}{Environment.NewLine}Online: {online:g}{Environment.NewLine}Shared files: {shares}{Environment.NewLine}{about}");
            case 7100:
                // After the filename come 20 hash bytes, shown as 40 hex characters, and then the
                // size as a u32 at offset 20. That is why at least 24 bytes are needed.
                if (!ReadString(ref fields, out var filename) || filename.Length == 0 ||
                    fields.Length < 24) return null;
                var size = BinaryPrimitives.ReadUInt32LittleEndian(fields[20..]);
                return new WpnLookup(sender, type, filename, size,
                    Convert.ToHexString(fields[..20]));
            case 5003:
            case 7110:
            case 7120:
                // These types carry only the sender, with empty text.
                return new WpnLookup(sender, type, "");
            default:
                return null;
        }
    }

    public Task SendPrivateAsync(WpnRecipient recipient, string text)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        if (recipient.PrimaryAddress == 0 || recipient.PrimaryPort == 0 ||
            string.IsNullOrWhiteSpace(recipient.Name) || recipient.Name.Length > 255 ||
            recipient.Name.Any(c => c == 0 || c > 255))
            throw new ArgumentException("A full network username and valid primary address and port are required.");
        // Text is limited to 500 characters, from space through 255, so it has no control
        // characters or NUL and fits Latin-1.
        if (text.Length > 500 || text.Any(c => c < ' ' || c > 255))
            throw new ArgumentException("Enter up to 500 characters supported by the legacy chat encoding.");
        return SendAsync(BuildPrivate(recipient, text), lifetime.Token);
    }

    internal static byte[] BuildPrivate(WpnRecipient recipient, string text) =>
        ChatPacket.Frame(5100,
        [.. System.Text.Encoding.Latin1.GetBytes(recipient.Handle + "\0" + recipient.Name + "\0" + text + "\0")]);

    /// <summary>
    /// The first 12 bytes are a message id that is echoed back in the acknowledgement. Fifteen
    /// bytes is the minimum: 12 for the id plus three NUL terminators.
    /// </summary>
    internal static WpnPrivateMessage? DecodePrivateMessage(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < 15) return null;
        var fields = bytes[12..];
        if (!ReadString(ref fields, out var senderHandle) ||
            !ReadString(ref fields, out var senderName) ||
            !ReadString(ref fields, out var text) ||
            !WpnRecipient.TryParse(senderName, senderHandle, out var sender)) return null;
        return new(sender, text, bytes[..12].ToArray(), senderHandle);
    }

    /// <summary>
    /// Frame 5199 carries the sender's original wire handle, the name, the 12-byte id and "SENT".
    /// </summary>
    internal static byte[] BuildAcknowledgement(WpnPrivateMessage message) =>
        ChatPacket.Frame(5199,
        [.. System.Text.Encoding.Latin1.GetBytes(message.WireHandle + "\0" + message.Sender.Name + "\0"),
         .. message.MessageId, .. "SENT\0"u8]);

    private static (WpnRecipient Target, string Message)? DecodeDelivery(ReadOnlySpan<byte> fields)
    {
        if (!ReadString(ref fields, out var handle) || !ReadString(ref fields, out var name) ||
            !WpnRecipient.TryParse(name, handle, out var target)) return null;
        return ReadString(ref fields, out var message) ? (target, message) : null;
    }

    /// <summary>
    /// With no NUL, it returns false and leaves the span unchanged. Otherwise it moves the span
    /// past the NUL, so several calls read fields one after another.
    /// </summary>
    private static bool ReadString(ref ReadOnlySpan<byte> fields, out string value)
    {
        var end = fields.IndexOf((byte)0);
        value = end < 0 ? "" : System.Text.Encoding.Latin1.GetString(fields[..end]);
        if (end < 0) return false;
        fields = fields[(end + 1)..];
        return true;
    }

    private async Task KeepAliveAsync(PeriodicTimer timer, CancellationToken token)
    {
        // With uploads enabled, the slot counts go out as soon as listening starts, so the primary
        // knows them at once; the first ping follows one minute later. A failed send ends the
        // pings and surfaces when the listen loop exits.
        if (uploads is { } uploader)
        {
            var slots = uploader.GetSlotCounts();
            await SendWithin8sAsync(WpnChannelBrowser.BuildQueueStatus(slots.Uploads, slots.Downloads), token)
                .ConfigureAwait(false);
        }
        // When the token is cancelled, WaitForNextTickAsync throws OperationCanceledException, and
        // ListenAsync ignores that when it awaits the pings.
        while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
            await SendWithin8sAsync(WpnChannelBrowser.BuildKeepAliveRequest(), token).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends a frame with an 8-second limit. If the caller's token was not cancelled, a timeout is
    /// treated as a dead link.
    /// </summary>
    private async Task SendWithin8sAsync(byte[] frame, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(8));
        try { await SendAsync(frame, timeout.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // Disposing the client unblocks the pending frame read in ListenAsync, so the session
            // ends instead of hanging on a stalled link.
            client.Dispose();
            throw new TimeoutException("The primary connection stopped accepting keep-alive traffic.");
        }
    }

    public static Task<bool> TryFinishSavedDownloadAsync(
        WpnLookup file, string destination, CancellationToken token = default) =>
        WpnDownload.TryFinishSavedDownloadAsync(file, destination, token);
    public static string? GetPartialDownloadPath(WpnLookup file, string destination) =>
        WpnDownload.PartialPath(file, destination);
    public static uint GetPartialDownloadBytes(WpnLookup file, string destination) =>
        WpnDownload.PartialBytes(file, destination);
    /// <summary>
    /// Both must be file results with the same Number. They must also be equal records, or have a
    /// 40-character hex hash whose first 32 characters are not all zero and be alternates of each
    /// other.
    /// </summary>
    public static bool SameDownload(WpnLookup first, WpnLookup second) =>
        first.Type == 7100 && second.Type == 7100 &&
        first.Number == second.Number && (first == second || first.FileHash is { Length: 40 } hash &&
        hash.All(Uri.IsHexDigit) && hash.AsSpan(0, 32).IndexOfAnyExcept('0') >= 0 &&
        WpnSearch.IsAlternate(first, second));

    /// <summary>
    /// Requests a file from its source and receives it, retrying with increasing delays. A source
    /// without an incoming port is asked for a reverse transfer.
    /// </summary>
    public async Task DownloadAsync(WpnLookup file, string destination,
        CancellationToken token = default, IProgress<uint>? progress = null,
        IProgress<TimeSpan>? retrying = null, int maxRetries = 3,
        IProgress<ushort>? queued = null, bool findFreshSourceAfterNoOffer = false,
        int? maxQueuePosition = null)
    {
        ArgumentNullException.ThrowIfNull(file);
        // At most 3 retries, which means 4 attempts with waits of 2, 4 and 8 seconds between them.
        ArgumentOutOfRangeException.ThrowIfNegative(maxRetries);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(maxRetries, 3);
        if (file.Type != 7100)
            throw new ArgumentException("Choose a file from the browse results.", nameof(file));
        if (File.Exists(destination)) throw new IOException("Choose a filename that does not already exist.");
        var request = new DownloadRequest(file);
        // Only one download at a time per connection, because ListenAsync routes transfer frames
        // to a single pending request.
        if (Interlocked.CompareExchange(ref pendingDownload, request, null) is not null)
            throw new InvalidOperationException("Another download is already running on this connection.");

        // Cancelled by the caller or by the end of the session. Either one stops the download
        // without a retry.
        using var transfer = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token);
        try
        {
            for (var retry = 0;; retry++)
            {
                var failureReason = "The source did not offer a transfer.";
                var receivedOffer = false;
                try
                {
                    // Each attempt first tries to finish from data already saved, and returns if
                    // that is enough.
                    if (await WpnDownload.TryFinishSavedDownloadAsync(
                        file, destination, transfer.Token, progress))
                        return;
                    // Negotiation first gets 30 seconds. Each queue notice resets it to 90 seconds
                    // from that moment, and the linked queueLimit caps the whole wait at 2
                    // minutes.
                    using var queueLimit = CancellationTokenSource.CreateLinkedTokenSource(transfer.Token);
                    queueLimit.CancelAfter(TimeSpan.FromMinutes(2));
                    using var negotiation = CancellationTokenSource.CreateLinkedTokenSource(queueLimit.Token);
                    negotiation.CancelAfter(TimeSpan.FromSeconds(30));
                    // Runs on the listen loop. A position above the limit faults the endpoint wait
                    // with a rejection, which is not retryable, so the download ends.
                    request.OnQueuePosition = position =>
                    {
                        if (maxQueuePosition is { } allowed && position > allowed)
                        {
                            request.Endpoint.TrySetException(new DownloadSourceRejectedException(
                                $"Remote queue position {position:N0} is above your limit of {allowed:N0}."));
                            return;
                        }
                        request.WasQueued = true;
                        // A notice can arrive after this attempt's token source is disposed. In
                        // that case it is ignored.
                        try { negotiation.CancelAfter(TimeSpan.FromSeconds(90)); }
                        catch (ObjectDisposedException) { return; }
                        queued?.Report(position);
                    };
                    IPEndPoint answer;
                    try
                    {
                        await SendAsync(WpnDownload.BuildRequest(file), negotiation.Token).ConfigureAwait(false);
                        answer = await request.Endpoint.Task.WaitAsync(negotiation.Token).ConfigureAwait(false);
                    }
                    finally { request.OnQueuePosition = null; }
                    receivedOffer = true;
                    failureReason = answer.Port == 0
                        ? "The source offered a reverse transfer, but it did not finish."
                        : "The source offered a transfer, but the data connection stopped responding.";
                    // Port 0 in the offer means the source will connect to us instead.
                    if (answer.Port == 0)
                    {
                        await ReceiveReverseDownloadAsync(request, answer.Address, destination,
                            transfer.Token, progress).ConfigureAwait(false);
                        return;
                    }
                    await WpnDownload.ReceiveAsync(answer, this.Identity.Name, file, destination,
                        transfer.Token, progress, downloadRate).ConfigureAwait(false);
                    return;
                }
                catch (Exception ex) when (!transfer.IsCancellationRequested && IsRetryableDownloadError(ex))
                {
                    // In fresh-source mode, a source that neither offered nor queued is dropped at
                    // once, so the caller can search for another. OfferTimedOut records that no
                    // offer or queue notice came before the timeout.
                    if (retry == maxRetries ||
                        findFreshSourceAfterNoOffer && !receivedOffer && !request.WasQueued &&
                        WpnSearch.RecoveryQuery(file) is not null)
                        throw new DownloadRetryLimitException(failureReason, ex,
                            !receivedOffer && !request.WasQueued && ex is OperationCanceledException
                                or TimeoutException);
                    // 2 << retry gives 2, 4 and 8 seconds for retries 0, 1 and 2.
                    var delay = TimeSpan.FromSeconds(2 << retry);
                    retrying?.Report(delay);
                    // Negotiate the next attempt on a clean request object.
                    await Task.Delay(delay, transfer.Token).ConfigureAwait(false);
                    // A new request object drops any endpoint result or rejection left over from
                    // the failed attempt.
                    request = new(file);
                    Interlocked.Exchange(ref pendingDownload, request);
                }
            }
        }
        finally
        {
            // Clears pendingDownload only if it still holds this method's current request.
            Interlocked.CompareExchange(ref pendingDownload, null, request);
        }
    }

    /// <summary>
    /// Asks the source to connect to our listener and receives the file over the first matching
    /// connection. The connection must arrive within 30 seconds.
    /// </summary>
    private async Task ReceiveReverseDownloadAsync(
        DownloadRequest request,
        IPAddress source,
        string destination,
        CancellationToken token,
        IProgress<uint>? progress)
    {
        // A reverse transfer needs our own listening port, because the source connects to it.
        if (uploads is not { Port: > 0 })
            throw new InvalidOperationException("This source needs an incoming connection. Enable the Secondary TCP listener and reconnect.");
        // Without a partial-file path there is no file identifier to match incoming connections
        // against.
        if (WpnDownload.PartialPath(request.File, destination) is null)
            throw new InvalidDataException("The source did not advertise a file identifier for a reverse transfer.");

        // Cancelled in the finally block, so a connection arriving late is ignored and a receive
        // still running is stopped.
        using var reverse = CancellationTokenSource.CreateLinkedTokenSource(token);
        var reverseToken = reverse.Token;
        using var arrivalDeadline = CancellationTokenSource.CreateLinkedTokenSource(reverseToken);
        arrivalDeadline.CancelAfter(TimeSpan.FromSeconds(30));
        var arrived = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var completed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Only the first matching connection may claim the transfer. Later ones return without
        // reading.
        var claimed = 0;
        request.ReverseTransfer = async (stream, address, name, path, size) =>
        {
            if (reverseToken.IsCancellationRequested ||
                !WpnDownload.MatchesReverse(request.File, source, address, name, path, size) ||
                Interlocked.CompareExchange(ref claimed, 1, 0) != 0) return;
            // Signalled before receiving starts, so the 30-second arrival limit does not cut a
            // long transfer short.
            arrived.TrySetResult();
            try
            {
                await WpnDownload.ReceiveReverseAsync(stream, request.File, destination,
                    reverseToken, progress, downloadRate).ConfigureAwait(false);
                completed.TrySetResult();
            }
            catch (OperationCanceledException) when (reverseToken.IsCancellationRequested)
            {
                // A cancellation caused by this transfer ending becomes a cancelled task. Other
                // listed failures fault the task, which rethrows them to DownloadAsync.
                completed.TrySetCanceled(reverseToken);
            }
            catch (Exception ex) when (ex is IOException or SocketException or
                InvalidDataException or UnauthorizedAccessException or
                OperationCanceledException or ArgumentException)
            {
                completed.TrySetException(ex);
            }
        };

        try
        {
            diagnosticLog?.Invoke("Requesting a reverse transfer from a source with no incoming TCP port.");
            await SendAsync(WpnDownload.BuildReverseRequest(request.File), arrivalDeadline.Token).ConfigureAwait(false);
            await arrived.Task.WaitAsync(arrivalDeadline.Token).ConfigureAwait(false);
            // Once the connection has arrived, the transfer waits only on the caller's transfer
            // token.
            await completed.Task.WaitAsync(token).ConfigureAwait(false);
            diagnosticLog?.Invoke("Reverse transfer completed.");
        }
        finally
        {
            request.ReverseTransfer = null;
            reverse.Cancel();
        }
    }

    /// <summary>
    /// An IOException with no socket inner exception, so IsRetryableDownloadError rejects it and
    /// the download stops at once.
    /// </summary>
    private sealed class DownloadSourceRejectedException(string reason) : IOException(reason);
    /// <summary>
    /// Thrown when retries stop. It wraps the last error together with a short reason.
    /// </summary>
    private sealed class DownloadRetryLimitException(string reason, Exception cause, bool offerTimedOut)
        : IOException(reason, cause)
    {
        internal bool OfferTimedOut { get; } = offerTimedOut;
    }

    public static bool IsDownloadRetryLimit(Exception error) => error is
        DownloadRetryLimitException or DownloadSourceRejectedException;
    public static bool IsDownloadSourceRejected(Exception error) =>
        error is DownloadSourceRejectedException;
    public static bool IsDownloadOfferTimeout(Exception error) =>
        error is DownloadRetryLimitException { OfferTimedOut: true };

    /// <summary>
    /// Timeouts, cancellations, end of stream and socket errors, including socket errors wrapped in
    /// an IOException, count as retryable.
    /// </summary>
    internal static bool IsRetryableDownloadError(Exception error) =>
        error is OperationCanceledException or TimeoutException or EndOfStreamException or
            SocketException or IOException { InnerException: SocketException };

    /// <summary>
    /// Written by DownloadAsync and read by the listen loop and the uploader threads, so its
    /// mutable members are volatile.
    /// </summary>
    private sealed record DownloadRequest(WpnLookup File)
    {
        public TaskCompletionSource<IPEndPoint> Endpoint { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        public volatile Func<Stream, IPAddress, string?, string?, uint?, Task>? ReverseTransfer;
        public volatile Action<ushort>? OnQueuePosition;
        public volatile bool WasQueued;
    }

    /// <summary>
    /// The download limit applies to the shared rate object used by every receive. The upload limit
    /// goes to the uploader, if there is one.
    /// </summary>
    public void SetTransferLimits(int downloadBytesPerSecond, int uploadBytesPerSecond)
    {
        downloadRate.BytesPerSecond = downloadBytesPerSecond;
        uploads?.SetRateLimit(uploadBytesPerSecond);
    }
    public void SetUploadSlots(int slots) => uploads?.SetSlotLimit(slots);
    /// <summary>
    /// Updates the lookup filter, restricts the uploader and reapplies the published shares, so
    /// uploads and lookups follow the new file set at once.
    /// </summary>
    public void RestrictUploadsTo(IReadOnlyList<SharedFile> files)
    {
        Volatile.Write(ref lookupAllowedPaths,
            files.Select(file => file.Path).ToHashSet(StringComparer.OrdinalIgnoreCase));
        if (uploads is not { } target) return;
        target.RestrictFiles(files);
        if (Volatile.Read(ref publishedShares) is { } shares) target.SetFiles(shares);
    }
    internal ushort LookupSpeed { get; set; }
    /// <summary>
    /// Returns every published share when there is no restriction. Otherwise it returns only shares
    /// whose local path is allowed, ignoring case. Shares with no local path are excluded.
    /// </summary>
    internal WpnShareEntry[] GetLookupShares()
    {
        var allowed = Volatile.Read(ref lookupAllowedPaths);
        var shares = Volatile.Read(ref publishedShares) ?? [];
        return allowed is null
            ? shares
            : shares.Where(file => file.LocalPath is { } path && allowed.Contains(path)).ToArray();
    }
    /// <summary>
    /// TickCount64 is in milliseconds, so dividing by 1000 gives seconds, clamped to fit a uint.
    /// </summary>
    internal uint LookupOnlineSeconds => (uint)Math.Min(uint.MaxValue,
        (Environment.TickCount64 - lookupConnectedAt) / 1000);
    /// <summary>
    /// Taken at construction, which is when the session's sign-in completed.
    /// </summary>
    private readonly long lookupConnectedAt = Environment.TickCount64;
    public uint PublishedFileCount => (uint)Volatile.Read(ref publishedFileCount);
    public string[] GetPublishedLocalFiles() =>
        (Volatile.Read(ref publishedShares) ?? []).Select(entry => entry.LocalPath).OfType<string>().ToArray();
    public Task<(int Added, int Skipped)> PublishSharedFilesAsync(IReadOnlyList<SharedFile> files) =>
        UpdatePublishedSharesAsync(files, false);
    public Task<(int Added, int Skipped)> AppendSharedFilesAsync(IReadOnlyList<SharedFile> files) =>
        UpdatePublishedSharesAsync(files, true);

    /// <summary>
    /// Sends a host library's file list using the host's uploader, which the host keeps owning.
    /// Each frame gets 8 seconds, with 100 ms between frames.
    /// </summary>
    internal async Task PublishPrimarySharesAsync(WpnIncomingSecondaries.HostLibrary library,
        CancellationToken token, Action<string>? diagnostic)
    {
        uploads = library.Uploads;
        ownsUploads = false;
        diagnosticLog = diagnostic;
        foreach (var frame in WpnSharedFiles.BuildFrames(library.Files))
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(TimeSpan.FromSeconds(8));
            await SendAsync(frame, deadline.Token).ConfigureAwait(false);
            await Task.Delay(100, token).ConfigureAwait(false);
        }
        Volatile.Write(ref publishedShares, library.Files);
        Volatile.Write(ref publishedFileCount, library.Files.Length);
    }

    /// <summary>
    /// Indexes files not yet published, hands the full list to the uploader and sends frames for
    /// the new entries. It returns how many files were added and how many were skipped.
    /// </summary>
    private async Task<(int Added, int Skipped)> UpdatePublishedSharesAsync(
        IReadOnlyList<SharedFile> files, bool append)
    {
        ArgumentNullException.ThrowIfNull(files);
        await sharePublication.WaitAsync(lifetime.Token).ConfigureAwait(false);
        try
        {
            // A publish needs no list to have been sent yet. An append needs one already sent. Any
            // other combination throws.
            if ((publishedShares is not null) != append)
                throw new InvalidOperationException(append
                    ? "Publish the initial file list before adding files."
                    : "A file list was already sent on this Secondary connection.");
            var previous = publishedShares ?? [];
            var knownPaths = previous.Select(entry => entry.LocalPath).ToHashSet(
                StringComparer.OrdinalIgnoreCase);
            // Paths already published are dropped here, ignoring case, and are counted as neither
            // added nor skipped.
            var additions = files.Where(file => !knownPaths.Contains(file.Path)).ToArray();
            // Indexing runs on the thread pool and is given the previous entries.
            var indexed = await Task.Run(() =>
                WpnShareCatalog.Scan(additions, lifetime.Token, previous), lifetime.Token)
                .ConfigureAwait(false);
            var combined = previous.Concat(indexed).ToArray();
            // The uploader receives the combined list before the frames go out, so a request that
            // arrives during sending can already be served.
            uploads?.SetFiles(combined);
            try
            {
                foreach (var frame in WpnSharedFiles.BuildFrames(indexed))
                {
                    using var deadline = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                    deadline.CancelAfter(TimeSpan.FromSeconds(8));
                    await SendAsync(frame, deadline.Token).ConfigureAwait(false);
                    await Task.Delay(100, lifetime.Token).ConfigureAwait(false);
                }
            }
            catch
            {
                // A failed send disposes the whole session, so publishedShares keeps its old value
                // and the connection ends.
                Dispose();
                throw;
            }
            Volatile.Write(ref publishedShares, combined);
            Volatile.Write(ref publishedFileCount, combined.Length);
            // Skipped means new paths that indexing did not return. For example, 10 new paths with
            // 8 indexed gives (8, 2).
            return (indexed.Count, additions.Length - indexed.Count);
        }
        finally { sharePublication.Release(); }
    }

    /// <summary>
    /// Encryption and writing happen inside the lock, so the cipher advances in the same order that
    /// frames reach the stream. A token cancelled while waiting for the lock sends nothing.
    /// </summary>
    private async Task SendAsync(byte[] frame, CancellationToken token)
    {
        await writer.WaitAsync(token).ConfigureAwait(false);
        try
        {
            token.ThrowIfCancellationRequested();
            cipher.Encrypt(frame);
            try
            {
                await stream.WriteAsync(frame, token).ConfigureAwait(false);
            }
            catch
            {
                // A partial encrypted write has advanced the underlying cipher irrevocably.
                client.Dispose();
                throw;
            }
        }
        finally { writer.Release(); }
    }

    /// <summary>
    /// Cancels lifetime, disposes the uploader only if this session owns it, and closes the client,
    /// which ends the pending read in ListenAsync.
    /// </summary>
    public void Dispose()
    {
        lifetime.Cancel();
        if (ownsUploads) uploads?.Dispose();
        client.Dispose();
    }
}
