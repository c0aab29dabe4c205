using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace WinMX.Core;

/// <summary>A temporary native WinMX room hosting concurrent guests.</summary>
public sealed partial class HostedRoom : IDisposable
{
    private readonly TcpListener listener;
    private readonly CancellationTokenSource lifetime = new();
    private readonly CancellationToken roomToken;
    /// <summary>
    /// This bounds all open connections, including ones still handshaking. When every slot is
    /// taken, new sockets are closed at once.
    /// </summary>
    private readonly SemaphoreSlim slots = new(616);
    private readonly SemaphoreSlim gate = new(1);
    private readonly List<Guest> joined = [];
    private readonly bool allowRemote;
    private readonly HashSet<IPAddress> bans = [];
    LanRooms? lanListing;
    public const int MaximumParticipants = 600;
    private int participantLimit;
    private readonly string name;
    private string owner;
    private readonly string? serverVersion;
    private readonly string? banFile;
    private string topic = "SYLEVIO test room";
    private string welcome = "#c221#This is a test motto.";
    private byte[]? passwordHash;
    private int stopped;
    private int acceptedJoins;
    private int chatMessages;
    private int actionMessages;
    private int participantCount;

    /// <summary>Keep the room's WinMX identity synchronized with its current screen name.</summary>
    public void UpdateOwnerName(string name) => Volatile.Write(ref owner, name);

    public HostedRoom(string name, string owner, bool allowRemote, ushort port = 0,
        string? banFile = null, Action<string>? diagnostic = null,
        int participantLimit = 24)
        : this(name, owner, port, banFile, diagnostic, participantLimit,
            new TcpListener(allowRemote ? IPAddress.Any : IPAddress.Loopback, port),
            allowRemote) { }

    /// <summary>Create a guest-only room behind an already-identified shared listener.</summary>
    internal static HostedRoom OnSharedPort(string name, string owner, ushort port, string? banFile = null,
        Action<string>? diagnostic = null, int participantLimit = 24,
        bool allowRemote = false, string? serverVersion = null)
        => new(name, owner, port, banFile, diagnostic, participantLimit, listener: null,
            allowRemote, serverVersion);

    private HostedRoom(string name, string owner, ushort port, string? banFile,
        Action<string>? diagnostic, int participantLimit, TcpListener? listener,
        bool allowRemote, string? serverVersion = null)
    {
        // The name is validated before the ban file is read or any listener starts, so a bad name
        // throws with nothing to clean up.
        if (name.Length > 80 || !ChatPacket.IsWireRoomAddress(name))
            throw new ArgumentException("Enter a room name of 1–80 WinMX-compatible characters.", nameof(name));
        // The setter rejects values outside 1–600. A negative int casts to a large uint and is
        // rejected too.
        ParticipantLimit = (uint)participantLimit;
        this.name = name;
        this.owner = owner;
        this.serverVersion = serverVersion;
        this.banFile = banFile;
        Diagnostic = diagnostic;
        // A missing file means no bans. Lines that do not parse as addresses are skipped.
        if (banFile is not null && File.Exists(banFile))
            foreach (var line in File.ReadLines(banFile))
                if (IPAddress.TryParse(line, out var ip)) bans.Add(ip);
        roomToken = lifetime.Token;
        this.allowRemote = allowRemote;
        // A shared-port room still starts a private loopback listener on a free port.
        // LocalJoinAddress is built from that listener's port.
        this.listener = listener ?? new TcpListener(IPAddress.Loopback, 0);
        this.listener.Start();
        var ep = (IPEndPoint)this.listener.LocalEndpoint;
        // Shared rooms report the shared port. Otherwise the bound port is reported, which
        // resolves a requested 0 to the actual port.
        Port = listener is null ? port : ep.Port;
        LocalJoinAddress = RoomAddress.ForEndpoint(name, new IPEndPoint(IPAddress.Loopback, ep.Port));
        _ = Task.Run(() => AcceptAsync(this.listener, roomToken));
    }

