using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace WinMX.Core;

/// <summary>A temporary native WinMX room hosting concurrent guests.</summary>
public sealed partial class HostedRoom : IDisposable
{
    LanRooms? lanListing;
    private string owner;
    private readonly string? serverVersion;

    /// <summary>Keep the room's WinMX identity synchronized with its current screen name.</summary>
    public void UpdateOwnerName(string name) => Volatile.Write(ref owner, name);

    /// <summary>Notifies the host so values changed from clients can be persisted.</summary>
    public event Action? ProfileChanged;
    public (string Topic, string Welcome, byte[]? PasswordHash) ReadProfile()
    {
        // The digest is copied so callers cannot modify the stored hash. RestoreProfile copies its
        // input for the same reason.
        return (Volatile.Read(ref topic), Volatile.Read(ref welcome), Volatile.Read(ref passwordHash)?.ToArray());
    }
    public void RestoreProfile(string savedTopic, string savedWelcome, byte[]? savedPasswordHash)
    {
        topic = savedTopic;
        welcome = savedWelcome;
        passwordHash = savedPasswordHash?.ToArray();
    }
    public string LocalJoinAddress { get; }
    public string Name { get => name; }

    /// <summary>Advertises this room on the local networks while visible() returns true.</summary>
    public void ListOnLan(Func<IPAddress?>? publicAddress,
        Func<bool> visible)
    {
        // Only rooms accepting remote guests can be listed, and a second call does nothing.
        if (!allowRemote || lanListing is not null) return;
        // visible is checked on every callback, and a null result leaves the room unlisted for
        // that round.
        lanListing = LanRooms.Start(() => visible()
            ? Describe(AddressFor(IPAddress.Loopback)) : null, publicAddress);
    }

    internal partial Task ServeGuestAsync(Stream stream,
        byte[] key, bool local, CancellationToken token, IPAddress? address = null, IDisposable? pendingJoin = null);

