using System.Buffers.Binary;
using System.Security.Cryptography;

namespace WinMX.Core;

/// <summary>
/// The stream cipher of a room or peer-network TCP link. The server greets with '1', the client
/// sends a 16-byte key block whose id names the service, and the server answers with its own
/// block. Both blocks key two byte streams, one per direction, and every byte after the handshake
/// is encrypted in place in wire order, so one frame may be processed in any number of parts.
/// Not thread-safe: callers serialise encrypt-and-write so that encrypt order is wire order.
/// </summary>
public sealed class WinMxChatCipher
{
    private const byte ChatClientKey = 0x57;
    private const byte ChatServerKey = 0x58;
    private KeyStream? encryptor;
    private KeyStream? decryptor;
    private byte[]? clientBlock;

    /// <summary>
    /// Neither flag changes the key schedule: a client and a server agree whatever each was given.
    /// </summary>
    public WinMxChatCipher(bool autoChat = true, bool caseInsensitiveEcho = true) { }

    /// <summary>
    /// The id a 16-byte key block carries (80 primary peer, 82 secondary login, 87 hosted room),
    /// or -1 when the block has the wrong length. Byte 0 holds the id masked by a check over the
    /// other 15 bytes.
    /// </summary>
    public static int ReadBlockId(ReadOnlySpan<byte> block) => block.Length == 16 ? block[0] ^ Check(block[1..]) : -1;

    /// <summary>
    /// Starts the client side of a handshake: a fresh block with the given key id. Any earlier
    /// keys are dropped, so one instance can reconnect.
    /// </summary>
    internal byte[] CreateClientBlock(byte keyId = ChatClientKey)
    {
        encryptor = decryptor = null;
        clientBlock = CreateBlock(keyId);
        return (byte[])clientBlock.Clone();
    }

    /// <summary>
    /// Finishes the client side: the server's 16-byte reply keys both directions.
    /// </summary>
    internal void AcceptServerReply(ReadOnlySpan<byte> reply)
    {
        if (clientBlock is null) throw new InvalidOperationException("No client key block was sent.");
        if (reply.Length != 16) throw new InvalidDataException("A WinMX key block is 16 bytes.");
        Key(clientBlock, reply.ToArray(), isClient: true);
        clientBlock = null;
    }

    /// <summary>
    /// The hosted-room server side: answers a chat client's block and keys this instance.
    /// </summary>
    internal byte[] CreateChatServerReply(byte[] clientBlock) => CreateServerReply(clientBlock, ChatServerKey);

    /// <summary>
    /// The general server side, for any service: the reply carries the server's key id.
    /// </summary>
    internal byte[] CreateServerReply(byte[] clientBlock, byte serverKeyId)
    {
        if (clientBlock.Length != 16) throw new InvalidDataException("A WinMX key block is 16 bytes.");
        this.clientBlock = null;
        byte[] reply = CreateBlock(serverKeyId);
        Key(clientBlock, reply, isClient: false);
        return (byte[])reply.Clone();
    }

    public void Encrypt(Span<byte> data) => (encryptor ?? throw NotKeyed()).Apply(data);

    public void Decrypt(Span<byte> data) => (decryptor ?? throw NotKeyed()).Apply(data);

    private static InvalidOperationException NotKeyed() => new("The WinMX handshake has not been completed.");

    private void Key(byte[] client, byte[] server, bool isClient)
    {
        // Upstream is client to server, downstream server to client.
        var upstream = new KeyStream(client, server, (byte)'U');
        var downstream = new KeyStream(client, server, (byte)'D');
        encryptor = isClient ? upstream : downstream;
        decryptor = isClient ? downstream : upstream;
    }

    private static byte[] CreateBlock(byte keyId)
    {
        var block = new byte[16];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(block, 1, 15);
        block[0] = (byte)(keyId ^ Check(block.AsSpan(1)));
        return block;
    }

    private static byte Check(ReadOnlySpan<byte> bytes)
    {
        byte check = 0x5A;
        foreach (byte value in bytes) check = (byte)(((check << 1) | (check >> 7)) ^ value);
        return check;
    }

    /// <summary>
    /// One direction's key stream: a 64-bit counter stepped by an odd increment, each step mixed
    /// into eight key bytes that are used up one byte at a time.
    /// </summary>
    private sealed class KeyStream
    {
        private readonly ulong step;
        private ulong counter;
        private ulong word;
        private int left;

        public KeyStream(byte[] client, byte[] server, byte direction)
        {
            byte[] seed;
            using (var hash = SHA256.Create()) seed = hash.ComputeHash([.. client, .. server, direction]);
            counter = BinaryPrimitives.ReadUInt64LittleEndian(seed);
            step = BinaryPrimitives.ReadUInt64LittleEndian(seed.AsSpan(8)) | 1;
        }

        public void Apply(Span<byte> data)
        {
            for (int index = 0; index < data.Length; index++)
            {
                if (left == 0)
                {
                    counter += step;
                    ulong mixed = counter;
                    mixed = (mixed ^ (mixed >> 30)) * 0xBF58476D1CE4E5B9UL;
                    mixed = (mixed ^ (mixed >> 27)) * 0x94D049BB133111EBUL;
                    word = mixed ^ (mixed >> 31);
                    left = 8;
                }
                data[index] ^= (byte)word;
                word >>= 8;
                left--;
            }
        }
    }
}
