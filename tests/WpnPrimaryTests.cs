/*
 * Tests the peer-network primary against a peer cache server on loopback. PeerCacheLoopback owns
 * the cache, a 40-second token, and a list of everything the tests open; Dispose cancels the token
 * first, then disposes those items and the cache. Tests start primaries that sign in to the cache.
 * They then query the cache, connect a raw secondary to a primary's incoming TCP port and exchange
 * encrypted frames, or pair two primaries to pass a private message over UDP.
 */
using System.Net;
using System.Net.Sockets;
using PeerCache;
using WinMX.Core;

namespace Tests;

/// <summary>The peer cache stand-in on loopback, and primaries signed in to it; both test files use it.</summary>
public abstract class PeerCacheLoopback : IDisposable
{
    protected static readonly string Host = IPAddress.Loopback.ToString();
    /// <summary>
    /// Port 0 lets the OS choose the port; tests reach the cache through cache.Port.
    /// </summary>
    protected readonly PeerCacheServer cache = new(IPAddress.Loopback, 0);
    protected readonly CancellationTokenSource timeout = new(TimeSpan.FromSeconds(40));
    /// <summary>
    /// Primaries, sessions and sockets the tests open, all disposed together when the test ends.
    /// </summary>
    protected readonly List<IDisposable> owned = [];

    public void Dispose()
    {
        timeout.Cancel();
        foreach (var item in owned) item.Dispose();
        cache.Dispose();
    }

    protected async Task<WpnPrimaryConnection> StartPrimaryAsync()
    {
        // The primary signs in to the cache at Host and cache.Port, and it is added to owned
        // before the test uses it.
        var primary = await WpnPrimaryConnection.ConnectAsync(Host, cache.Port, 0, 0, 8, timeout.Token);
        owned.Add(primary);
        return primary;
    }
}

public sealed class WpnPrimaryTests : PeerCacheLoopback
{
    private async Task<(NetworkStream Stream, WinMxChatCipher Cipher, string Name)> SignInSecondaryAsync(
        WpnPrimaryConnection primary, string baseName)
    {
        // The raw socket plays the secondary. It connects to the port where the primary accepts
        // secondaries and logs in with a base name, getting back the cipher for the rest of the
        // connection and the full name the primary assigned.
        var client = new TcpClient(AddressFamily.InterNetwork);
        owned.Add(client);
        await client.ConnectAsync(IPAddress.Loopback, primary.IncomingTcpPort, timeout.Token);
        var (cipher, name) = await WpnChannelBrowser.LoginWithIdentityAsync(
            client.GetStream(), baseName, ConnectionType.Dsl, timeout.Token);
        return (client.GetStream(), cipher, name);
    }

    private async Task<(ushort Type, byte[] Fields)> ExchangeAsync(
        (NetworkStream Stream, WinMxChatCipher Cipher, string Name) secondary, byte[] frame)
    {
        // Encrypt changes the frame buffer itself, which is then written; the reply is one frame,
        // read and decrypted with the same cipher.
        secondary.Cipher.Encrypt(frame);
        await secondary.Stream.WriteAsync(frame, timeout.Token);
        return await WpnChannelBrowser.ReadFrameAsync(secondary.Stream, secondary.Cipher, timeout.Token);
    }

    [Fact]
    public async Task PrimarySignsInToTheCacheAndIsListedWithItsObservedAddress()
    {
        var primary = await StartPrimaryAsync();

        // The primary learns its address as the cache sees it, which is loopback here.
        Assert.Equal(IPAddress.Loopback, primary.ObservedAddress);
        var listed = Assert.Single(await PeerCacheClient.FetchAsync(Host, cache.Port, timeout.Token));
        // The cache lists exactly this primary, with its incoming TCP port, the UDP port its
        // identities carry, and 16 free slots.
        Assert.Equal(new IPEndPoint(IPAddress.Loopback, primary.IncomingTcpPort), listed.TcpEndpoint);
        Assert.Equal(primary.CreateIdentity("").PrimaryPort, listed.UdpPort);
        Assert.Equal(16, listed.FreeSecondarySlots);
    }

