using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WinMX.Core;

/// <summary>
/// The client side of a room: joins, reports every frame the room sends, and sends chat.
/// </summary>
public sealed class RoomSession
{
    private readonly WinMxChatCipher cipher;
    private readonly string? clientName;
    /// <summary>
    /// Serialises encrypt-and-write, so encrypt order is wire order.
    /// </summary>
    private readonly SemaphoreSlim writeGate = new(1, 1);
    private Stream? stream;

    /// <summary>
    /// clientName, when given, names this client in the connection statuses.
    /// </summary>
    public RoomSession(WinMxChatCipher cipher, string? clientName = null)
    {
        this.cipher = cipher;
        this.clientName = clientName;
    }

    /// <summary>
    /// Joins the room and reports each frame in order until the room closes the connection
    /// (EndOfStreamException) or the token is cancelled (OperationCanceledException). The join
    /// announces 5101 with two bytes of capability flags, or with one byte in original style, then
    /// sends the join record 100 with the plain name. A server that closes silently after the
    /// handshake, before sending anything, gets one more attempt with the one-byte announcement,
    /// as older servers expect.
    /// </summary>
    public async Task RunAsync(IPEndPoint endpoint, string address, string username,
        Action<RoomMessage> onMessage, CancellationToken token,
        uint capabilities = 0, bool originalStyle = false, Action<string>? onStatus = null)
    {
        bool oneByte = originalStyle;
        try
        {
            while (true)
            {
                bool keyed = false, received = false;
                onStatus?.Invoke(oneByte && !originalStyle ? "Retrying the join for an older room server."
                    : clientName is null ? "Connecting to the room." : $"{clientName} connecting to the room.");
                using var client = new TcpClient(endpoint.AddressFamily);
                // Closing the socket ends any pending read or write when the token is cancelled.
                using var registration = token.Register(client.Dispose);
                try
                {
                    await client.ConnectAsync(endpoint.Address, endpoint.Port, token);
                    var network = client.GetStream();
                    await writeGate.WaitAsync(token);
                    try
                    {
                        var greeting = new byte[1];
                        await network.ReadExactlyAsync(greeting, token);
                        if (greeting[0] != '1') throw new InvalidDataException("The room did not greet with the WinMX handshake.");
                        await network.WriteAsync(cipher.CreateClientBlock(), token);
                        var reply = new byte[16];
                        await network.ReadExactlyAsync(reply, token);
                        cipher.AcceptServerReply(reply);
                        keyed = true;
                        stream = network;
                    }
                    finally { writeGate.Release(); }
                    byte[] announcement = oneByte ? [(byte)capabilities] : [(byte)capabilities, (byte)(capabilities >> 8)];
                    await SendAsync(5101, announcement, token);
                    // Room, then speed, route, route port and file count (12 bytes), then the name.
                    await SendAsync(100, [.. Encoding.Latin1.GetBytes(address), 0, .. new byte[12],
                        .. Encoding.Latin1.GetBytes(ChatColours.PlainText(username)), 0], token);
                    var header = new byte[4];
                    while (true)
                    {
                        await network.ReadExactlyAsync(header, token);
                        cipher.Decrypt(header);
                        var payload = new byte[BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(2))];
                        await network.ReadExactlyAsync(payload, token);
                        cipher.Decrypt(payload);
                        received = true;
                        ushort type = BinaryPrimitives.ReadUInt16LittleEndian(header);
                        onMessage(RoomMessages.Decode(type, payload));
                        if (type == 102) onStatus?.Invoke("Joined room");
                    }
                }
                catch (IOException) when (keyed && !received && !oneByte && !token.IsCancellationRequested)
                {
                    oneByte = true;
                }
                finally { stream = null; }
            }
        }
        catch (Exception error) when (token.IsCancellationRequested
            && error is IOException or SocketException or ObjectDisposedException or InvalidOperationException)
        {
            throw new OperationCanceledException("The room session was cancelled.", error, token);
        }
    }

    /// <summary>
    /// Sends a line of chat (frame 200); the room handles /commands and /me itself.
    /// </summary>
    public Task SendTextAsync(string text, CancellationToken token)
    {
        if (text.Contains('\0')) throw new ArgumentException("Room text cannot contain NUL characters.", nameof(text));
        byte[] payload = [.. Encoding.Latin1.GetBytes(text), 0];
        if (payload.Length > 1024) throw new ArgumentException("Room text is limited to 1023 characters.", nameof(text));
        return SendAsync(200, payload, token);
    }

    /// <summary>
    /// Tells the room whether this user is typing (frame 32320). Only rooms that know the frame
    /// should get it, so it is sent only when asked for.
    /// </summary>
    public Task SendTypingAsync(bool typing, CancellationToken token) => SendAsync(32320, [typing ? (byte)1 : (byte)0], token);

    /// <summary>
    /// Changes this user's name in the room (frame 101), for example to a coloured wire name once
    /// admitted: speed, route, route port and file count (12 bytes, all zero as in the join), then
    /// the name.
    /// </summary>
    public Task RenameAsync(string name, CancellationToken token) =>
        SendAsync(101, [.. new byte[12], .. Encoding.Latin1.GetBytes(name), 0], token);

    private async Task SendAsync(ushort type, byte[] payload, CancellationToken token)
    {
        await writeGate.WaitAsync(token);
        try
        {
            var target = stream ?? throw new InvalidOperationException("The room session is not connected.");
            token.ThrowIfCancellationRequested();
            byte[] frame = ChatPacket.Frame(type, payload);
            cipher.Encrypt(frame);
            try { await target.WriteAsync(frame, token); }
            catch (Exception error)
            {
                // A partly written frame leaves the cipher out of step with the room.
                target.Dispose();
                // Mono ends a write cut off by the cancelled session with an I/O error instead.
                if (token.IsCancellationRequested && error is IOException or SocketException or ObjectDisposedException)
                    throw new OperationCanceledException("The room session was cancelled.", error, token);
                throw;
            }
        }
        finally { writeGate.Release(); }
    }
}
