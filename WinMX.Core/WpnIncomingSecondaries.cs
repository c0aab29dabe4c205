/*
 * Runs the primary's side of each secondary link. A semaphore caps how many links are served at
 * once. Each link gets a timed handshake and login, then a number from 1 to 65535 that is added to
 * its name, and then a loop that reads frames and either answers them from shared state or hands
 * them to the relay. The tables of connected peers and reserved numbers are shared by every link,
 * as are two pending tables, each with its own lock. The pending tables hold messages and
 * downloads that wait up to 15 seconds for the other side to confirm before a result goes back to
 * the peer that started them.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace WinMX.Core;

internal sealed class WpnIncomingSecondaries
{
    /// <summary>
    /// The 4003 handler writes an entry only while the count is below this cap, so once a peer
    /// reaches it, even entries for paths it already shares are no longer updated.
    /// </summary>
    private const int MaximumSharesPerPeer = 10000;
    /// <summary>
    /// Caps the result frames one search request gets, counted over the host library and all peers
    /// together, with the host counted first.
    /// </summary>
    private const int MaximumLocalSearchResults = 100;

    /// <summary>
    /// Starts with every slot free. ServeAsync takes a slot without waiting, so a link that arrives
    /// when all slots are taken is returned at once with nothing read or written. The SemaphoreSlim
    /// constructor throws for a capacity of zero or less.
    /// </summary>
    private readonly SemaphoreSlim slots;
    /// <summary>
    /// Keyed by the assigned number. FindPeer and SearchAsync read it without a lock.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<ushort, OnlinePeer> connected;
    /// <summary>
    /// Numbers reserved under a lock on this set. A number is reserved before the peer is published
    /// in connected and freed only after the peer is removed, so two live links never share a
    /// number.
    /// </summary>
    private readonly HashSet<ushort> allocated;
    /// <summary>
    /// Keyed by the 24-character hex form of the 12 random bytes that the 5110 frame carries and
    /// the 5199 acknowledgement returns.
    /// </summary>
    private readonly Dictionary<string, PendingMessage> pendingMessages;
    /// <summary>
    /// The path in the key is compared ordinally, unlike share lookups, which ignore case.
    /// </summary>
    private readonly Dictionary<(ushort Downloader, ushort Uploader, string Path), PendingDownload> pendingDownloads;
    /// <summary>
    /// The last number issued. It is read and written only under the lock on allocated.
    /// </summary>
    private ushort nextId;
    /// <summary>
    /// Read and written through LocalLibrary with volatile access, so a library swapped in by
    /// another thread is seen by running links.
    /// </summary>
    private HostLibrary? hostLibrary;

    public WpnIncomingSecondaries(int capacity)
    {
        slots = new(capacity, capacity);
        connected = [];
        allocated = [];
        pendingMessages = [];
        pendingDownloads = [];
    }

    internal int Count => connected.Count;
    internal HostLibrary? LocalLibrary
    {
        get => Volatile.Read(ref hostLibrary);
        set => Volatile.Write(ref hostLibrary, value);
    }

    /// <summary>
    /// Matches only the single configured library, and ignores case in the name.
    /// </summary>
    private HostLibrary? FindHost(string name) => LocalLibrary is { } current && current.Name.Equals(name, StringComparison.OrdinalIgnoreCase) ? current : null;

    internal sealed record Peer(ushort Id, string Name, ushort Speed, ushort TransferPort);
    internal sealed record HostLibrary(string Name, ushort Speed, WpnShareEntry[] Files, WpnUpload Uploads);
    /// <summary>
    /// Records compare by value, including the Shares dictionary reference. A copy made with a with
    /// expression shares the same dictionary as the record it came from.
    /// </summary>
    private sealed record OnlinePeer(Peer Peer, long ConnectedAt, Func<byte[], Task> Send, IPAddress? Address)
    {
        internal ConcurrentDictionary<string, WpnShareEntry> Shares { get; } = new(StringComparer.OrdinalIgnoreCase);
    }
    private sealed record PendingMessage(OnlinePeer Sender, OnlinePeer Receiver, WpnRecipient Target, long ExpiresAt);
    private sealed record PendingDownload(OnlinePeer Downloader, OnlinePeer Uploader, WpnRecipient Source, long ExpiresAt, bool Confirmed = false);

    /// <summary>
    /// Serves one secondary: the key-block answer, the login (answered with 1120 carrying the
    /// number that completes its name), then every frame until the link closes. Frames this
    /// primary cannot answer go to relay.
    /// </summary>
    internal async Task ServeAsync(Stream stream, byte[] key,
        Func<ushort, byte[], string, CancellationToken, ValueTask> relay, CancellationToken token,
        Func<IReadOnlyList<WpnChannel>> listedRooms,
        Func<CancellationToken, Task<IReadOnlyList<WpnChannel>>> fetchChannels,
        WpnRecipient primary, IPAddress? address)
    {
        // When no slot is free the method returns before the try block, so the finally block never
        // releases a slot it did not take.
        if (!slots.Wait(0)) return;
        OnlinePeer? self = null;
        var background = new List<Task>();
        try
        {
            WinMxChatCipher cipher;
            ushort type;
            byte[] fields;
            using (var signIn = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // A single 10-second limit covers both the key-block handshake and the first
                // frame.
                signIn.CancelAfter(TimeSpan.FromSeconds(10));
                cipher = await WpnPrimaryHandshake.AcceptClientBlockAsync(stream, key, signIn.Token).ConfigureAwait(false);
                (type, fields) = await WpnChannelBrowser.ReadFrameAsync(stream, cipher, signIn.Token).ConfigureAwait(false);
            }
            // If the first frame is not a valid login, the method returns with self still null.
            // The finally block then only releases the slot.
            if (type != WpnChannelBrowser.LoginType || WpnChannelBrowser.ReadLogin(fields) is not { } login) return;
            // Frames reach this link from its own loop, from the background channel task and from
            // other links' handlers. The lock keeps each encrypt-and-write pair whole and in
            // order, so the cipher state matches the bytes on the stream.
            var writer = new SemaphoreSlim(1);
            async Task Send(byte[] frame)
            {
                await writer.WaitAsync(token).ConfigureAwait(false);
                // Any failed or timed-out write disposes the stream, which also makes the pending
                // read in the loop fail and ends the link.
                try
                {
                    using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                    deadline.CancelAfter(TimeSpan.FromSeconds(10));
                    cipher.Encrypt(frame);
                    await stream.WriteAsync(frame, deadline.Token).ConfigureAwait(false);
                }
                catch { stream.Dispose(); throw; }
                finally { writer.Release(); }
            }
            ushort id;
            lock (allocated)
            {
                // The expression maps 65535 to 1 and every other value to the next one, so 0 is
                // never issued. Numbers still held by live links are skipped.
                do nextId = (ushort)(nextId % 65535 + 1); while (allocated.Contains(nextId));
                id = nextId;
                allocated.Add(id);
            }
            // For example, the base name Bob with number 42 becomes Bob_00042.
            self = new(new(id, Named(login.BaseName, id), login.Speed, login.UploadPort), Environment.TickCount64, Send, address);
            connected[id] = self;
            // The assigned number is sent before any further frame is read, so the secondary
            // learns its full name first.
            await Send(NameFrame(id)).ConfigureAwait(false);
            // The loop has no normal exit. It ends only when a read, a send or the relay throws,
            // and the finally block then runs.
            while (true)
            {
                (type, fields) = await WpnChannelBrowser.ReadFrameAsync(stream, cipher, token).ConfigureAwait(false);
                switch (type)
                {
                    case WpnChannelBrowser.LoginType when WpnChannelBrowser.ReadLogin(fields) is { } rename:
                        // A new login on the same link is a rename: the number is kept.
                        connected[id] = self = self with { Peer = new(id, Named(rename.BaseName, id), rename.Speed, rename.UploadPort) };
                        await Send(NameFrame(id)).ConfigureAwait(false);
                        break;
                    // Share batches add to what the peer already shares, keyed by wire path
                    // without regard to case.
                    case 4003:
                        foreach (var entry in WpnSharedFiles.ReadBatch(fields))
                            if (self.Shares.Count < MaximumSharesPerPeer) self.Shares[entry.WirePath] = entry;
                        break;
                    // 5001 and 7001 are answered here only for a recipient on this primary with no
                    // bytes after it. Any other form goes to the relay.
                    case 5001 when ReadLocalTarget(fields, primary) is { } target:
                        await Send(BuildLocalWhoisReply(target)).ConfigureAwait(false);
                        break;
                    case 7001 when ReadLocalTarget(fields, primary) is { } target:
                        await SendBrowseAsync(self, target).ConfigureAwait(false);
                        break;
                    case 5100 when ReadMessageRequest(fields, primary) is { } message:
                        await ForwardMessageAsync(self, primary, message.Target, message.Message).ConfigureAwait(false);
                        break;
                    case 5199 when ReadMessageAcknowledgement(fields, primary) is { } acknowledgement:
                        await AcknowledgeMessageAsync(self, acknowledgement.Id, acknowledgement.Sender).ConfigureAwait(false);
                        break;
                    case 8001 when ReadTransferTarget(fields, primary, 3) is { } download:
                        // ReadTransferTarget has already checked that exactly three bytes follow
                        // the path. Those three bytes pass through unchanged as the flags.
                        await ForwardDownloadAsync(self, primary, download.Source, download.Path, fields.AsSpan(fields.Length - 3).ToArray()).ConfigureAwait(false);
                        break;
                    // Sent by the uploader to accept a request that was forwarded to it with 8120.
                    case WpnUpload.ConfirmType when ReadTransferTarget(fields, primary, 3) is { } confirmed:
                        await ConfirmDownloadAsync(self, confirmed.Source, confirmed.Path).ConfigureAwait(false);
                        break;
                    // Sent by the downloader to ask an uploader that has no transfer port to
                    // connect back to it.
                    case 8010 when ReadTransferTarget(fields, primary, 0) is { } reverse:
                        await ForwardReverseCallbackAsync(self, primary, reverse.Source, reverse.Path).ConfigureAwait(false);
                        break;
                    case 6000 when WpnSearch.ReadRequest(fields) is { } search:
                        await SearchAsync(self, primary, search.Id, search.Query).ConfigureAwait(false);
                        break;
                    case 9101:
                        // The listed rooms go out with the network's rooms once those are collected, so
                        // the secondary's quiet period cannot end the list between them; the link keeps
                        // being served meanwhile.
                        background.RemoveAll(task => task.IsCompleted);
                        // At most one channel task runs at a time. A 9101 that arrives while one
                        // is still running is dropped.
                        if (background.Count == 0) background.Add(SendNetworkChannelsAsync(Send, listedRooms, fetchChannels, token));
                        break;
                    // These types are accepted and ignored, so they never reach the relay.
                    case 909 or 7002 or 6001 or WpnChannelBrowser.QueueStatusType or WpnChannelBrowser.KeepAliveType:
                        break;
                    default:
                        // The relay gets the peer's current name, which changes after a rename.
                        await relay(type, fields, self.Peer.Name, token).ConfigureAwait(false);
                        break;
                }
            }
        }
        finally
        {
            // self is null only when the login never completed, in which case no number was
            // reserved.
            if (self is not null)
            {
                connected.TryRemove(self.Peer.Id, out _);
                lock (allocated) allocated.Remove(self.Peer.Id);
            }
            // The slot is freed before waiting for background work, so a new link is not held up
            // by a slow channel fetch. Only the listed exception types are swallowed, and any
            // other exception propagates.
            slots.Release();
            try { await Task.WhenAll(background).ConfigureAwait(false); }
            catch (Exception exception) when (exception is IOException or SocketException or OperationCanceledException
                or ObjectDisposedException or InvalidDataException) { }
        }
    }

    /// <summary>
    /// The number is zero-padded to five digits with invariant formatting, so 7 becomes 00007.
    /// </summary>
    private static string Named(string baseName, ushort id) => FormattableString.Invariant($"{baseName}_{id:00000}");

    /// <summary>
    /// The frame carries only the number, as two little-endian bytes. For example, 42 becomes 2A
    /// 00.
    /// </summary>
    private static byte[] NameFrame(ushort id)
    {
        var suffix = new byte[2];
        BinaryPrimitives.WriteUInt16LittleEndian(suffix, id);
        return ChatPacket.Frame(WpnChannelBrowser.NameAssigned, suffix);
    }

    /// <summary>A browse answer: one entry per file of the host library or the peer, then 7110; 7120 for an unknown user.</summary>
    private async Task SendBrowseAsync(OnlinePeer requester, WpnRecipient target)
    {
        // The host library is checked before the peers. When neither has the name, the answer is a
        // lone 7120 frame.
        IEnumerable<WpnShareEntry>? files = FindHost(target.Name)?.Files ?? FindPeer(target.Name)?.Shares.Values;
        if (files is null)
        {
            await requester.Send(WpnSession.BuildLookupRequest(7120, target)).ConfigureAwait(false);
            return;
        }
        // Each file goes out as its own 7100 frame. Enumerating a peer's ConcurrentDictionary is
        // allowed while that peer adds shares.
        foreach (var file in files) await requester.Send(BuildBrowseEntry(target, file)).ConfigureAwait(false);
        await requester.Send(WpnSession.BuildLookupRequest(7110, target)).ConfigureAwait(false);
    }

    /// <summary>Answers a search from the host library and the other secondaries' shares.</summary>
    private async Task SearchAsync(OnlinePeer requester, WpnRecipient primary, uint id, string query)
    {
        // The query is lazy. The requester's own shares are left out, and Take stops enumerating
        // once 100 matches are found.
        var owners = connected.Values.Where(peer => peer != requester)
            .Select(peer => (Name: peer.Peer.Name, Files: (IEnumerable<WpnShareEntry>)peer.Shares.Values));
        if (LocalLibrary is { } host) owners = owners.Prepend((host.Name, host.Files));
        // Each result names its owner on this primary. For example, a match in peer Bob_00042's
        // shares is reported as primary with the Name Bob_00042.
        var results = owners.SelectMany(owner => owner.Files.Where(file => WpnSearch.Matches(query, file))
                .Select(file => WpnSearch.Result(id, primary with { Name = owner.Name }, file)))
            .Take(MaximumLocalSearchResults).ToArray();
        foreach (var result in results) await requester.Send(result).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends the listed rooms and then the fetched rooms as one run of channel frames.
    /// </summary>
    private static async Task SendNetworkChannelsAsync(Func<byte[], Task> send, Func<IReadOnlyList<WpnChannel>> listedRooms,
        Func<CancellationToken, Task<IReadOnlyList<WpnChannel>>> fetchChannels, CancellationToken token)
    {
        IReadOnlyList<WpnChannel> rooms;
        // Without an observed address, or when the cache link fails, only the listed rooms are sent.
        try { rooms = await fetchChannels(token).ConfigureAwait(false); }
        catch (Exception exception) when (exception is InvalidDataException or IOException or SocketException
            or OperationCanceledException or ObjectDisposedException) { rooms = []; }
        // listedRooms is read only after the fetch finishes, so it reflects the rooms listed at
        // that point.
        foreach (var room in listedRooms().Concat(rooms)) await send(WpnChannelBrowser.BuildChannel(room)).ConfigureAwait(false);
    }

    /// <summary>
    /// Accepts a recipient on this primary followed by a path of 1 to 1024 characters with no
    /// control characters or double quotes, and then exactly trailingBytes bytes.
    /// </summary>
    private static (WpnRecipient Source, string Path)? ReadTransferTarget(ReadOnlySpan<byte> payload, WpnRecipient primary, int trailingBytes) => WpnSession.ReadLookupRecipient(ref payload, out var source) && source is not null && source.PrimaryAddress == primary.PrimaryAddress && source.PrimaryPort == primary.PrimaryPort && WpnDownload.ReadString(ref payload, out var path) && payload.Length == trailingBytes && path.Length is >= 1 and <= 1024 && !path.Any(c => char.IsControl(c) || c == '"') ? (source, path) : null;

    /// <summary>
    /// There are two routes. A download from the host library is confirmed locally and answered
    /// with 8130 at once. A download from a peer is recorded as pending and forwarded to the
    /// uploader as 8120.
    /// </summary>
    private async Task ForwardDownloadAsync(OnlinePeer downloader, WpnRecipient primary, WpnRecipient source, string path, byte[] flags)
    {
        if (FindHost(source.Name) is { } host)
        {
            // The text is the primary handle, the downloader's name and the path, each followed by
            // a NUL. The three flag bytes come after it.
            byte[] metadata = Encoding.Latin1.GetBytes(FormattableString.Invariant($"{primary.Handle}\0{downloader.Peer.Name}\0{path}\0"));
            if (host.Uploads.Confirm([.. metadata, .. flags]) is not null)
            {
                byte[] callback = Encoding.Latin1.GetBytes(FormattableString.Invariant($"{downloader.Peer.Name}\0{source.Handle}\0{source.Name}\0{path}\0"));
                byte[] endpoint = new byte[6];
                // The endpoint holds six bytes: the primary's address as a little-endian uint32,
                // then the host upload port at offset 4.
                BinaryPrimitives.WriteUInt32LittleEndian(endpoint, primary.PrimaryAddress);
                BinaryPrimitives.WriteUInt16LittleEndian(endpoint.AsSpan(4), host.Uploads.Port);
                await TrySendAsync(downloader, ChatPacket.Frame(8130, [.. callback, .. endpoint]));
            }
            return;
        }
        // The target must be connected, must not be the downloader, must have an address and must
        // share the exact path. A target with no transfer port is accepted only if the downloader
        // can take a reverse callback (&& binds tighter than ||). Otherwise the downloader is
        // refused with 8140 (an empty reason), so it does not wait for an offer.
        if (FindPeer(source.Name) is not { } uploader || uploader == downloader || uploader.Address is null || !uploader.Shares.ContainsKey(path) || uploader.Peer.TransferPort == 0 && !CanReceiveCallback(downloader))
        {
            await TrySendAsync(downloader, BuildRefusal(source, path));
            return;
        }
        // The key ties a request to both numbers and the exact path, so the same downloader can
        // have one pending request per uploader and file.
        var key = (downloader.Peer.Id, uploader.Peer.Id, path);
        long now = Environment.TickCount64;
        lock (pendingDownloads)
        {
            // Expired entries are cleared on every new request, so the table needs no timer.
            foreach (var pending in pendingDownloads.Where(entry => entry.Value.ExpiresAt <= now).Select(entry => entry.Key).ToArray())
            {
                pendingDownloads.Remove(pending);
            }
            // When the table is full, or the same request is already pending, the method returns
            // without a reply to the downloader.
            if (pendingDownloads.Count >= 256 || !pendingDownloads.TryAdd(key, new(downloader, uploader, source, now + 15_000)))
            {
                return;
            }
        }
        byte[] request = Encoding.Latin1.GetBytes(FormattableString.Invariant($"{primary.Handle}\0{downloader.Peer.Name}\0{path}\0"));
        // If the request cannot be delivered, the slot is freed so a retry is not blocked as a
        // duplicate, and the downloader is refused.
        if (!await TrySendAsync(uploader, ChatPacket.Frame(8120, [.. request, .. flags])))
        {
            lock (pendingDownloads)
            {
                pendingDownloads.Remove(key);
            }
            await TrySendAsync(downloader, BuildRefusal(source, path));
        }
    }

    /// <summary>
    /// Runs when the uploader confirms. A pending request is matched only while it is unexpired,
    /// still unconfirmed and recorded for these same two records. The downloader then gets an 8130
    /// frame with the uploader's IPv4 address and transfer port.
    /// </summary>
    private async Task ConfirmDownloadAsync(OnlinePeer uploader, WpnRecipient requester, string path)
    {
        if (FindPeer(requester.Name) is not { } downloader || uploader.Address is null)
        {
            return;
        }
        var key = (downloader.Peer.Id, uploader.Peer.Id, path);
        PendingDownload pending;
        lock (pendingDownloads)
        {
            if (!pendingDownloads.TryGetValue(key, out pending!) || pending.ExpiresAt <= Environment.TickCount64 || pending.Confirmed || pending.Downloader != downloader || pending.Uploader != uploader)
            {
                return;
            }
            // An uploader with no transfer port keeps the entry, marked confirmed, so that a later
            // 8010 from the downloader can find it. Otherwise the entry is used up here.
            if (uploader.Peer.TransferPort == 0)
            {
                pendingDownloads[key] = pending with { Confirmed = true };
            }
            else
            {
                pendingDownloads.Remove(key);
            }
        }
        byte[] callback = Encoding.Latin1.GetBytes(FormattableString.Invariant($"{downloader.Peer.Name}\0{pending.Source.Handle}\0{pending.Source.Name}\0{path}\0"));
        byte[] endpoint = new byte[6];
        // Only a 4-byte IPv4 address fits. When the address cannot be written, no 8130 is sent.
        if (!uploader.Address.TryWriteBytes(endpoint, out int written) || written != 4)
        {
            return;
        }
        BinaryPrimitives.WriteUInt16LittleEndian(endpoint.AsSpan(4), uploader.Peer.TransferPort);
        await TrySendAsync(downloader, ChatPacket.Frame(8130, [.. callback, .. endpoint]));
    }

    /// <summary>
    /// Sends 8150 to a port-less uploader with the downloader's address and transfer port. This
    /// happens only when the matching pending entry was confirmed first, and the entry is removed
    /// so it works once.
    /// </summary>
    private async Task ForwardReverseCallbackAsync(OnlinePeer downloader, WpnRecipient primary, WpnRecipient source, string path)
    {
        if (FindPeer(source.Name) is not { } target || target.Peer.TransferPort != 0 || !CanReceiveCallback(downloader))
        {
            return;
        }
        var key = (downloader.Peer.Id, target.Peer.Id, path);
        lock (pendingDownloads)
        {
            if (!pendingDownloads.TryGetValue(key, out var pending) || !pending.Confirmed || pending.ExpiresAt <= Environment.TickCount64 || pending.Downloader != downloader || pending.Uploader != target)
            {
                return;
            }
            pendingDownloads.Remove(key);
        }
        var request = Encoding.Latin1.GetBytes(FormattableString.Invariant($"{target.Peer.Name}\0{primary.Handle}\0{downloader.Peer.Name}\0{path}\0"));
        var endpoint = new byte[6];
        // CanReceiveCallback has already required a non-null address.
        downloader.Address!.GetAddressBytes().CopyTo(endpoint, 0);
        BinaryPrimitives.WriteUInt16LittleEndian(endpoint.AsSpan(4), downloader.Peer.TransferPort);
        await TrySendAsync(target, ChatPacket.Frame(8150, [.. request, .. endpoint]));
    }

    /// <summary>
    /// The peer must have a transfer port and an address that IsPublicCallbackAddress accepts.
    /// </summary>
    private static bool CanReceiveCallback(OnlinePeer peer) => peer.Peer.TransferPort != 0 && peer.Address is { } address && WpnUpload.IsPublicCallbackAddress(address);

    /// <summary>
    /// Accepts a recipient on this primary, then a message of 1 to 500 characters with no control
    /// characters and nothing after it.
    /// </summary>
    private static (WpnRecipient Target, string Message)? ReadMessageRequest(ReadOnlySpan<byte> payload, WpnRecipient primary) => WpnSession.ReadLookupRecipient(ref payload, out var target) && target is not null && target.PrimaryAddress == primary.PrimaryAddress && target.PrimaryPort == primary.PrimaryPort && WpnDownload.ReadString(ref payload, out var message) && payload.IsEmpty && message.Length is >= 1 and <= 500 && !message.Any(char.IsControl) ? (target, message) : null;

    /// <summary>
    /// Replies to the sender go through its own Send, so a failure there propagates to the sender's
    /// read loop. A failure on the receiver's side becomes "User not reachable" instead.
    /// </summary>
    private async Task ForwardMessageAsync(OnlinePeer sender, WpnRecipient primary, WpnRecipient target, string message)
    {
        if (FindPeer(target.Name) is not { } receiver)
        {
            await sender.Send(BuildDelivery(target, "User not found"));
            return;
        }
        byte[] idBytes = RandomNumberGenerator.GetBytes(12);
        string id = Convert.ToHexString(idBytes);
        bool added;
        lock (pendingMessages)
        {
            long now = Environment.TickCount64;
            foreach (var expired in pendingMessages.Where(entry => entry.Value.ExpiresAt <= now).ToArray())
            {
                pendingMessages.Remove(expired.Key);
            }
            // The table holds at most 256 live entries. A full table or a colliding id gives
            // "Primary busy".
            added = pendingMessages.Count < 256 && pendingMessages.TryAdd(id, new(sender, receiver, target, now + 15_000));
        }
        if (!added)
        {
            await sender.Send(BuildDelivery(target, "Primary busy"));
            return;
        }
        byte[] body = Encoding.Latin1.GetBytes(FormattableString.Invariant($"{primary.Handle}\0{sender.Peer.Name}\0{message}\0"));
        if (!await TrySendAsync(receiver, ChatPacket.Frame(5110, [.. idBytes, .. body])))
        {
            lock (pendingMessages)
            {
                pendingMessages.Remove(id);
            }
            await sender.Send(BuildDelivery(target, "User not reachable"));
        }
    }

    private static (string Id, WpnRecipient Sender)? ReadMessageAcknowledgement(ReadOnlySpan<byte> payload, WpnRecipient primary)
    {
        // At least 13 bytes must remain: 12 for the id and at least one for the status string.
        if (!WpnSession.ReadLookupRecipient(ref payload, out var sender) || sender is null || sender.PrimaryAddress != primary.PrimaryAddress || sender.PrimaryPort != primary.PrimaryPort || payload.Length < 13)
        {
            return null;
        }
        string id = Convert.ToHexString(payload[..12]);
        payload = payload[12..];
        // The acknowledgement counts only when the status is exactly "SENT" and no bytes follow
        // it.
        return WpnDownload.ReadString(ref payload, out var status) && payload.IsEmpty && status == "SENT" ? (id, sender) : null;
    }

    /// <summary>
    /// The entry must belong to this receiver, be unexpired and name the original sender. It is
    /// removed before "SENT" is passed on, so a repeated acknowledgement does nothing.
    /// </summary>
    private async Task AcknowledgeMessageAsync(OnlinePeer receiver, string id, WpnRecipient sender)
    {
        PendingMessage pending;
        lock (pendingMessages)
        {
            if (!pendingMessages.TryGetValue(id, out pending!) || pending.Receiver != receiver || pending.ExpiresAt <= Environment.TickCount64 || !pending.Sender.Peer.Name.Equals(sender.Name, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            pendingMessages.Remove(id);
        }
        await TrySendAsync(pending.Sender, BuildDelivery(pending.Target, "SENT"));
    }

    /// <summary>
    /// The final empty field is the refusal reason.
    /// </summary>
    private static byte[] BuildRefusal(WpnRecipient source, string path) => ChatPacket.Frame(8140, Encoding.Latin1.GetBytes(FormattableString.Invariant($"{source.Handle}\0{source.Name}\0{path}\0\0")));

    private static byte[] BuildDelivery(WpnRecipient target, string status) => ChatPacket.Frame(5101, Encoding.Latin1.GetBytes(FormattableString.Invariant($"{target.Handle}\0{target.Name}\0{status}\0")));

    /// <summary>
    /// Returns false for the listed transport and cancellation failures. Other exceptions
    /// propagate.
    /// </summary>
    private static async Task<bool> TrySendAsync(OnlinePeer peer, byte[] frame)
    {
        try
        {
            await peer.Send(frame);
            return true;
        }
        catch (Exception exception) when (exception is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Accepts only a recipient on this primary with nothing after it.
    /// </summary>
    private static WpnRecipient? ReadLocalTarget(ReadOnlySpan<byte> payload, WpnRecipient localPrimary) => WpnSession.ReadLookupRecipient(ref payload, out var target) && target is not null && payload.IsEmpty && target.PrimaryAddress == localPrimary.PrimaryAddress && target.PrimaryPort == localPrimary.PrimaryPort ? target : null;

    /// <summary>
    /// A linear scan that ignores case. When more than one peer has the name, the first one found
    /// is used.
    /// </summary>
    private OnlinePeer? FindPeer(string name) => connected.Values.FirstOrDefault(entry => entry.Peer.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    private byte[] BuildLocalWhoisReply(WpnRecipient target)
    {
        var peer = FindPeer(target.Name);
        var host = FindHost(target.Name);
        if (peer is null && host is null)
        {
            return WpnSession.BuildLookupRequest(5003, target);
        }
        // If the host and a peer share a name, the host's values win. Uptime is in seconds,
        // clamped to uint.MaxValue (90,500 ms after connecting gives 90), and zero for the host.
        return BuildWhoisReply(target, host?.Speed ?? peer!.Peer.Speed,
            peer is null ? 0 : (uint)Math.Min(uint.MaxValue, (Environment.TickCount64 - peer.ConnectedAt) / 1000),
            (uint)(host?.Files.Length ?? peer!.Shares.Count));
    }

    /// <summary>
    /// Builds a 5002 reply from the given values. A share count above 65535 keeps only its low 16
    /// bits.
    /// </summary>
    internal static byte[] BuildWhoisReply(WpnRecipient target, ushort speed, uint onlineSeconds, uint shareCount)
    {
        byte[] recipient = Encoding.Latin1.GetBytes(target.Handle + "\0" + target.Name + "\0");
        // The layout is speed at 0, uptime seconds at 2 and share count at 6. Bytes 8 to 12 stay
        // zero.
        byte[] suffix = new byte[13];
        BinaryPrimitives.WriteUInt16LittleEndian(suffix, speed);
        BinaryPrimitives.WriteUInt32LittleEndian(suffix.AsSpan(2), onlineSeconds);
        BinaryPrimitives.WriteUInt16LittleEndian(suffix.AsSpan(6), (ushort)shareCount);
        return ChatPacket.Frame(5002, [.. recipient, .. suffix]);
    }

    internal static byte[] BuildBrowseEntry(WpnRecipient target, WpnShareEntry file)
    {
        byte[] result = Encoding.Latin1.GetBytes(FormattableString.Invariant($"{target.Handle}\0{target.Name}\0{file.WirePath}\0"));
        // The hash is decoded from hex into the first 16 bytes, so it must be valid hex of at most
        // 16 bytes. The size is written at offsets 16 and 20.
        byte[] metadata = new byte[24];
        Convert.FromHexString(file.Hash).CopyTo(metadata, 0);
        BinaryPrimitives.WriteUInt32LittleEndian(metadata.AsSpan(16), file.Size);
        BinaryPrimitives.WriteUInt32LittleEndian(metadata.AsSpan(20), file.Size);
        return ChatPacket.Frame(7100, [.. result, .. metadata]);
    }
}