    [Fact]
    public async Task SecondaryGetsItsNumberAndTheListedRoomInTheChannelList()
    {
        var primary = await StartPrimaryAsync();
        var room = primary.CreateHostedRoom("Lobby", "Owner", false,
            Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), null, 20);
        primary.SetListedRoom(room);
        var secondary = await SignInSecondaryAsync(primary, "Reader123");

        // The primary appends a number to the base name: 00001 for the first secondary.
        Assert.Equal("Reader123_00001", secondary.Name);
        // A type-9101 request with four zero bytes asks for the channel list; the type-9102 answer
        // decodes to the listed room's description.
        var (type, fields) = await ExchangeAsync(secondary, ChatPacket.Frame(9101, new byte[4]));
        Assert.Equal(9102, type);
        Assert.Equal(room.Describe(room.AddressFor(IPAddress.Loopback)), WpnChannelBrowser.DecodeChannel(fields));
    }

    [Fact]
    public async Task PrimariesExchangeAPrivateMessageOverUdp()
    {
        var sender = await StartPrimaryAsync();
        var receiver = await StartPrimaryAsync();
        var alice = sender.CreateIdentity("Alice123_00001");
        var bob = receiver.CreateIdentity("Bob123_00001");
        // Runs the continuation off the primary's receive path, so the test's await does not
        // resume inside the event handler.
        var received = new TaskCompletionSource<WpnPrivateMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        receiver.PrivateMessage += message => received.TrySetResult(message);
        // Both primaries must be listening for their identity before any message is sent.
        _ = sender.ListenAsync(alice, timeout.Token);
        _ = receiver.ListenAsync(bob, timeout.Token);

        // SendPrivateAsync returns the receiving primary's status, which is SENT when that primary
        // serves the name.
        Assert.Equal("SENT", await sender.SendPrivateAsync(alice, bob, "Hello there"));
        var message = await received.Task.WaitAsync(timeout.Token);
        Assert.Equal((alice, "Hello there"), (message.Sender, message.Text));
        // A name the receiving primary does not serve is refused and raises no message.
        Assert.Equal("User not found", await sender.SendPrivateAsync(alice, bob with { Name = "Carol" }, "Hi"));
    }

    [Fact]
    public async Task HostLibraryFileIsBrowsedAndServedOverTheTransferExchange()
    {
        var primary = await StartPrimaryAsync();
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var source = Path.Combine(folder, "song.mp3");
            var content = new byte[300_000];
            new Random(7).NextBytes(content);
            await File.WriteAllBytesAsync(source, content, timeout.Token);
            var host = primary.CreateIdentity("Host");
            // The file is published under the host identity; a secondary then browses it and
            // downloads it.
            await primary.PublishHostLibraryAsync([new SharedFile(source, content.Length)], host, ConnectionType.T1, 2, 0);
            var secondary = await SignInSecondaryAsync(primary, "Fan123");

            // A type-7001 lookup for the host identity is answered by a 7100 entry whose Number
            // holds the file size, followed by a 7110 frame.
            var (type, fields) = await ExchangeAsync(secondary, WpnSession.BuildLookupRequest(7001, host));
            var file = Assert.IsType<WpnLookup>(WpnSession.DecodeLookup(type, fields));
            Assert.Equal((host, 7100, (uint)content.Length), (file.Recipient, file.Type, file.Number));
            Assert.Equal(7110, (await WpnChannelBrowser.ReadFrameAsync(secondary.Stream, secondary.Cipher, timeout.Token)).Type);
            (type, fields) = await ExchangeAsync(secondary, WpnDownload.BuildRequest(file));
            Assert.Equal(8130, type);
            var endpoint = Assert.IsType<IPEndPoint>(WpnDownload.ReadEndpoint(fields, secondary.Name, file));
            var destination = Path.Combine(folder, "copy.mp3");
            await WpnDownload.ReceiveAsync(endpoint, secondary.Name, file, destination, timeout.Token);

            Assert.Equal(content, await File.ReadAllBytesAsync(destination, timeout.Token));
            // The primary's confirmation allows one transfer: a second request gets no size.
            await Assert.ThrowsAnyAsync<IOException>(() => WpnDownload.ReceiveAsync(
                endpoint, secondary.Name, file, Path.Combine(folder, "again.mp3"), timeout.Token));
        }
        finally { Directory.Delete(folder, true); }
    }
}