    /// <summary>Notifies the host so values changed from clients can be persisted.</summary>
    public event Action? ProfileChanged;
    public (string Topic, string Welcome, byte[]? PasswordHash) ReadProfile()
    {
        var currentTopic = Volatile.Read(ref topic);
        var currentWelcome = Volatile.Read(ref welcome);
        var digest = Volatile.Read(ref passwordHash);
        // The digest is copied so callers cannot modify the stored hash. RestoreProfile copies its
        // input for the same reason.
        return (currentTopic, currentWelcome, digest?.ToArray());
    }
    public void RestoreProfile(string savedTopic, string savedWelcome, byte[]? savedPasswordHash)
    {
        topic = savedTopic;
        welcome = savedWelcome;
        passwordHash = savedPasswordHash?.ToArray();
    }
    public int Port { get; }
    public string LocalJoinAddress { get; }
    public string Name { get => name; }
    /// <summary>The complete room name exactly as participants see it in an address.</summary>
    internal string ListingName { get => name; }
    /// <summary>Visible plain-text topic used by WinMX's public-room protocol.</summary>
    internal string ListingTopic
    {
        get
        {
            var visibleTopic = Volatile.Read(ref topic);
            // Colour codes are stripped and only characters from space to '~' are kept. Example:
            // plain text "Café night" becomes "[WM4U] Caf night".
            return "[WM4U] " + new string(
                ChatColours.PlainText(visibleTopic).Where(c => c is >= ' ' and <= '~').ToArray());
        }
    }
    /// <summary>Maximum guests admitted at once (1–600).</summary>
    public uint ParticipantLimit
    {
        get => (uint)Volatile.Read(ref participantLimit);
        set
        {
            if (value is < 1 or > MaximumParticipants) throw new ArgumentOutOfRangeException(nameof(value));
            Volatile.Write(ref participantLimit, (int)value);
        }
    }
    /// <summary>Guests currently admitted and able to receive room traffic.</summary>
    internal uint ParticipantCount => (uint)Volatile.Read(ref participantCount);
    internal int AcceptedJoins => Volatile.Read(ref acceptedJoins);
    internal int ChatMessages => Volatile.Read(ref chatMessages);
    internal int ActionMessages => Volatile.Read(ref actionMessages);
    /// <summary>Optional move, ban, and rejection diagnostics. Callers must not block.</summary>
    internal Action<string>? Diagnostic { get; set; }
    public string AddressFor(IPAddress endpoint) => RoomAddress.ForEndpoint(name, new IPEndPoint(endpoint, Port));

    /// <summary>Enable a public WinMX room, optionally advertising through this LAN.</summary>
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

