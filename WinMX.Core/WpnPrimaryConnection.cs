/*
 * Runs one signed-in session with a peer cache, covering its UDP socket, its TCP link and a TCP
 * listener for incoming connections. ConnectAsync binds the sockets and signs in, then the
 * constructor binds the listener, and ListenAsync runs the UDP and TCP receive loops until either
 * ends. SendPrivateAsync and FetchChannelsAsync each hold the udpExchange semaphore while they own
 * udpReplies, into which the UDP loop forwards matching replies. The listed rooms, at most four,
 * decide whether listing requests, primary polls and incoming primary peers are answered.
 * Publishing and restricting the host library are serialized by hostShareGate and a revision
 * counter, and Stop tears everything down once.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System;

namespace WinMX.Core;

/// <summary>One primary-cache session, from authentication through logout.</summary>
public sealed class WpnPrimaryConnection : IDisposable
{
    private readonly UdpClient udp;
    private readonly TcpClient tcp;
    private readonly WinMxChatCipher cipher;
    private readonly WpnPrimaryRequest openingFrame;
    private readonly IPAddress observedAddress;
    private readonly ushort incomingUdpPort;
    private readonly IPEndPoint verifiedPeer;
    /// <summary>
    /// Replaced as a whole through Volatile.Write and never changed in place. An empty array turns
    /// off poll answers, listing replies and primary-peer serving.
    /// </summary>
    private HostedRoom[] listedRooms = [];
    private HostedRoom? servedRoom;
    private readonly WpnIncomingListener incoming;
    private readonly WpnIncomingSecondaries secondaries = new(16);
    private readonly object hostShareGate = new();
    /// <summary>
    /// Incremented by every publish and restriction under hostShareGate. A publish that finds a
    /// different value after its scan fails rather than installing stale files.
    /// </summary>
    private int hostShareRevision;
    private WpnIgnoredUsers ignoredUsers = new();
    /// <summary>
    /// Swaps the whole set. Uploads and the inbox check names through IsIgnoredUser each time, so a
    /// new set applies without republishing.
    /// </summary>
    public void SetIgnoredUsers(WpnIgnoredUsers users) =>
        Volatile.Write(ref ignoredUsers, users);
    private readonly WpnIncomingPrimaryUdp incomingPrimary = new();
    private readonly ConcurrentDictionary<TcpClient, WinMxChatCipher> incomingPeers = new();
    /// <summary>
    /// Shared by the TCP listing loop and the verified primary peers, so both draw on one history
    /// of answered requests.
    /// </summary>
    private readonly WpnPrimaryListingHistory listingHistory = new(1024, 30000L);
    /// <summary>
    /// Caps concurrent incoming primary peers at maxIncomingPeers. A slot is only ever taken
    /// without waiting.
    /// </summary>
    private readonly SemaphoreSlim incomingPrimarySlots;
    private readonly SemaphoreSlim secondaryChannelRefresh = new(1);
    /// <summary>
    /// A TickCount64 deadline for the cached secondary channel list, always compared by unchecked
    /// subtraction.
    /// </summary>
    private long secondaryChannelsValidUntil;
    private IReadOnlyList<WpnChannel> secondaryChannels = [];
    /// <summary>
    /// Ensures only one of SendPrivateAsync and FetchChannelsAsync owns udpReplies at a time.
    /// </summary>
    private readonly SemaphoreSlim udpExchange = new(1);
    private int disposed;
    /// <summary>
    /// Null while no exchange is pending, and then the UDP loop has nowhere to forward replies.
    /// </summary>
    private Channel<UdpReceiveResult>? udpReplies;

    internal WpnPrimaryConnection(
        UdpClient udp, TcpClient tcp, WinMxChatCipher cipher,
        IPAddress observedAddress, ushort tcpPort, ushort udpPort,
        IPEndPoint verifiedPeer, WpnPrimaryRequest openingFrame,
        int maxIncomingPeers = 8)
    {
        incomingPrimarySlots = new(maxIncomingPeers);
        this.udp = udp; this.tcp = tcp; this.cipher = cipher;
        this.openingFrame = openingFrame;
        this.observedAddress = observedAddress; incomingUdpPort = udpPort;
        this.verifiedPeer = verifiedPeer;
        // The listener hands every accepted connection, with its service and key, to
        // ServeIncomingAsync.
        incoming = new(new(IPAddress.Any, tcpPort), ServeIncomingAsync);
        // Read from the bound endpoint, so a port of 0 passed here still yields the real listening
        // port.
        IncomingTcpPort = (ushort)incoming.Endpoint.Port;
    }
    public ushort IncomingTcpPort { get; }

    /// <summary>
    /// Signs in to the peer cache (CacheConfig: host, port 7940, TCP 6699, UDP 6257, MaxPeers)
    /// and builds the connection from the observed address and opening request it returns. Port
    /// 0 picks free ports.
    /// </summary>
    public static async Task<WpnPrimaryConnection> ConnectAsync(string cacheHost, int cachePort,
        ushort tcpPort, ushort udpPort, int maxPeers, CancellationToken token)
    {
        // Bound immediately. A udpPort of 0 gets an OS-chosen port, which is read back below.
        var udp = new UdpClient(new IPEndPoint(IPAddress.Any, udpPort));
        var tcp = new TcpClient(AddressFamily.InterNetwork);
        try
        {
            if (tcpPort == 0)
            {
                // The listener is bound by the constructor, after sign-in, so a free port is found first.
                var probe = new TcpListener(IPAddress.Any, 0);
                probe.Start();
                tcpPort = (ushort)((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            udpPort = (ushort)((IPEndPoint)udp.Client.LocalEndPoint!).Port;
            // A single 15-second deadline, linked to the caller's token, covers both the TCP
            // connect and the sign-in.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(TimeSpan.FromSeconds(15));
            await tcp.ConnectAsync(cacheHost, cachePort, deadline.Token);
            var (cipher, verified, opening) = await PeerCacheClient.SignInPrimaryAsync(
                tcp.GetStream(), tcpPort, udpPort, 16, deadline.Token);
            // The origin the cache reports in its opening request becomes the observed address
            // used for identities and channel requests.
            return new WpnPrimaryConnection(udp, tcp, cipher, opening.Origin, tcpPort, udpPort, verified, opening, maxPeers);
        }
        catch
        {
            // The sockets are owned here until the constructor returns. On any failure before
            // that, both are disposed and the error is rethrown.
            udp.Dispose(); tcp.Dispose();
            throw;
        }
    }
    public int IncomingSecondaryCount => secondaries.Count;
    /// <summary>
    /// Reports zero while no library has been published.
    /// </summary>
    public uint PublishedFileCount => (uint)(secondaries.LocalLibrary?.Files.Length ?? 0);
    public int ActiveUploadCount => secondaries.LocalLibrary?.Uploads.ActiveCount ?? 0;
    public IReadOnlyList<(string Name, uint Size)> GetPublishedFiles()
        => secondaries.LocalLibrary?.Files
            .Select(static file => (file.WirePath, file.Size)).ToArray() ?? [];
    public IPAddress ObservedAddress => observedAddress;
    /// <summary>
    /// Null when the TCP socket has no IP endpoint.
    /// </summary>
    public IPAddress? LocalAddress =>
        (this.tcp.Client.LocalEndPoint as IPEndPoint)?.Address;
    public event Action? ListingReplySent;
    public event Action<WpnPrivateMessage>? PrivateMessage;
    private Channel<UdpReceiveResult> StartUdpExchange()
    {
        // A bounded reply buffer ensures a stalled caller cannot force unbounded
        // work or memory, while dropping only ambiguous stale datagrams.
        var replies = Channel.CreateBounded<UdpReceiveResult>(new BoundedChannelOptions(512)
        {
            FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true, SingleWriter = true
        });
        // Publishing the channel is what makes the UDP loop start forwarding replies. Replies that
        // arrive earlier are not delivered, and callers clear the field in their finally block.
        Volatile.Write(ref udpReplies, replies);
        return replies;
    }
    /// <summary>Builds outbound identity from the cache-reported source address.</summary>
    public WpnRecipient CreateIdentity(string login) => new(
        login,
        BinaryPrimitives.ReadUInt32LittleEndian(observedAddress.GetAddressBytes()),
        incomingUdpPort);

    /// <summary>Builds, limits, and atomically publishes the complete host library.</summary>
    public async Task<(int Published, int Skipped)> PublishHostLibraryAsync(
        IReadOnlyList<SharedFile> files, WpnRecipient identity,
        ConnectionType speed, int slots, int uploadRate,
        Action<WpnUploadStatus>? status = null, Action<string>? diagnostic = null)
    {
        int revision;
        // The revision is taken before the slow scan so that any publish or restriction made
        // during the scan can be detected.
        lock (hostShareGate) revision = ++hostShareRevision;
        // The scan runs off-thread and outside the lock, so other calls are not blocked while
        // files are read.
        var entries = await Task.Run(() => WpnShareCatalog.Scan(files, CancellationToken.None));
        lock (hostShareGate)
        {
            // Checked inside the same lock that Stop uses to clear the library, which keeps a
            // stopped connection from gaining a new library.
            ObjectDisposedException.ThrowIf(disposed != 0, this);
            if (revision != hostShareRevision)
                throw new InvalidOperationException(
                    "The shared library changed during publication. Try publishing again.");
            // At most 10000 entries are published. Files.Count minus that is reported as skipped,
            // so 12000 scanned files return (10000, 2000); files the scan dropped also count as
            // skipped.
            var published = entries.Take(10000).ToArray();
            // An existing upload manager is reused so running uploads survive a republish. Only
            // the first publish creates one, from the given slots and callbacks.
            var uploads = secondaries.LocalLibrary?.Uploads
                ?? new WpnUpload(0, diagnostic, status, slots, true);
            uploads.IsIgnored = IsIgnoredUser;
            uploads.SetSlotLimit(slots);
            uploads.SetRateLimit(uploadRate);
            uploads.RestrictFiles(files);
            uploads.SetFiles(published);
            secondaries.LocalLibrary = new(
                identity.Name, (ushort)speed, published, uploads);
            return (published.Length, files.Count - published.Length);
        }
    }

    /// <summary>Restricts the published library to the given files.</summary>
    public void RestrictHostLibrary(IReadOnlyList<SharedFile> files)
    {
        lock (hostShareGate)
        {
            // Bumped even when nothing is published yet, so a publish that is mid-scan fails
            // instead of undoing this restriction.
            hostShareRevision++;
            var local = secondaries.LocalLibrary;
            if (local is null) return;
            local.Uploads.RestrictFiles(files);
            // Paths are matched case-insensitively. Published entries without a local path are
            // always dropped.
            var paths = files.Select(static file => file.Path)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // A new record with filtered Files is swapped in, so readers never see a half-filtered
            // list.
            secondaries.LocalLibrary = local with
            {
                Files = [.. local.Files.Where(
                    file => file.LocalPath is { } path && paths.Contains(path))]
            };
        }
    }

    /// <summary>Sends a private message and waits for its acknowledgements.</summary>
    public async Task<string> SendPrivateAsync(
        WpnRecipient sender, WpnRecipient recipient, string text)
    {
        // One 15-second timeout covers waiting for the exchange semaphore as well as every send
        // and read.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        var token = timeout.Token;
        await udpExchange.WaitAsync(token);
        try
        {
            var replies = StartUdpExchange();
            var addressBytes = new byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(addressBytes, recipient.PrimaryAddress);
            var endpoint = new IPEndPoint(new IPAddress(addressBytes),
                recipient.PrimaryPort);
            // Counts requests: the first callback call waits for subtype 66 and every later call
            // waits for 68.
            var stage = 0;
            // Eight random bytes supply the two 32-bit values passed to the message exchange.
            var bytes = RandomNumberGenerator.GetBytes(8);
            return await WpnPrimaryPrivateMessage.SendAsync(async request =>
            {
                var expected = stage++ == 0 ? (byte)66 : (byte)68;
                await udp.SendAsync(request, endpoint, token); while (true)
                {
                var result = await replies.Reader.ReadAsync(token);
                // Datagrams from any endpoint other than the recipient's primary address are
                // ignored.
                if (!result.RemoteEndPoint.Equals(endpoint)) continue;
                var length = result.Buffer.Length;
                // Only replies of 18 to 139 bytes are considered.
                if (length < 18 || length > 139) continue;
                // A copy is decrypted for checking, and the still-encrypted original buffer is
                // what the callback returns.
                var decrypted = result.Buffer.ToArray();
                WpnUdpCipher.Decrypt(decrypted);
                if (decrypted[4] != WpnPrimaryPrivateMessage.Type || decrypted[5] != expected) continue;
                return result.Buffer; }
            }, BinaryPrimitives.ReadUInt32LittleEndian(bytes),
               BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(4)),
               WpnPrimaryUdp.CreateLegacyKey(), sender.Name, recipient.Name, text);
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested)
        {
            // Only this method's own timeout becomes an IOException.
            throw new IOException("The private-message exchange timed out.");
        }
        finally { Volatile.Write(ref udpReplies, null); udpExchange.Release(); }
    }

    /// <summary>Receives UDP and TCP traffic on this session until either stops.</summary>
    public async Task ListenAsync(WpnRecipient identity, CancellationToken token)
    {
        // Stopping either queue cancels the other's outstanding wait.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
        var receiveUdp = ListenUdpAsync(identity, lifetime.Token);
        var receiveTcp = ListenTcpAsync(lifetime.Token);
        // The outer await yields whichever loop finished first, and the inner await rethrows that
        // loop's exception.
        try { await await Task.WhenAny(receiveTcp, receiveUdp); }
        finally
        {
            // Cancelling the shared source stops the other loop. Its outcome is awaited but
            // swallowed, so only the first loop's result propagates.
            lifetime.Cancel();
            try { await Task.WhenAll(receiveTcp, receiveUdp); }
            catch { }
        }
    }

    private async Task ListenUdpAsync(WpnRecipient identity, CancellationToken token)
    {
        // Private-message retention is scoped to this connection.
        var inbox = new WpnPrimaryInbox(identity, IsIgnoredUser);
        while (true)
        {
            var datagram = await ReceiveDatagramAsync(udp.ReceiveAsync, token);
            var length = datagram.Buffer.Length;
            // Datagrams outside 12 to 2048 bytes are dropped.
            if (length < 12 || length > 2048) continue;

            // Only a copy is decrypted, so datagrams forwarded to an exchange stay encrypted for
            // the reader that decrypts them.
            var decrypted = datagram.Buffer.ToArray();
            WpnUdpCipher.Decrypt(decrypted);
            var type = decrypted[4];
            // Types 65 and 67 go to incomingPrimary, which also records the admissions that
            // ServePrimaryPeerAsync later takes.
            if (type is 65 or 67)
            {
                // Answer primary polls only while rooms are listed.
                if (Volatile.Read(ref listedRooms).Length == 0)
                    continue;
                var response = incomingPrimary.Receive(
                    datagram.RemoteEndPoint, decrypted, Environment.TickCount64);
                if (response is null) continue;
                WpnUdpCipher.Encrypt(response);
                // Send failures are ignored so that one bad endpoint does not end the receive
                // loop.
                try { await udp.SendAsync(response, datagram.RemoteEndPoint, token); }
                catch (SocketException) { }
                continue;
            }
            // Room replies and private-message acknowledgements go to the pending exchange, if
            // there is one. Without one, they fall through to the check below and are dropped.
            if ((type == WpnPrimaryUdp.RoomReply || (type == WpnPrimaryPrivateMessage.Type && decrypted[5] is 66 or 68))
                && Volatile.Read(ref udpReplies) is { } pending)
            {
                // Deliver replies to the pending exchange.
                pending.Writer.TryWrite(datagram);
                continue;
            }
            // What remains for the inbox is only private-message subtypes 65 and 67.
            if (type != WpnPrimaryPrivateMessage.Type || decrypted[5] is not 65 and not 67) continue;
            var (reply, message) = inbox.Receive(
                datagram.RemoteEndPoint, decrypted, Environment.TickCount64);
            // The handler runs synchronously on the receive loop, before any reply is sent.
            if (message is not null) PrivateMessage?.Invoke(message);
            if (reply is null) continue;
            WpnUdpCipher.Encrypt(reply);
            try { await udp.SendAsync(reply, datagram.RemoteEndPoint, token); }
            catch (SocketException) { }
        }
    }

    /// <summary>
    /// Awaits one receive through the given delegate; ListenUdpAsync passes udp.ReceiveAsync.
    /// </summary>
    internal static async ValueTask<UdpReceiveResult> ReceiveDatagramAsync(
        Func<CancellationToken, ValueTask<UdpReceiveResult>> receive,
        CancellationToken token) => await receive(token);

    // Reads every unsolicited TCP request on the same session.
    private async Task ListenTcpAsync(CancellationToken token)
    {
        var stream = tcp.GetStream();
        // Set two seconds in the past so that the first channel-list request passes the two-second
        // spacing check.
        var lastAttempt = System.Diagnostics.Stopwatch.GetTimestamp()
            - 2 * System.Diagnostics.Stopwatch.Frequency;
        await foreach (var request in
            WpnPrimaryRequest.ReadSessionAsync(stream, cipher, openingFrame, token))
        {
            // The room list is read once per request and used as the snapshot for all replies to
            // it.
            var rooms = Volatile.Read(ref listedRooms);
            if (rooms.Length == 0 || !request.IsChannelList
                || System.Diagnostics.Stopwatch.GetElapsedTime(lastAttempt)
                    < TimeSpan.FromSeconds(2)
                || request.UdpPort == 0) continue;

            // The requester's UDP endpoint: the request's origin and UDP port.
            var requester = new IPEndPoint(request.Origin, request.UdpPort);
            // Only public IPv4 requesters are verified or answered.
            if (!CanVerifyRequester(requester.Address)) continue;
            // The same request is handled at most once every 30 seconds.
            if (!listingHistory.TryBegin(request, Environment.TickCount64)) continue;
            // Updated only after every filter has passed, so skipped requests do not delay the
            // next real one.
            lastAttempt = System.Diagnostics.Stopwatch.GetTimestamp();
            try
            {
                // Each request gets two seconds for verification and replies. That timeout is
                // swallowed below unless the listen token itself was cancelled.
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                deadline.CancelAfter(TimeSpan.FromSeconds(2));
                // Reply from an OS ephemeral UDP port connected to the requester.
                using var replySocket = new UdpClient(AddressFamily.InterNetwork);
                replySocket.Connect(requester);
                // The cache's own verified peer is trusted without a probe. Any other requester
                // must answer a probe sent from replySocket within the deadline.
                var verified = requester.Equals(verifiedPeer)
                    || await WpnRoomAdvertisement.VerifyRequesterAsync(
                        IncomingTcpPort, probe =>
                    {
                        return SendReceive();
                        async ValueTask<byte[]> SendReceive()
                        {
                            await replySocket.SendAsync(probe, deadline.Token);
                            return (await replySocket.ReceiveAsync(deadline.Token)).Buffer;
                        }
                    });
                if (!verified) continue;
                // Each room is checked against the current list, so a room removed after the
                // snapshot is not advertised. ListingReplySent fires only when ReplyAsync returns
                // true.
                foreach (var room in rooms) if (Volatile.Read(ref listedRooms).Contains(room))
                    if (await WpnRoomAdvertisement.ReplyAsync(request,
                        room.ListingName, room.ListingTopic,
                        room.ParticipantCount, room.ParticipantLimit,
                        (ushort)room.Port, requester, async (_, reply, sendToken) => await replySocket.SendAsync(reply, sendToken), deadline.Token))
                        ListingReplySent?.Invoke();
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
            catch (SocketException) { }
        }
    }
    /// <summary>Lists a single room, or none.</summary>
    public void SetListedRoom(HostedRoom? room) => SetListedRooms(room is null ? [] : [room]);

    /// <summary>Lists up to four rooms.</summary>
    public void SetListedRooms(IReadOnlyList<HostedRoom> rooms)
    {
        // The list is copied to an array, so later changes to the caller's list have no effect.
        if (rooms.Count > 4) throw new ArgumentOutOfRangeException(nameof(rooms), "List up to four rooms.");
        Volatile.Write(ref listedRooms, rooms.ToArray());
    }

    /// <summary>Builds a hosted room that remains reachable through this cache connection.</summary>
    public HostedRoom CreateHostedRoom(
        string name, string owner, bool allowRemote, string banFile,
        Action<string>? diagnostic, int participantLimit) =>
        HostedRoom.OnSharedPort(
            name, owner, IncomingTcpPort, banFile, diagnostic, participantLimit,
            allowRemote);

    /// <summary>Selects the room served on incoming room connections.</summary>
    public void SetHostedRoom(HostedRoom? room) => Volatile.Write(ref servedRoom, room);

    /// <summary>
    /// A HostedRoom connection arriving while no room is served falls to the default case and
    /// completes without serving. Secondary logins get the listed rooms, the cached channel fetch,
    /// an identity with an empty login and the remote address.
    /// </summary>
    private Task ServeIncomingAsync(
        WpnIncomingHandshake.Service service, TcpClient client, byte[] key,
        CancellationToken token) => service switch
    {
        WpnIncomingHandshake.Service.SecondaryLogin =>
            secondaries.ServeAsync(client.GetStream(), key, static (_, _, _, _) => ValueTask.CompletedTask, token,
                GetListedRoomsForSecondary, FetchChannelsForSecondaryAsync,
                CreateIdentity(""),
                (client.Client.RemoteEndPoint as IPEndPoint)?.Address),
        WpnIncomingHandshake.Service.HostedRoom when Volatile.Read(ref servedRoom) is { } room =>
            room.ServeSharedConnectionAsync(client, key, token),
        WpnIncomingHandshake.Service.PrimaryPeer => ServePrimaryPeerAsync(client, key, token),
        _ => Task.CompletedTask
    };

    private async Task ServePrimaryPeerAsync(
        TcpClient client, byte[] key, CancellationToken token)
    {
        // Serve primary peers only while at least one room is listed.
        if (Volatile.Read(ref listedRooms).Length == 0
            || client.Client.RemoteEndPoint is not IPEndPoint endpoint
            || !incomingPrimarySlots.Wait(0)) return;
        try
        {
            // The address must have been admitted by the same incomingPrimary object that answers
            // UDP polls. A null result means no admission and the connection is closed.
            var requester = incomingPrimary.TakeAdmission(
                endpoint.Address, Environment.TickCount64);
            if (requester is null) return;
            var stream = client.GetStream();
            using var handshake = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The five-second limit covers only the handshake, not the peer session that follows.
            handshake.CancelAfter(TimeSpan.FromSeconds(5));
            var peerCipher = await WpnPrimaryHandshake.AcceptClientBlockAsync(
                stream, key, handshake.Token);
            // While registered, the peer receives a mirrored copy of every channel request sent by
            // FetchChannelsAsync.
            incomingPeers.TryAdd(client, peerCipher);
            await WpnRoomAdvertisement.ServeVerifiedPeerAsync(
                stream, peerCipher, requester, () => Volatile.Read(ref listedRooms),
                listingHistory,
                async (target, reply, sendToken) =>
                {
                    await udp.SendAsync(reply, target, sendToken);
                    ListingReplySent?.Invoke();
                },
                token);
        }
        finally
        {
            // The try block begins after the slot is taken, so the slot is released on every path,
            // including the early return on a missing admission.
            incomingPeers.TryRemove(client, out _);
            incomingPrimarySlots.Release();
        }
    }

    /// <summary>
    /// Returns an empty list when the cache reported no IPv4 address. Otherwise each room is
    /// described at its address for the observed address.
    /// </summary>
    private IReadOnlyList<WpnChannel> GetListedRoomsForSecondary() =>
        observedAddress.Equals(IPAddress.Any) ? [] :
        [.. Volatile.Read(ref listedRooms).Select(
            room => room.Describe(room.AddressFor(observedAddress)))];

    private async Task<IReadOnlyList<WpnChannel>> FetchChannelsForSecondaryAsync(CancellationToken token)
    {
        // Reuse a just-refreshed response so concurrent logins do not issue
        // duplicate enumerations.
        var now = Environment.TickCount64;
        // Unchecked subtraction keeps the comparison right across tick wraparound. A refresh at
        // tick 1000 is valid until 41000, so a call at 20000 gives -21000 and returns the cache.
        if (unchecked(now - Volatile.Read(ref secondaryChannelsValidUntil)) < 0)
            return secondaryChannels;
        await secondaryChannelRefresh.WaitAsync(token);
        try
        {
            now = Environment.TickCount64;
            // Checked again after taking the semaphore, since a call waiting behind a refresh can
            // then reuse that result.
            if (unchecked(now - Volatile.Read(ref secondaryChannelsValidUntil)) < 0)
                return secondaryChannels;
            // If the fetch throws, the cache and its deadline stay as they were and the error
            // reaches the caller.
            var latest = await FetchChannelsAsync(token, TimeSpan.FromSeconds(8));
            // The list is stored before the deadline is published, so a reader that sees a fresh
            // deadline also sees this list.
            secondaryChannels = latest;
            Volatile.Write(ref secondaryChannelsValidUntil,
                unchecked(now + 40000L));
            return latest;
        }
        finally { secondaryChannelRefresh.Release(); }
    }

    private static bool CanVerifyRequester(IPAddress address)
    {
        var bytes = address.GetAddressBytes();
        if (bytes.Length != 4) return false;
        return bytes is not ([0, ..] or [>= 224, ..] or [10, ..] or [127, ..]
            or [169, 254, ..]
            or [172, >= 16 and <= 31, ..]
            or [192, 168, ..]
            or [100, >= 64 and <= 127, ..]);
    }

    /// <summary>Requests the channel list.</summary>
    public Task<IReadOnlyList<WpnChannel>> FetchChannelsAsync(CancellationToken token)
        => FetchChannelsAsync(token, TimeSpan.FromSeconds(10));

    internal async Task<IReadOnlyList<WpnChannel>> FetchChannelsAsync(
        CancellationToken token, TimeSpan replyWindow)
    {
        // Channel replies are addressed to the observed address, so none can be requested without
        // an IPv4 one.
        if (observedAddress.Equals(IPAddress.Any))
            throw new InvalidDataException(
                "The primary cache did not report an IPv4 address for channel replies.");
        await udpExchange.WaitAsync(token);
        try
        {
            // The reply channel is created before the request is sent, so early replies are not
            // lost.
            var replies = StartUdpExchange();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(replyWindow);
            // This random id is passed with every reply to ReadRoomReply.
            var id = BinaryPrimitives.ReadUInt32LittleEndian(RandomNumberGenerator.GetBytes(4));
            var request = WpnPrimaryRequest.CreateChannelList(
                observedAddress, incomingUdpPort, IncomingTcpPort, id);
            // A plaintext copy is taken before the cache cipher encrypts the request in place.
            // Each peer later encrypts its own copy with its own cipher.
            var peerFrame = request.ToArray();
            var stream = tcp.GetStream();
            // Checked before encrypting, since after Encrypt the cipher has advanced and the frame
            // must be written.
            token.ThrowIfCancellationRequested();
            // A failed write leaves the cipher out of step, so the stream is
            // torn down.
            using var writeDeadline = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            cipher.Encrypt(request);
            try { await stream.WriteAsync(request, writeDeadline.Token); }
            catch
            {
                tcp.Dispose();
                throw;
            }
            // Peers are written to concurrently, and each peer handles its own failures.
            await Task.WhenAll(incomingPeers.ToArray()
                .Select(peer => SendChannelRequestAsync(peer, peerFrame,
                    timeout.Token)));
            var channels = new Dictionary<string, WpnChannel>(StringComparer.OrdinalIgnoreCase);
            try
            {
            // Collects replies until 5000 distinct names arrive or the reply window ends.
            while (channels.Count < 5000)
            {
                var result = await replies.Reader.ReadAsync(timeout.Token);
                var length = result.Buffer.Length;
                if (length < 22 || length > 2048) continue;
                // Decrypted in place, since this buffer belongs to the datagram and has no other
                // reader.
                WpnUdpCipher.Decrypt(result.Buffer);
                var room = WpnPrimaryUdp.ReadRoomReply(
                    result.Buffer, result.RemoteEndPoint.Address, id);
                // Names are compared case-insensitively, and a later reply replaces an earlier one
                // with the same name.
                if (room is not null) channels[room.Name] = room;
            }
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
            }
            return [.. channels.Values];
        }
        finally { Volatile.Write(ref udpReplies, null); udpExchange.Release(); }
    }

    // Mirror channel requests to each connected TCP peer. A peer whose write
    // fails is dropped while the cache and the other peers remain linked.
    private static async Task SendChannelRequestAsync(
        KeyValuePair<TcpClient, WinMxChatCipher> peer, byte[] frame, CancellationToken token)
    {
        // Already-cancelled requests are skipped without touching the peer's cipher.
        if (token.IsCancellationRequested) return;
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(TimeSpan.FromSeconds(2));
            // Copied because Encrypt works in place and each peer advances its own cipher state.
            var request = frame.ToArray();
            var stream = peer.Key.GetStream();
            peer.Value.Encrypt(request);
            await stream.WriteAsync(request, deadline.Token);
        }
        catch (Exception ex) when (ex is IOException or SocketException
            or InvalidOperationException or OperationCanceledException) { peer.Key.Dispose(); }
    }
    public void Dispose() => Stop(keepRoomSessions: false);

    /// <summary>Stops after the cache connection is lost, keeping room sessions.</summary>
    public void StopAfterUpstreamLoss() => Stop(keepRoomSessions: true);

    private void Stop(bool keepRoomSessions)
    {
        // Only the first call to Dispose or StopAfterUpstreamLoss does any work.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        // The library is cleared under the publication lock, and disposed is already set, so a
        // publish that enters the lock afterwards throws.
        lock (hostShareGate)
        {
            secondaries.LocalLibrary?.Uploads.Dispose();
            secondaries.LocalLibrary = null;
        }
        // Existing room sessions are kept after upstream loss.
        incoming.StopAsync(keepRoomSessions);
        // Closing the sockets ends the receive loops and any pending exchanges that are using
        // them.
        tcp.Dispose(); udp.Dispose();
    }
    /// <summary>
    /// Reads whichever set SetIgnoredUsers stored most recently.
    /// </summary>
    private bool IsIgnoredUser(string name) => Volatile.Read(ref ignoredUsers).Contains(name);
}
