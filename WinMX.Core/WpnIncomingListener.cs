/*
 * Accepts TCP connections, performs the opening exchange and passes each connection to a
 * caller-supplied handler chosen by the client's first 16-byte block. WpnIncomingListener runs one
 * accept loop from its constructor and serves each client on its own task. WpnIncomingHandshake
 * writes the '1' greeting, reads the block and maps its id to a Service. Hosted-room sessions get
 * a separate cancellation source, so StopAsync can stop accepting while letting them continue.
 */
using System.Net;
using System.Net.Sockets;

namespace WinMX.Core;

internal static class WpnIncomingHandshake
{
    internal enum Service { PrimaryPeer, SecondaryLogin, HostedRoom }

    internal static async Task DispatchAsync(Stream stream,
        Func<Service, Stream, byte[], CancellationToken, Task> serve, CancellationToken token)
    {
        // The client has 5 seconds to send its block after the greeting, a limit separate from the
        // session's own token.
        byte[] block; using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(token))
        { deadline.CancelAfter(TimeSpan.FromSeconds(5)); block = await ReadClientBlockAsync(stream, deadline.Token); }
        // The block id selects the service; any other id ends the connection with
        // InvalidDataException, which ServeAsync swallows.
        var service = WinMxChatCipher.ReadBlockId(block) switch
        {
            PeerCacheClient.PrimaryKeyId => Service.PrimaryPeer,
            WpnChannelBrowser.SecondaryKeyId => Service.SecondaryLogin,
            87 => Service.HostedRoom,
            _ => throw new InvalidDataException("Unsupported incoming WinMX handshake."),
        };
        await serve(service, stream, block, token);
    }

    internal static async Task<byte[]> ReadClientBlockAsync(Stream stream,
        CancellationToken token)
    {
        await stream.WriteAsync(new[] { (byte)'1' }, token);
        var block = new byte[16]; await stream.ReadExactlyAsync(block, token);
        return block;
    }
}

/// <summary>Accepts incoming WinMX connections and hands each to the matching service.</summary>
internal sealed class WpnIncomingListener : IAsyncDisposable
{
    private const int MaximumConnections = 640;
    private readonly TcpListener listener;
    private readonly Task acceptLoop;
    private readonly CancellationTokenSource lifetime = new();
    private readonly CancellationTokenSource roomLifetime = new();
    private bool stopped;
    internal IPEndPoint Endpoint { get; }

    internal WpnIncomingListener(IPEndPoint endpoint,
        Func<WpnIncomingHandshake.Service, TcpClient, byte[], CancellationToken, Task> serve)
    {
        listener = new(endpoint);
        listener.Start();
        // LocalEndpoint gives the bound port, which differs from the requested one when port 0 is
        // passed.
        Endpoint = (IPEndPoint)listener.LocalEndpoint;
        acceptLoop = AcceptAsync(serve);
    }

    private async Task AcceptAsync(
        Func<WpnIncomingHandshake.Service, TcpClient, byte[], CancellationToken, Task> serve)
    {
        var connections = new HashSet<Task>();
        var token = lifetime.Token;
        try
        {
            while (!token.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(token);
                // Only successfully finished tasks are pruned before the 640 cap is checked, and a
                // client over the cap is closed at once.
                connections.RemoveWhere(task => task.IsCompletedSuccessfully);
                if (connections.Count < MaximumConnections)
                    connections.Add(ServeAsync(client, serve, token, roomLifetime.Token));
                else client.Dispose();
            }
        }
        catch (Exception exception) when (token.IsCancellationRequested &&
            (exception is OperationCanceledException or SocketException or
                ObjectDisposedException)) { }
        finally { lifetime.Cancel(); await Task.WhenAll(connections); }
    }

    private static async Task ServeAsync(TcpClient client,
        Func<WpnIncomingHandshake.Service, TcpClient, byte[], CancellationToken, Task> serve,
        CancellationToken token, CancellationToken roomToken)
    {
        using (client)
        {
            try
            {
                await WpnIncomingHandshake.DispatchAsync(client.GetStream(), async (service, _, block, cancellation) =>
                {
                    cancellation.ThrowIfCancellationRequested();
                    // Hosted rooms use roomToken, so StopAsync(true) cancels other sessions but
                    // not rooms.
                    var sessionToken = service == WpnIncomingHandshake.Service.HostedRoom
                        ? roomToken : cancellation;
                    // Cancelling disposes the client, which unblocks any pending socket read or
                    // write in serve.
                    var cancellationRegistration = sessionToken.Register(client.Dispose);
                    try { await serve(service, client, block, sessionToken); }
                    finally { cancellationRegistration.Dispose(); }
                }, token);
            }
            catch (Exception exception) when (exception is IOException or
                InvalidDataException or SocketException or OperationCanceledException or
                ObjectDisposedException) { return; }
        }
    }

    public ValueTask DisposeAsync() => StopAsync(keepRoomSessions: false);

    /// <summary>
    /// Room sessions are cancelled unless keepRoomSessions is set. Either way this waits for the
    /// accept loop, and therefore for all sessions including kept rooms, before disposing both
    /// sources.
    /// </summary>
    internal async ValueTask StopAsync(bool keepRoomSessions)
    {
        // A listener already stopped, as one disposed after StopAsync, has nothing left to stop.
        if (stopped) return;
        if (!keepRoomSessions) roomLifetime.Cancel();
        lifetime.Cancel(); listener.Stop();
        try { await acceptLoop; }
        finally { stopped = true; lifetime.Dispose(); roomLifetime.Dispose(); }
    }
}