    /// <summary>
    /// Answers the guest's key block and reads its join, after an optional 5101 announcement (one
    /// byte marks an original-style client). Bans, blocks and admission limits are refused before
    /// 102. A room password holds the guest outside the room until it logs in; then it gets the
    /// roster, topic, banner and welcome, and its frames are served until it leaves.
    /// </summary>
    internal async partial Task ServeGuestAsync(Stream stream,
        byte[] key, bool local, CancellationToken token, IPAddress? address, IDisposable? pendingJoin)
    {
        var cipher = new WinMxChatCipher();
        await stream.WriteAsync(cipher.CreateChatServerReply(key), token);
        ushort type; byte[] payload; bool originalStyle = false;
        // The join has the same five seconds as the key block, so a silent socket cannot keep its
        // pending join.
        using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(token))
        {
            deadline.CancelAfter(TimeSpan.FromSeconds(5));
            (type, payload) = await ReadAsync(stream, cipher, deadline.Token);
            if (type == 5101)
            {
                originalStyle = payload.Length == 1;
                (type, payload) = await ReadAsync(stream, cipher, deadline.Token);
            }
        }
        // Room address and NUL, then speed (u16), route (u32), route port (u16), files (u32) and
        // the NUL-terminated name.
        int roomEnd = Array.IndexOf(payload, (byte)0);
        if (type != 100 || roomEnd < 0 || payload.Length < roomEnd + 14) throw new InvalidDataException("Expected a room join.");
        string username = ReadText(payload, roomEnd + 13);
        if (!ValidUsername(username)) throw new InvalidDataException("Invalid room username.");
        // The host is a loopback guest using the owner's screen name.
        bool host = local && Volatile.Read(ref owner) is { Length: > 0 } ownerName
            && ChatUsername.ScreenName(ChatColours.PlainText(username)).Equals(ownerName, StringComparison.OrdinalIgnoreCase);
        var guest = new Guest(stream, cipher, username, BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(roomEnd + 3)),
            BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(roomEnd + 7)), BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(roomEnd + 1)),
            BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(roomEnd + 9)), host) { Address = address, AccountAccess = RoomAccess.User };
        string? refusal;
        await gate.WaitAsync(token);
        try
        {
            refusal = (address is not null && bans.Contains(address)) || (!host && IsBlocked(username))
                ? "You are banned from this room." : AdmissionLimit(username, address);
        }
        finally { gate.Release(); }
        if (refusal is not null)
        {
            await SendWithDeadlineAsync(guest, 210, Text(refusal), token);
            return;
        }
        pendingJoin?.Dispose();
        await SendWithDeadlineAsync(guest, 102, [], token);
        if (originalStyle)
        {
            await SendWithDeadlineAsync(guest, 105, [], token);
            await SendWithDeadlineAsync(guest, 104, [], token);
        }
        if (passwordHash is not null && !host)
        {
            await SendWithDeadlineAsync(guest, 210, Text("This room requires /login followed by the room password."), token);
            while (true)
            {
                (type, payload) = await ReadAsync(stream, cipher, token);
                if (type != 200) continue;
                string[] login = ReadText(payload, 0).Split(new[] { ' ' }, 2).Select(piece => piece.Trim()).ToArray();
                bool isLogin = login[0].Equals("/login", StringComparison.OrdinalIgnoreCase);
                if (passwordHash is not { } required || (isLogin && login.Length == 2 && CryptographicOperations.FixedTimeEquals(required, HashPassword(login[1])))) break;
                await SendWithDeadlineAsync(guest, 210, Text(isLogin ? "Incorrect room password." : "This room requires /login followed by the room password."), token);
            }
        }
        await gate.WaitAsync(token);
        try
        {
            // Checked again: the room may have filled while this guest was logging in.
            if (AdmissionLimit(username, address) is { } limit)
            {
                await SendWithDeadlineAsync(guest, 210, Text(limit), token);
                return;
            }
            joined.Add(guest);
            Volatile.Write(ref participantCount, joined.Count);
            Interlocked.Increment(ref acceptedJoins);
            // The newcomer gets every roster entry, its own included; the others get its join.
            foreach (var peer in joined) await SendWithDeadlineAsync(guest, 114, User(peer, true), token);
            await Task.WhenAll(joined.Where(peer => !ReferenceEquals(peer, guest)).Select(peer => SendWithDeadlineAsync(peer, 113, User(guest), token)));
            await SendWithDeadlineAsync(guest, 300, Text(ChatColours.ToWire(topic)), token);
            await SendWithDeadlineAsync(guest, 210, Text($"Welcome to {name}. {ServerName} {serverVersion ?? ServerVersion}"), token);
            foreach (var line in WelcomeLines(welcome)) await SendWithDeadlineAsync(guest, 210, Text(line), token);
        }
        finally { gate.Release(); }
        try
        {
            while (true)
            {
                (type, payload) = await ReadAsync(stream, cipher, token);
                // Packets beyond the guest's bucket are dropped.
                if (!guest.TryUsePacket()) continue;
                await gate.WaitAsync(token);
                try
                {
                    switch (type)
                    {
                        case 200: await HandleMessageAsync(guest, ReadText(payload, 0), token); break;
                        case 101: guest = await RenameAsync(guest, payload, token) ?? guest; break;
                        case 0x7E40 when payload.Length > 0: await UpdateTypingAsync(guest, payload[0] != 0, token); break;
                        // An empty frame of any other type is a keep-alive, answered with the same type.
                        case var _ when payload.Length == 0: await SendWithDeadlineAsync(guest, type, KeepAliveReply, token); break;
                    }
                }
                finally { gate.Release(); }
            }
        }
        finally
        {
            await gate.WaitAsync(CancellationToken.None);
            try
            {
                joined.Remove(guest);
                Volatile.Write(ref participantCount, joined.Count);
                await BroadcastAsync(115, Identity(guest), roomToken);
            }
            finally { gate.Release(); }
        }
    }

    /// <summary>Runs /save or /load for the room host's console, as the in-room command does.</summary>
    public async Task<string> ConfigureFromConsoleAsync(string command, CancellationToken token)
    {
        await gate.WaitAsync(token);
        try { return await ConfigureAsync(null, command, token); }
        finally { gate.Release(); }
    }

    static string? MusicPluginLine(string sender, string message)
    {
        if (!message.StartsWith("#c3#", StringComparison.OrdinalIgnoreCase)
            && !message.StartsWith("\u0003\u0003", StringComparison.Ordinal)) return null;
        var plain = ChatColours.PlainText(message).Trim();
        // The name in the rewritten line always comes from the sender's screen name, never from
        // the message text.
        if (plain.Equals("has enabled WinMX4u Music Plugin.", StringComparison.Ordinal)
            || plain.EndsWith(" has enabled WinMX4u Music Plugin.", StringComparison.Ordinal))
            return "#c3#" + ChatUsername.ScreenName(ChatColours.PlainText(sender)) + " has enabled WinMX4u Music Plugin.";
        const string prefix = "Now playing: ";
        // "Now playing: " needs text after it. Any other line with these prefixes returns null and
        // is sent as ordinary chat.
        return plain.StartsWith(prefix, StringComparison.Ordinal) && plain.Length > prefix.Length
            ? "#c3#" + plain[prefix.Length..] : null;
    }

    /// <summary>
    /// Changes are made on a copy, so the in-memory ban set changes only after StoreBans succeeds.
    /// </summary>
    private bool UpdateBan(IPAddress address, bool add)
    {
        var updated = new HashSet<IPAddress>(bans);
        if (add) updated.Add(address); else updated.Remove(address);
        return StoreBans(updated);
    }

    /// <summary>
    /// The list is written to a .tmp file and then moved over the real file, so the ban file is
    /// replaced whole. On failure both the file and the in-memory set stay as they were. With no
    /// ban file configured, bans live only in memory and this always returns true.
    /// </summary>
    private bool StoreBans(HashSet<IPAddress> updated)
    {
        if (banFile is not null)
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(banFile))!);
                File.WriteAllLines(banFile + ".tmp", updated.Select(ip => ip.ToString()));
                File.Move(banFile + ".tmp", banFile, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Diagnostic?.Invoke("Room ban storage failed."); return false;
            }
        bans.Clear();
        bans.UnionWith(updated);
        return true;
    }

    private static IEnumerable<string> WelcomeLines(string message)
    {
        if (message.Length is 0) yield break;
        // Order matters: the literal "#\r\n#" text must be replaced before the literal
        // backslash-n, or its inner "\n" would be replaced first and leave stray "#\r" and "#"
        // fragments. Example: "Hi#NEWLINE#Bye" gives the lines "Hi" and "Bye".
        var lines = message.Replace("#NEWLINE#", "\n", StringComparison.OrdinalIgnoreCase)
            .Replace("#\\r\\n#", "\n", StringComparison.Ordinal)
            .Replace("\\n", "\n", StringComparison.Ordinal).Replace("\r\n", "\n")
            .Replace('\r', '\n');
        // Empty lines are sent as a single space, and an empty message yields no lines.
        foreach (var line in lines.Split('\n'))
            yield return line.Length is 0 ? " " : ChatColours.ToWire(line);
    }
}