    /// <summary>Compact Web/LAN description for this authoritative room instance.</summary>
    public WpnChannel Describe(string address) => new(address, ParticipantCount,
        ParticipantLimit, ListingTopic);
    private async Task AcceptAsync(TcpListener listener, CancellationToken token)
    {
        // Exceptions are swallowed only once the room is cancelled. Any other failure ends the
        // accept loop.
        try
        {
            while (!token.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(token);
                // Wait(0) never blocks. A slot taken here is released in ServeAsync.
                if (!slots.Wait(0)) client.Dispose();
                else _ = ServeAsync(client, token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (SocketException) when (token.IsCancellationRequested) { }
        catch (ObjectDisposedException) when (token.IsCancellationRequested) { }
    }

    /// <summary>Serve a room connection already identified by the host listener.</summary>
    internal async Task ServeSharedConnectionAsync(TcpClient client, byte[] key,
        CancellationToken token)
    {
        var remote = ((IPEndPoint)client.Client.RemoteEndPoint!).Address;
        var local = IPAddress.IsLoopback(remote);
        if (!allowRemote && !local) return;
        // No slot is taken after disposal or when full, so the finally block releases only a slot
        // this call acquired.
        if (roomToken.IsCancellationRequested || !slots.Wait(0)) return;
        try
        {
            // Either the shared listener's token or the room's disposal ends this guest.
            using var connection = CancellationTokenSource.CreateLinkedTokenSource(token, roomToken);
            await AcceptClientBlockAsync(client.GetStream(), key, local, connection.Token,
                remote);
        }
        finally { slots.Release(); }
    }

    private async Task ServeAsync(TcpClient client, CancellationToken token)
    {
        using (client)
        {
            try
            {
                var remote = ((IPEndPoint)client.Client.RemoteEndPoint!).Address;
                await RunConnectedAsync(client.GetStream(), IPAddress.IsLoopback(remote),
                    token, remote);
            }
            finally { slots.Release(); }
        }
    }

    /// <summary>Perform one authenticated incoming room transport.</summary>
    internal async Task RunConnectedAsync(Stream stream, bool local, CancellationToken token,
        IPAddress? address = null)
    {
        using (stream)
        {
            try
            {
                // Only the hosted-room service is served. Any other service completes at once, and
                // the stream is closed.
                await WpnIncomingHandshake.DispatchAsync(stream, (service, connection, key, cancellation)
                    => service == WpnIncomingHandshake.Service.HostedRoom
                        ? AcceptClientBlockAsync(connection, key, local, cancellation, address)
                        : Task.CompletedTask, token);
            }
            catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException
                or InvalidDataException or ObjectDisposedException)
            {
                // Incompatible clients and cancelled transports should close quietly.
                if (!token.IsCancellationRequested) Diagnostic?.Invoke(
                    $"Room handshake ended: {ex.GetType().Name}.");
                return;
            }
        }
    }
    internal partial Task AcceptClientBlockAsync(Stream stream,
        byte[] key, bool local, CancellationToken token, IPAddress? address = null);

    private async Task HandleMessageAsync(Guest guest, string message, CancellationToken token)
    {
        if (message.StartsWith('/'))
        {
            // The message is split at the first space into a case-insensitive command and an
            // argument. Commands are not counted as chat.
            string[] pieces = message.Split(' ', 2, StringSplitOptions.TrimEntries);
            var command = pieces[0].ToLowerInvariant();
            var argument = pieces.Length == 2 ? pieces[1] : "";
            switch (command)
            {
                case "/me" or "/action" or "/emote":
                    if (argument.Length > 0) await BroadcastActionAsync(guest, argument, token);
                    else await Reply("Use /me text.");
                    break;
                case "/msg":
                    await SendPrivateAsync(guest, argument, token);
                    break;
                case "/login":
                    await Reply(guest.Owner ? "You are the room host."
                        : guest.Operator ? "You already have room admin privileges."
                        : "You are in the room as a guest. The host can grant admin privileges.");
                    break;
                case "/channelname":
                    await Reply(name);
                    break;
                case "/motd":
                    // "/motd text" and "/limit n" jump into the admin path. The inner switch then
                    // handles them as /setmotd and /setlimit, and because they are not owner-only,
                    // operators may use them.
                    if (argument.Length != 0) goto case "/op";
                    if (welcome.Length == 0)
                        await Reply("No welcome message is set.");
                    else
                        foreach (var line in WelcomeLines(welcome))
                            await Reply(line);
                    break;
                case "/limit":
                    if (argument.Length != 0) goto case "/op";
                    await Reply($"Room capacity: {ParticipantLimit}.");
                    break;
                case "/help":
                    await Reply("Commands: /me, /action, /emote, /msg, /channelname, /topic, /motd, "
                        + "/setmotd, /limit, /setlimit, /redirect, /redirectuser, /op, /deop, /opmsg, "
                        + "/kick, /ban, "
                        + "/unban, /listbans, /clearbans, /setpassword, /rempassword.");
                    break;
                default:
                    await Reply(ChatColours.ToWire("#c58#Command unavailable. Type /help for room commands."));
                    break;
                case "/op": case "/deop": case "/opmsg": case "/topic": case "/kick": case "/ban": case "/unban":
                case "/clearbans": case "/listbans": case "/setpassword": case "/rempassword":
                case "/redirect": case "/redirectuser": case "/setlimit": case "/setmotd":
                    // The "is ... or ..." pattern binds to command, so /op, /deop, /setpassword
                    // and /rempassword are owner-only, and operators may run every other command
                    // in this group.
                    if (!guest.IsAdmin || (!guest.Owner && command is "/op" or "/deop"
                        or "/setpassword" or "/rempassword"))
                    {
                        await Reply("Access denied.");
                        break;
                    }
                    switch (command)
                    {
                        case "/opmsg":
                        {
                            if (argument.Length is 0) { await Reply("Use /opmsg text."); break; }
                            // Every admin, including the sender, receives the message.
                            foreach (var peer in joined.Where(peer => peer.IsAdmin))
                                await SendWithDeadlineAsync(peer, 210,
                                    Text($"[Operators · {guest.Name}] {ChatColours.ToWire(argument)}"),
                                    token);
                            break;
                        }
                        case "/topic":
                            topic = argument;
                            ProfileChanged?.Invoke();
                            await BroadcastAsync(300,
                                Text(ChatColours.PlainText(topic)), token);
                            break;
                        case "/redirect" or "/redirectuser":
                        {
                            var address = argument;
                            Guest? selected = null;
                            if (command == "/redirectuser")
                            {
                                // Quoted form: the name ends at the first '" ' after the opening
                                // quote. Example: "Bob 1" X gives end 6, target 8, name Bob 1.
                                // Unquoted form: the name ends at the first space. An end of -1 or
                                // 0 is rejected.
                                var end = argument.StartsWith('"') ? argument.IndexOf("\" ", 1, StringComparison.Ordinal)
                                    : argument.IndexOf(' ');
                                var target = end + (argument.StartsWith('"') ? 2 : 1);
                                if (end <= 0 || target >= argument.Length) { await Reply("Use /redirectuser \"username\" followed by the full WinMX room address."); break; }
                                var username = argument[..end].TrimStart('"');
                                address = argument[target..].Trim();
                                Guest[] matches = [.. joined.Where(peer =>
                                    ChatColours.PlainText(peer.Name).Equals(username, StringComparison.OrdinalIgnoreCase))];
                                // An exact plain-name match is tried first, then the screen name.
                                // Ambiguous or admin targets are refused.
                                if (matches.Length == 0)
                                    matches = [.. joined.Where(peer =>
                                        ChatUsername.ScreenName(ChatColours.PlainText(peer.Name))
                                            .Equals(username, StringComparison.OrdinalIgnoreCase))];
                                if (matches.Length > 1) { await Reply("More than one user has that name. Use the username with its numeric ID."); break; }
                                if (matches.Length == 0 || matches[0].IsAdmin) { await Reply("No eligible guest matches that username."); break; }
                                selected = matches[0];
                            }

                            // Direct WinMX room addresses contain both endpoint and suffix entropy.
                            try
                            {
                                // The address is limited to 93 characters from space to '~' or
                                // U+00A0–U+00FF. RoomAddress.Endpoint is called only to validate
                                // it. Its result is discarded, and a FormatException reports a bad
                                // address.
                                if (address.Length > 93 || address.Any(c => c is < ' ' or (> '~' and < '\u00a0') or > '\u00ff'))
                                    throw new FormatException();
                                RoomAddress.Endpoint(address);
                            }
                            catch (FormatException)
                            {
                                await Reply("Enter the full destination room address, including its 12-character suffix.");
                                break;
                            }

                            // Admins never receive a redirect. Without a selected user, every
                            // other guest does.
                            foreach (var peer in joined.Where(peer => !peer.IsAdmin
                                && (selected is null || peer == selected)))
                                await SendWithDeadlineAsync(peer, 400, Text(address), token);
                            await Reply(selected is null ? "Redirect sent to guests."
                                : $"Redirect sent to {selected.Name}.");
                            break;
                        }
                        case "/setlimit" or "/limit":
                            // Limits set by command start at 5, although the property accepts 1.
                            if (uint.TryParse(argument, out var limit) && limit is >= 5 and <= MaximumParticipants)
                            {
                                ParticipantLimit = limit;
                                ProfileChanged?.Invoke();
                                await Reply($"Room capacity set to {limit}.");
                            }
                            else await Reply($"Enter a room limit from 5 to {MaximumParticipants}.");
                            break;
                        case "/setmotd" or "/motd":
                            welcome = argument;
                            ProfileChanged?.Invoke();
                            // An empty welcome still broadcasts one empty line, because
                            // WelcomeLines yields none for it.
                            if (argument.Length == 0)
                                await BroadcastAsync(210, Text(""), token);
                            else
                                foreach (var line in WelcomeLines(argument))
                                    await BroadcastAsync(210, Text(line), token);
                            break;
                        case "/deop" or "/op":
                        {
                            var peer = FindGuest(argument);
                            // The host's own rank cannot be changed.
                            if (peer is null || peer.Owner) { await Reply("Choose a current guest."); break; }
                            var op = command == "/op"; var target = ChatColours.PlainText(peer.Name);
                            if (peer.Operator == op) {
                                await Reply(op ? $"{target} already has admin privileges."
                                    : $"{target} does not have admin privileges."); break;
                            }
                            // Operator is set before broadcasting so User() carries the new rank.
                            // Guest instances are shared with the joined list, so this change is
                            // visible there.
                            peer.Operator = op;
                            // Echo the claimant's original native identity and rank packets together.
                            await BroadcastAsync(116, [.. Identity(peer)! , .. User(peer, true)], token);
                            await BroadcastAsync(210,
                                Text(op ? $"{target} has been added to admin."
                                    : $"{target} has been removed from admin."), token);
                            break;
                        }
                        case "/kick" or "/ban":
                        {
                            var peer = FindGuest(argument);
                            if (peer is null || peer.IsAdmin)
                            {
                                await Reply("Choose a current guest without operator privileges.");
                                break;
                            }
                            // A ban is applied only when the guest's address is known and the ban
                            // is stored. Otherwise the guest stays connected. A kick records
                            // nothing.
                            if (command == "/ban" && (peer.Address is not { } address
                                || !UpdateBan(address, true)))
                            {
                                await Reply("Could not save the ban.");
                                break;
                            }
                            // The notice is sent before the stream is disposed so the guest
                            // receives the reason before the connection drops.
                            await SendWithDeadlineAsync(peer, 210,
                                Text(command == "/ban" ? "You were banned." : "You were kicked."), token);
                            peer.Stream.Dispose();
                            await Reply(command == "/ban" ? "Guest banned." : "Guest kicked.");
                            break;
                        }
                        case "/unban":
                            // The Contains check ensures an address that is not banned reports
                            // failure without rewriting the file.
                            await Reply(IPAddress.TryParse(argument, out var unbanned)
                                && bans.Contains(unbanned) && UpdateBan(unbanned, false)
                                ? "Ban removed." : "No matching ban could be removed.");
                            break;
                        case "/clearbans":
                            await Reply(StoreBans([])
                                ? "Room bans cleared." : "Could not clear the room bans.");
                            break;
                        case "/listbans":
                            await Reply(bans.Count is 0 ? "No bans." : $"Banned addresses: {bans.Count}.");
                            foreach (var ip in bans)
                                await Reply(ip.ToString());
                            break;
                        // The "when" guard sends an empty /setpassword to default, which replies
                        // with usage. Every other command in this group has its own case.
                        case "/setpassword" when argument.Length > 0:
                            // Only the SHA-256 digest of the UTF-8 bytes is kept. ReadProfile and
                            // RestoreProfile carry this digest, not the text.
                            passwordHash = HashPassword(argument);
                            ProfileChanged?.Invoke();
                            await Reply("Room password set.");
                            break;
                        case "/rempassword":
                            passwordHash = null;
                            ProfileChanged?.Invoke();
                            await Reply("Room password removed.");
                            break;
                        default:
                            await Reply("Use /setpassword password.");
                            break;
                    }
                    break;
            }
            return;
        }

        // Recognised plugin lines go out as room text (210) instead of chat (201), and they still
        // count as chat messages.
        if (MusicPluginLine(guest.Name, message) is { } status)
            await BroadcastAsync(210, Text(ChatColours.ToWire(status)), token);
        else
            await BroadcastAsync(201,
                Text(guest.Name, ChatColours.ToWire(message)), token);
        Interlocked.Increment(ref chatMessages);

        // Replies go only to the guest who issued the command.
        Task Reply(string text)
            => SendWithDeadlineAsync(guest, 210, Text(text), token);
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
    /// Returns the first match in join order, by raw, plain or screen name, ignoring case. There is
    /// no ambiguity check here.
    /// </summary>
    private Guest? FindGuest(string name)
        => joined.Find(peer => peer.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
            || ChatColours.PlainText(peer.Name).Equals(name, StringComparison.OrdinalIgnoreCase)
            || ChatUsername.ScreenName(ChatColours.PlainText(peer.Name))
                .Equals(name, StringComparison.OrdinalIgnoreCase));

    private async Task SendPrivateAsync(Guest sender, string argument, CancellationToken token)
    {
        var end = argument.StartsWith('"') ? argument.IndexOf("\" ", 1, StringComparison.Ordinal)
            : argument.IndexOf(' ');
        var messageStart = end + (argument.StartsWith('"') ? 2 : 1);
        // The end > 0 check keeps the slice in range when no separator is found.
        var recipient = end > 0 ? FindGuest(argument[..end].TrimStart('"')) : null;
        if (recipient is null || messageStart >= argument.Length)
        {
            await SendWithDeadlineAsync(sender, 210,
                Text("Use /msg \"username\" message. The recipient must be in the room."), token);
            return;
        }
        var message = ChatColours.ToWire(argument[messageStart..]);
        await SendWithDeadlineAsync(recipient, 210,
            Text($"[Private from {sender.Name}] {message}"), token);
        // Messaging yourself delivers a single copy.
        if (sender != recipient)
            await SendWithDeadlineAsync(sender, 210,
                Text($"[Private to {recipient.Name}] {message}"), token);
    }

    private static byte[] HashPassword(string value) => SHA256.HashData(Encoding.UTF8.GetBytes(value));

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

    /// <summary>
    /// Payload layout: speed (uint16 LE) at 0, route (uint32 LE) at 2, route port (uint16 LE) at 6,
    /// file count (uint32 LE) at 8, then a NUL-terminated Latin-1 name from byte 12. Any malformed
    /// or invalid payload leaves the guest unchanged.
    /// </summary>
    private async Task<Guest> RenameAsync(Guest guest, byte[] payload, CancellationToken token)
    {
        if (payload.Length < 14) return guest;
        var end = Array.IndexOf(payload, (byte)0, 12);
        // end of -1 (no terminator) or 12 (empty name) is rejected. The 108 cap limits the name to
        // 96 bytes, matching ValidUsername.
        if (end is < 13 or > 108) return guest;
        var name = Encoding.Latin1.GetString(payload, 12, end - 12);
        if (!ValidUsername(name)) return guest;
        // Only other guests are compared, by screen name, so changing your own colour codes is
        // allowed.
        if (NameInUse(name, guest))
        {
            await SendWithDeadlineAsync(guest, 210,
                Text("Username already in use."), token);
            return guest;
        }
        // "with" copies every property, including Operator, Address and typing state, so the
        // renamed guest keeps its rank.
        var renamed = guest with { Name = name, Speed = BinaryPrimitives.ReadUInt16LittleEndian(payload),
            Route = BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(2)),
            RoutePort = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(6)),
            Files = BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(8)) };
        // Callers must continue with the returned instance because the list now holds the renamed
        // copy. IndexOf uses record value equality.
        joined[joined.IndexOf(guest)] = renamed;
        // Peers receive the old identity followed by the new user record in one packet.
        await BroadcastAsync(116, [.. Identity(guest)!, .. User(renamed, true)], token);
        // A rename that keeps the same name still updates speed, route and files, but announces
        // nothing.
        if (guest.Name != renamed.Name)
            await BroadcastAsync(210,
                Text($"{guest.Name} has changed their username to {renamed.Name}."), token);
        Diagnostic?.Invoke("Room applied a screen-name change.");
        return renamed;
    }

