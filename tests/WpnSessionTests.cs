/*
 * Runs WpnSession secondaries through the loopback peer cache to one shared primary, checking
 * sign-in, renaming, private messages, whois, browse, search, downloads and channel lists. It also
 * tests the rules for partial files, source matching and rate limits on their own. Every test that
 * joins first starts the primary once through PrimaryAsync, so the cache lists it before any
 * session signs in. Each session starts its read loop at once, and that loop delivers the replies
 * and raises the events the tests wait on. Shared files are written under a TempFolder and
 * published through ShareAsync, and LookupAsync collects lookups until their final reply type.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using WinMX.Core;

namespace Tests;

/// <summary>
/// The peer-network secondary (WpnSession) against the project's own primary, signed in to the
/// peer cache stand-in, all on loopback; then the rules those jobs rest on.
/// </summary>
public sealed class WpnSessionTests : PeerCacheLoopback
{
    /// <summary>
    /// Started lazily by PrimaryAsync and reused, so all sessions in one test share it.
    /// </summary>
    private WpnPrimaryConnection? primary;

    // ---- jobs against the project's own primary ----------------------------------------------

    [Fact]
    public async Task SignsInThroughTheCacheAndRenames()
    {
        var session = await JoinAsync("Alice");
        var primaryIdentity = (await PrimaryAsync()).CreateIdentity("");
        // The session's name is the nickname plus three digits, an underscore and a five-digit
        // number.
        Assert.Matches("^Alice[0-9]{3}_[0-9]{5}$", session.Identity.Name);
        // Apart from the name, the session's identity is the one its primary gives out.
        Assert.Equal(primaryIdentity with { Name = session.Identity.Name }, session.Identity);

        var changed = new TaskCompletionSource<WpnRecipient>();
        // The handler is registered before the rename so the event cannot be missed.
        session.IdentityChanged += (_, identity) => changed.TrySetResult(identity);
        await session.RenameAsync("Carol", ConnectionType.Cable);
        Assert.Matches("^Carol[0-9]{3}_[0-9]{5}$", session.Identity.Name);
        Assert.Equal(session.Identity, await changed.Task.WaitAsync(timeout.Token));

        // Without the read loop the primary's answer goes unread and the rename times out; the
        // next rename is still sent, and the late answer completes it.
        var quiet = await WpnSession.ConnectAsync(Host, cache.Port, "Dave", ConnectionType.Dsl, _ => { }, timeout.Token);
        owned.Add(quiet);
        // This session never calls ListenAsync, so the rename's answer is never read.
        await Assert.ThrowsAsync<TimeoutException>(() => quiet.RenameAsync("Erin", ConnectionType.Dsl));
        var next = quiet.RenameAsync("Fred", ConnectionType.Dsl);
        _ = quiet.ListenAsync();
        await next;
        Assert.Matches("^Fred[0-9]{3}_[0-9]{5}$", quiet.Identity.Name);
    }

    [Fact]
    public async Task PrivateMessageReachesAnotherSecondaryAndReportsDelivery()
    {
        var alice = await JoinAsync("Alice");
        var bob = await JoinAsync("Bob");
        var received = new TaskCompletionSource<WpnPrivateMessage>();
        bob.PrivateMessage += message => received.TrySetResult(message);
        var delivered = new TaskCompletionSource<(WpnRecipient, string)>();
        alice.DeliveryNotice += (target, status) => delivered.TrySetResult((target, status));

        await alice.SendPrivateAsync(bob.Identity, "Hello Bob");
        var message = await received.Task.WaitAsync(timeout.Token);
        Assert.Equal((alice.Identity, "Hello Bob"), (message.Sender, message.Text));
        Assert.Equal((bob.Identity, "SENT"), await delivered.Task.WaitAsync(timeout.Token));
    }

    [Fact]
    public async Task WhoisAndBrowseShowAnotherSecondarysShares()
    {
        using var folder = new TempFolder();
        var content = Bytes(5000, 7);
        var alice = await JoinAsync("Alice");
        var bob = await JoinAsync("Bob");
        await ShareAsync(alice, folder, content);

        // A whois ends with a single reply of type 5002, whose text counts the shared files.
        var whois = Assert.Single(await LookupAsync(bob, alice.Identity, false));
        Assert.Equal(5002, whois.Type);
        Assert.Contains("Shared files: 1", whois.Text);
        var browse = await LookupAsync(bob, alice.Identity, true);
        // A browse gives one 7100 entry per shared file, then the 7110 that ends it.
        Assert.Equal([7100, 7110], browse.Select(reply => (int)reply.Type));
        // The entry's size and hash equal those built locally from the same bytes; only the owner
        // and the path differ.
        Assert.Equal(Lookup(content) with { Recipient = alice.Identity, Text = browse[0].Text }, browse[0]);
        // The path comes back with backslashes and ends in the Music folder and file name that
        // ShareAsync used.
        Assert.EndsWith(@"\Music\song.mp3", browse[0].Text);
    }

    [Fact]
    public async Task LocalSearchFindsAnotherSecondarysFile()
    {
        using var folder = new TempFolder();
        var alice = await JoinAsync("Alice");
        var bob = await JoinAsync("Bob");
        await ShareAsync(alice, folder, Bytes(5000, 7));

        // The id comes from the session so that results can be matched to this search.
        var id = bob.NewSearchId();
        var found = new TaskCompletionSource<WpnSearchResult>();
        bob.SearchResult += result => found.TrySetResult(result);
        await bob.SearchAsync(id, "song", WpnSearchMode.Any);
        var result = await found.Task.WaitAsync(timeout.Token);
        Assert.Equal((id, alice.Identity, 7100), (result.SearchId, result.File.Recipient, (int)result.File.Type));
        Assert.EndsWith("song.mp3", result.File.Text);
        // The search just made counts toward the session's per-minute figure.
        Assert.Equal(1, bob.SearchesPerMinute);
    }

    [Fact]
    public async Task DirectDownloadResumesAPartFile()
    {
        using var folder = new TempFolder();
        var content = Bytes(5000, 7);
        // Alice is given a real upload port instead of 0 for this download.
        var alice = await JoinAsync("Alice", FreePort());
        var bob = await JoinAsync("Bob");
        await ShareAsync(alice, folder, content);
        var file = (await LookupAsync(bob, alice.Identity, true))[0];
        var destination = Path.Combine(folder.Path, "copy.mp3");
        // The first 1500 bytes are saved where the session looks for a partial download of this
        // entry, as if an earlier transfer had stopped there.
        File.WriteAllBytes(WpnSession.GetPartialDownloadPath(file, destination)!, content[..1500]);

        var reports = new List<uint>();
        // maxRetries: 0 allows no retry, so a single attempt must resume and finish.
        await bob.DownloadAsync(file, destination, timeout.Token, new Reports(reports), maxRetries: 0);
        Assert.Equal(content, File.ReadAllBytes(destination));
        Assert.False(File.Exists(WpnSession.GetPartialDownloadPath(file, destination)));
        // The saved bytes counted first; only the rest came from the source.
        Assert.Equal(1500u, reports[0]);
    }

    [Fact]
    public async Task DownloadOfAPathTheSourceDoesNotShareIsRefusedAtOnce()
    {
        using var folder = new TempFolder();
        var alice = await JoinAsync("Alice", FreePort());
        var bob = await JoinAsync("Bob");
        await ShareAsync(alice, folder, Bytes(5000, 7));
        // The entry has the same size and hash as the shared song, but a path the source never
        // published.
        var file = Lookup(Bytes(5000, 7)) with { Recipient = alice.Identity, Text = @"C:\Shared files\Music\other.mp3" };

        var watch = Stopwatch.StartNew();
        var error = await Assert.ThrowsAnyAsync<IOException>(() => bob.DownloadAsync(file, Path.Combine(folder.Path, "copy.mp3"), timeout.Token));
        Assert.True(WpnSession.IsDownloadSourceRejected(error));
        // Refused by the primary, not after the 30-s wait for an offer; nothing was written.
        Assert.InRange(watch.ElapsedMilliseconds, 0, 10_000);
        // GetFiles lists only the top level, so Alice's Music/song.mp3 below it does not count.
        Assert.Empty(Directory.GetFiles(folder.Path));
    }

    [Fact]
    public async Task ChannelListShowsTheRoomThePrimaryLists()
    {
        using var folder = new TempFolder();
        var host = await PrimaryAsync();
        // The listed room is created on the same primary the session will sign in to.
        var room = host.CreateHostedRoom("Lobby", "Owner", false, Path.Combine(folder.Path, "bans.txt"), null, 20);
        host.SetListedRoom(room);
        var bob = await JoinAsync("Bob");

        var rooms = await bob.FetchChannelsAsync(timeout.Token);
        Assert.Contains(room.Describe(room.AddressFor(IPAddress.Loopback)), rooms);
    }

    [Fact]
    public async Task ChannelListHoldsTheListedRoomAndTheNetworksRoomsThatComeLater()
    {
        // Two channel entries: one the primary lists itself, and one that the network callback
        // returns later.
        WpnChannel listed = new("Lobby_7F000001ABCD", 1, 20, "Here"), network = new("Music_01020304ABCD", 5, 40, "Far");
        // The network's rooms come after more than the secondary's 4 quiet seconds.
        await using var listener = new WpnIncomingListener(new(IPAddress.Loopback, 0), (_, client, block, token) =>
            new WpnIncomingSecondaries(1).ServeAsync(client.GetStream(), block, (_, _, _, _) => ValueTask.CompletedTask,
                token, () => [listed], async token => { await Task.Delay(5000, token); return [network]; },
                new("Primary", 0x0100007F, 4000), IPAddress.Loopback));
        // Bob connects straight to this listener rather than through the cache, and the session is
        // built from the logged-in socket with the name it was assigned.
        var client = new TcpClient(AddressFamily.InterNetwork);
        owned.Add(client);
        await client.ConnectAsync(listener.Endpoint, timeout.Token);
        var (cipher, name) = await WpnChannelBrowser.LoginWithIdentityAsync(client.GetStream(), "Bob123", ConnectionType.Dsl, timeout.Token);
        var bob = new WpnSession(client, cipher, new(name, 0x0100007F, 4000));
        owned.Add(bob);
        _ = bob.ListenAsync();

        // The listed room comes first and the network's room after it, even though the network's
        // room arrives late.
        Assert.Equal([listed, network], await bob.FetchChannelsAsync(timeout.Token));
        // A stopped listener is disposed again at the end of its using block.
        await listener.StopAsync(keepRoomSessions: false);
    }

    // ---- rules -------------------------------------------------------------------------------

    [Fact]
    public async Task SavedPartialFileFinishesOnlyWithItsPublishedHash()
    {
        using var folder = new TempFolder();
        var content = Bytes(5000, 7);
        var file = Lookup(content);
        var destination = Path.Combine(folder.Path, "song.mp3");
        // The partial path depends on both the entry and the destination, so a different
        // destination gets a different partial file.
        var partial = WpnSession.GetPartialDownloadPath(file, destination)!;

        // A partial file still short of the size is left for a ranged resume.
        File.WriteAllBytes(partial, content[..1200]);
        Assert.Equal(1200u, WpnSession.GetPartialDownloadBytes(file, destination));
        // While the partial file is short of the size, TryFinishSavedDownloadAsync returns false
        // and leaves the file in place.
        Assert.False(await WpnSession.TryFinishSavedDownloadAsync(file, destination));

        // A complete one is checked and moved into place without asking the source.
        File.WriteAllBytes(partial, content);
        Assert.True(await WpnSession.TryFinishSavedDownloadAsync(file, destination));
        Assert.Equal(content, File.ReadAllBytes(destination));
        Assert.False(File.Exists(partial));

        // Bytes that do not match the hash are emptied, so a retry starts over.
        var other = Path.Combine(folder.Path, "other.mp3");
        var corrupt = WpnSession.GetPartialDownloadPath(file, other)!;
        // Same length but another seed, so the size matches while the hash does not.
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
        // Two blank-hash entries still match when they are the same entry, with the same source
        // and path.
        Assert.True(WpnSession.SameDownload(first with { FileHash = blank }, first with { FileHash = blank }));
    }

    [Fact]
    public async Task RateLimitPacesBytesAndZeroMeansUnlimited()
    {
        // A new limit is unlimited: chunks keep their requested size and waits return at once.
        var limit = new TransferRateLimit();
        Assert.Equal(65536, limit.ChunkSize(65536));
        var watch = Stopwatch.StartNew();
        await limit.WaitAsync(1_000_000, CancellationToken.None);
        Assert.True(watch.ElapsedMilliseconds < 100);

        limit.BytesPerSecond = 20_000;
        // At 20000 B/s the chunk shrinks to 2000 bytes, a tenth of the per-second budget.
        Assert.Equal(2000, limit.ChunkSize(65536));
        watch.Restart();
        for (var chunk = 0; chunk < 3; chunk++) await limit.WaitAsync(2000, CancellationToken.None);
        // 6000 bytes at 20000 B/s take 300 ms.
        Assert.InRange(watch.ElapsedMilliseconds, 270, 2000);
    }

    // ---- helpers -----------------------------------------------------------------------------

    private async Task<WpnPrimaryConnection> PrimaryAsync() => primary ??= await StartPrimaryAsync();

    /// <summary>
    /// Makes sure the primary is up before the session signs in through the cache, keeps the
    /// session for disposal, and starts its read loop without awaiting it.
    /// </summary>
    private async Task<WpnSession> JoinAsync(string nickname, ushort uploadPort = 0)
    {
        await PrimaryAsync();
        var session = await WpnSession.ConnectAsync(Host, cache.Port, nickname, ConnectionType.Dsl, _ => { },
            timeout.Token, uploadPort: uploadPort);
        owned.Add(session);
        _ = session.ListenAsync();
        return session;
    }

    /// <summary>Publishes Music/song.mp3 holding content.</summary>
    private static async Task ShareAsync(WpnSession session, TempFolder folder, byte[] content)
    {
        var path = Path.Combine(Directory.CreateDirectory(Path.Combine(folder.Path, "Music")).FullName, "song.mp3");
        File.WriteAllBytes(path, content);
        // PublishSharedFilesAsync must report (1, 0) for this single file.
        Assert.Equal((1, 0), await session.PublishSharedFilesAsync([new SharedFile(path, content.Length)]));
    }

    /// <summary>A whois (up to its 5002/5003) or browse (up to its 7110/7120) of target.</summary>
    private async Task<List<WpnLookup>> LookupAsync(WpnSession from, WpnRecipient target, bool browse)
    {
        var replies = new List<WpnLookup>();
        var done = new TaskCompletionSource();
        void Reply(WpnLookup reply)
        {
            // Replies for other recipients are ignored. The list is locked because the session's
            // read loop raises the event.
            if (reply.Recipient != target) return;
            lock (replies) replies.Add(reply);
            // The final reply of a whois or browse ends the wait; replies of other types are
            // collected until then.
            if (reply.Type is 5002 or 5003 or 7110 or 7120) done.TrySetResult();
        }
        from.LookupReply += Reply;
        try
        {
            await from.RequestLookupAsync(target, browse);
            await done.Task.WaitAsync(timeout.Token);
        }
        finally { from.LookupReply -= Reply; }
        lock (replies) return [.. replies];
    }

    private static ushort FreePort()
    {
        // Binds port 0 so the OS picks an unused port, then frees it and returns the number.
        var listener = new TcpListener(IPAddress.Any, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return (ushort)port;
    }

    /// <summary>Records progress on the reporting thread, in order.</summary>
    private sealed class Reports(List<uint> reports) : IProgress<uint>
    {
        public void Report(uint value) { lock (reports) reports.Add(value); }
    }

    /// <summary>
    /// The seed makes the bytes repeatable, so Lookup(Bytes(5000, 7)) describes the same content
    /// that a share of Bytes(5000, 7) publishes.
    /// </summary>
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
        // FileHash is the 32-hex-character content hash followed by the size as four little-endian
        // bytes in hex; for 5000 bytes that suffix is 88130000.
        var hash = WpnFileHash.Compute(new MemoryStream(content)) + Convert.ToHexString(size);
        return new(new("Sharer_00001", 0x0100007F, 4000), 7100, @"C:\Shared files\Music\song.mp3",
            (uint)content.Length, hash);
    }

    private sealed class TempFolder : IDisposable
    {
        /// <summary>
        /// A unique temporary folder for each use, removed with all its contents on Dispose.
        /// </summary>
        public string Path { get; } = Directory.CreateTempSubdirectory("wpns").FullName;
        public void Dispose() => Directory.Delete(Path, true);
    }
}