    private bool NameInUse(string login, Guest? current = null)
    {
        var name = ChatUsername.ScreenName(ChatColours.PlainText(login));
        return joined.Any(peer => peer != current
            && ChatUsername.ScreenName(ChatColours.PlainText(peer.Name)).Equals(name,
                StringComparison.OrdinalIgnoreCase));
    }

    private static bool ValidUsername(string wireName)
    {
        // The 96-character limit applies to the wire form, including colour codes.
        if (wireName.Length is 0 or > 96) return false;
        var plain = ChatColours.PlainText(wireName);
        return ChatUsername.IsWireName(plain);
    }

    private async Task BroadcastActionAsync(Guest guest, string text, CancellationToken token)
    {
        await BroadcastAsync(203,
            Text(guest.Name, ChatColours.ToWire(text)), token);
        Interlocked.Increment(ref actionMessages);
    }

    private async Task UpdateTypingAsync(Guest guest, bool typing, CancellationToken token)
    {
        // Any typing packet marks the sender as able to receive typing updates from others.
        guest.SupportsTyping = true;
        var ticks = Environment.TickCount64;
        // A "stopped" update is ignored unless the guest was typing. A repeated "typing" update is
        // sent at most once per 1500 ms. The first one always goes out because LastTypingUpdate
        // starts at 0.
        if (!typing && !guest.Typing || typing && guest.LastTypingUpdate != 0
            && unchecked(ticks - guest.LastTypingUpdate) < 1500)
        {
            return;
        }
        guest.Typing = typing;
        if (typing) guest.LastTypingUpdate = ticks;
        var name = Text(guest.Name);
        var update = new byte[1 + name.Length];
        // Layout: a flag byte, then the NUL-terminated name. Example: typing by "Al" gives [1,
        // 'A', 'l', 0].
        update[0] = typing ? (byte)1 : (byte)0;
        name.CopyTo(update, 1);
        // Typing is an advisory native packet, not part of a guest's durable state.
        await Task.WhenAll(joined.Where(peer => peer.SupportsTyping && peer != guest)
            .Select(peer => SendWithDeadlineAsync(peer, 0x7E40, update, token)));
    }

    /// <summary>
    /// This goes to every joined guest, including the sender, and the sends run concurrently.
    /// </summary>
    private async Task BroadcastAsync(ushort type, byte[] payload, CancellationToken token)
        => await Task.WhenAll(joined.Select(peer => SendWithDeadlineAsync(peer, type, payload, token)));

    /// <summary>Send to one guest, disconnecting a peer that cannot receive promptly.</summary>
    private static async Task SendWithDeadlineAsync(Guest guest, ushort type, byte[] payload, CancellationToken token)
    {
        // Each send has a 2-second limit. On timeout, I/O failure or cancellation, that guest's
        // stream is disposed instead of throwing, so one slow peer cannot fail or stall a
        // broadcast beyond this limit.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(2));
        try { await SendAsync(guest, type, payload, deadline.Token); }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException
            or ObjectDisposedException) { guest.Stream.Dispose(); }
    }

    private static async Task SendAsync(Guest guest, ushort type, byte[] payload, CancellationToken token)
    {
        // The whole frame is built first and then encrypted in place before writing.
        var frame = ChatPacket.Frame(type, payload); guest.Cipher.Encrypt(frame);
        await guest.Stream.WriteAsync(frame, token);
    }

    private static async Task<(ushort Type, byte[] Payload)> ReadAsync(
        Stream stream, WinMxChatCipher cipher, CancellationToken token)
    {
        // Header: type (uint16 LE) at 0 and payload length (uint16 LE) at 2. The header must be
        // decrypted before the length can be read.
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, token); cipher.Decrypt(header);
        var length = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(2));
        // The payload is capped at 1024 bytes, and anything larger ends the connection. A length
        // of 0 yields an empty payload.
        if (length > 1024) throw new InvalidDataException("Oversized room packet.");
        var payload = new byte[length];
        await stream.ReadExactlyAsync(payload, token); cipher.Decrypt(payload);
        return (BinaryPrimitives.ReadUInt16LittleEndian(header), payload);
    }

    static string ReadText(byte[] payload, int start)
    {
        // Text must be NUL-terminated. Latin-1 maps each byte to one character.
        var end = Array.IndexOf(payload, (byte)0, start);
        if (end < 0) throw new InvalidDataException("Unterminated room text.");
        return Encoding.Latin1.GetString(payload, start, end - start);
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

    /// <summary>
    /// Each value is NUL-terminated. Example: Text("Al", "hi") gives "Al\0hi\0". Characters above
    /// U+00FF encode as '?'.
    /// </summary>
    private static byte[] Text(params string[] values)
        => Encoding.Latin1.GetBytes(string.Join('\0', values) + '\0');

    private static byte[] Identity(Guest guest)
    {
        // Layout: name, a NUL (left at zero), route (uint32 LE), port (uint16 LE). Example: "Al"
        // gives 9 bytes. The offsets assume one byte per name character, which Latin-1 guarantees.
        var value = new byte[guest.Name.Length + 7];
        Encoding.Latin1.GetBytes(guest.Name, value);
        BinaryPrimitives.WriteUInt32LittleEndian(value.AsSpan(guest.Name.Length + 1), guest.Route);
        BinaryPrimitives.WriteUInt16LittleEndian(value.AsSpan(guest.Name.Length + 5), guest.RoutePort);
        return value;
    }

    private static byte[] User(Guest guest, bool roster = false)
    {
        var rank = guest.Owner ? RoomRank.Host : guest.Operator ? RoomRank.Operator : RoomRank.Guest;
        var value = Identity(guest);
        // Appends speed (uint16 LE), file count (uint32 LE) and a rank byte, giving name length +
        // 14 bytes, or + 15 with the roster trailer.
        byte[] user = [.. value, 0, 0, 0, 0, 0, 0, (byte)rank];
        BinaryPrimitives.WriteUInt16LittleEndian(user.AsSpan(guest.Name.Length + 7), guest.Speed);
        BinaryPrimitives.WriteUInt32LittleEndian(user.AsSpan(guest.Name.Length + 9), guest.Files);
        return roster ? [.. user, 0] : user;
    }

    private static readonly byte[] KeepAliveReply = [0x00];

    public void Dispose()
    {
        // A second Dispose does nothing.
        if (Interlocked.Exchange(ref stopped, 1) != 0) return;
        // Cancelling before stopping the listener lets the accept loop see cancellation and exit
        // quietly.
        lifetime.Cancel();
        listener.Stop();
        lifetime.Dispose();
    }

    private sealed record Guest(Stream Stream, WinMxChatCipher Cipher, string Name, uint Route,
        ushort RoutePort, ushort Speed, uint Files, bool Owner)
    {
        public IPAddress? Address { get; set; }
        public bool UsesNativeJoinNotice { get; init; }
        public bool SupportsTyping { get; set; }
        public bool Typing { get; set; }
        public long LastTypingUpdate { get; set; }
        public bool Operator { get; set; }
        public bool IsAdmin => Owner || Operator;
    }
}
