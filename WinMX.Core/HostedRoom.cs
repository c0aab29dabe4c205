/*
 * Runs one WinMX chat room over TCP. Connections arrive either from the room's own listener
 * through AcceptAsync and ServeAsync, or already keyed from a shared port through
 * ServeSharedConnectionAsync. Each connection must take a slot from a counting semaphore and a
 * reservation from a per-address join guard before the guest is served. Non-slash lines become
 * chat. Slash lines go through alias mapping, the disabled-command set and RequiredAccess before a
 * command handler changes shared room state (guest list, bans, username blocks, accounts, topic,
 * welcome). Every outgoing packet is framed and encrypted with the receiving guest's own cipher
 * under a two-second deadline. Dispose stops everything exactly once.
 */
using System.Net.Sockets;
using System.Net;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace WinMX.Core;

/// <summary>
/// A chat room that WinMX clients can join directly.
/// </summary>
public sealed partial class HostedRoom : IDisposable
{
    public const string ServerName = "SyleVio Server - RMXS";
    public const string ServerVersion = "0.5.0 Alpha 1";
    /// <summary>
    /// A shared payload of a single zero byte. Being static and readonly fixes only the array
    /// reference, not its contents.
    /// </summary>
    private static readonly byte[] KeepAliveReply = new byte[1];
    /// <summary>
    /// Captured once for the whole type, so /uptime can report process-wide uptime next to the
    /// per-room startedAt.
    /// </summary>
    private static readonly long ServerStartedAt = Stopwatch.GetTimestamp();
    /// <summary>
    /// These are the only commands that ReadDisabledCommands accepts for disabling. /help lists
    /// them after its four fixed entries, filtered by the disabled set and by the caller's access.
    /// </summary>
    private static readonly string[] OptionalCommands =
    [
        "/me", "/msg", "/topic", "/motd", "/op", "/deop", "/opmsg", "/kick", "/ban",
        "/unban", "/listbans", "/block", "/unblock", "/listblocks", "/setpassword", "/rempassword",
        "/setmotd", "/setlimit", "/redirectuser", "/clearbans",
        "/limit", "/redirect", "/visible", "/setlogin", "/save", "/load", "/reload", "/uptime", "/channelname"
    ];
    /// <summary>
    /// The upper bound enforced for ParticipantLimit, connectionsPerIp, /limit and
    /// ApplyLiveSettings capacity.
    /// </summary>
    public const int MaximumParticipants = 600;
    /// <summary>
    /// Dispose cancels this source. Its token (roomToken) ends the accept loop and is linked into
    /// every shared-port guest connection.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Allows 648 concurrent connections, 48 more than MaximumParticipants. A slot is held from
    /// acceptance until the connection is served to completion, so sockets still in the handshake
    /// count too.
    /// </summary>
    private readonly SemaphoreSlim slots = new(HostedRoom.MaximumParticipants + 48);
    /// <summary>
    /// TryEnter takes an address and a tick count. It returns a reservation that the serving method
    /// disposes when the join attempt ends, or null when admission is refused.
    /// </summary>
    private readonly RoomJoinGuard joinGuard = new();
    /// <summary>
    /// Never null once construction finishes. Rooms built without a listener get a loopback
    /// listener on an ephemeral port.
    /// </summary>
    private readonly TcpListener? listener;
    private readonly BotCompatibility botCompatibility;
    private readonly SemaphoreSlim gate = new(1);
    /// <summary>
    /// Guests currently in the room. RenameAsync swaps an entry for a new record copy, so code
    /// holding an old Guest reference must take the returned one.
    /// </summary>
    private readonly List<Guest> joined = [];
    /// <summary>
    /// Banned addresses, seeded from the lines of banFile that parse as IP addresses.
    /// </summary>
    private readonly HashSet<IPAddress> bans = [];
    private readonly CancellationToken roomToken;
    private readonly bool allowRemote;
    /// <summary>
    /// Serialises lazy creation of the chat log, each write to it, and its disposal in Dispose.
    /// </summary>
    private readonly object chatLogGate = new();
    /// <summary>
    /// Per-room start time for /uptime. ServerStartedAt is shared by all rooms.
    /// </summary>
    private readonly long startedAt = Stopwatch.GetTimestamp();
    /// <summary>
    /// The minimum access for /visible. ApplyLiveSettings refuses a value below Admin;
    /// redirectAccess, which governs both /redirect and /redirectuser, follows the same rule.
    /// </summary>
    private RoomAccess visibilityAccess;
    private RoomAccess redirectAccess;
    /// <summary>
    /// Receives the room and true for "on" or false for "off", and returns the reply text. A null
    /// delegate or a null reply produces the "unavailable" message.
    /// </summary>
    private readonly Func<HostedRoom, bool, string?>? setVisibility;
    /// <summary>
    /// These defaults remain only when no adminKey is given. With an adminKey the constructor
    /// replaces them with the initial topic (or the room name) and the initial welcome (or empty).
    /// </summary>
    private string topic = "#c64#SyleVio Test Room", welcome = "#c221#This is a test motto.";
    private readonly string name;
    private readonly string? banFile, userBlockFile, chatLogDirectory;
    private RoomChatLog? chatLog;
    /// <summary>
    /// Normalised usernames, compared case-insensitively. Each entry also matches a guest whose
    /// screen name equals it (see IsBlocked and MatchesBlock).
    /// </summary>
    private readonly HashSet<string> blockedUsers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Login to the plaintext password set by /setlogin during this session, exposed through
    /// ChangedLogins. ApplyLiveSettings empties it when it replaces the accounts.
    /// </summary>
    private readonly Dictionary<string, string> changedLogins = new(StringComparer.OrdinalIgnoreCase);
    private bool logChat;
    /// <summary>
    /// Zero turns off the per-address cap in AdmissionLimit.
    /// </summary>
    private int connectionsPerIp;
    /// <summary>
    /// SHA-256 of entryPassword. The two fields are always assigned together, so both are null when
    /// the room has no password.
    /// </summary>
    private byte[]? passwordHash;
    private string? entryPassword;
    /// <summary>
    /// Set only when the constructor receives an adminKey. Without it, /login never grants host
    /// access.
    /// </summary>
    private readonly byte[]? adminHash;
    private HashSet<string> disabledCommands;
    private Regex? blockedWords;
    /// <summary>
    /// Keyed by login, case-insensitively. Each value holds the SHA-256 of the account key, the
    /// granted access and whether the account is a bot.
    /// </summary>
    private Dictionary<string, (byte[] Hash, RoomAccess Access, bool Bot)> accounts;
    /// <summary>
    /// 0 while running and 1 after Dispose. Interlocked.Exchange makes Dispose idempotent, and
    /// RecordChat reads this flag under chatLogGate.
    /// </summary>
    private int stopped;
    /// <summary>
    /// A tick count before which further rate-limit diagnostics are suppressed.
    /// </summary>
    private long nextJoinLimitNotice;
    private int participantLimit;
    /// <summary>
    /// The counters below are read with Volatile.Read. chatMessages and actionMessages are raised
    /// with Interlocked.Increment as messages are handled.
    /// </summary>
    private int acceptedJoins;
    private int chatMessages;
    private int actionMessages;
    private int participantCount;

    /// <summary>
    /// Called with the room and "/save", "/load" or "/reload", and returns the reply text. A null
    /// return falls back to an "unavailable" message in ConfigureAsync.
    /// </summary>
    public Func<HostedRoom, string, string?>? Configure { get; set; }
    /// <summary>
    /// Starts as loopback. /channelname builds the public address from it, and null makes it say
    /// the address is still being discovered.
    /// </summary>
    public IPAddress? PublishedAddress { get; set; } = IPAddress.Loopback;

    /// <summary>Creates a local listener on the requested port (zero selects an ephemeral port).</summary>
    public HostedRoom(
        string name, string owner, bool allowRemote, ushort port = 0, string? banFile = null,
        Action<string>? diagnostic = null, int participantLimit = 24, string? adminKey = null,
        IReadOnlyList<RoomAccount>? accounts = null, string? entryPassword = null,
        string? initialTopic = null, string? initialWelcome = null,
        RoomAccess visibilityAccess = RoomAccess.Admin,
        RoomAccess redirectAccess = RoomAccess.Admin,
        Func<HostedRoom, bool, string?>? setVisibility = null,
        IReadOnlyList<string>? disabledCommands = null,
        IReadOnlyList<string>? blockedWords = null, string? userBlockFile = null,
        string? chatLogDirectory = null, bool logChat = false, int connectionsPerIp = 5,
        BotCompatibility botCompatibility = BotCompatibility.Native)
        : this(name, owner, port, banFile, diagnostic, participantLimit,
            new TcpListener(allowRemote ? IPAddress.Any : IPAddress.Loopback, port),
            allowRemote, adminKey, accounts, entryPassword, initialTopic, initialWelcome,
            visibilityAccess, redirectAccess, setVisibility, disabledCommands, blockedWords,
            userBlockFile, chatLogDirectory, logChat, connectionsPerIp, botCompatibility)
    {
    }

    /// <summary>A room assigned to RMXS's single shared WPN port by its lifecycle manager.</summary>
    internal static HostedRoom OnSharedPort(
        string name, string owner, ushort port, string? banFile = null,
        Action<string>? diagnostic = null, int participantLimit = 24, bool allowRemote = false, string? serverVersion = null)
        => new(name, owner, port, banFile, diagnostic, participantLimit, null, allowRemote, serverVersion: serverVersion);

    /// <summary>
    /// Every construction path ends here. It validates inputs first, then builds the word filter,
    /// the disabled-command set and the account index, loads the block and ban files, and starts
    /// the listener. Finally it launches the accept loop, so a throw in any earlier step leaves no
    /// listener running.
    /// </summary>
    private HostedRoom(
        string name, string owner, ushort port, string? banFile,
        Action<string>? diagnostic, int participantLimit, TcpListener? listener, bool allowRemote,
        string? adminKey = null, IReadOnlyList<RoomAccount>? accounts = null,
        string? entryPassword = null, string? initialTopic = null, string? initialWelcome = null,
        RoomAccess visibilityAccess = RoomAccess.Admin,
        RoomAccess redirectAccess = RoomAccess.Admin,
        Func<HostedRoom, bool, string?>? setVisibility = null,
        IReadOnlyList<string>? disabledCommands = null,
        IReadOnlyList<string>? blockedWords = null, string? userBlockFile = null,
        string? chatLogDirectory = null, bool logChat = false, int connectionsPerIp = 5,
        BotCompatibility botCompatibility = BotCompatibility.Native, string? serverVersion = null)
    {
        // The name must be 1–80 characters, each from space (32) to tilde (126), and not only
        // whitespace.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 80 || name.Any(character => character < 32 || character > 126))
            throw new ArgumentException("Enter a room name of 1–80 printable ASCII characters.", nameof(name));
        // The setter throws for values outside 1–600. A negative int becomes a huge uint, so -1
        // becomes 4294967295 and is rejected too.
        ParticipantLimit = (uint)participantLimit;
        // 0 is accepted and means no per-address cap.
        if (connectionsPerIp is < 0 or > HostedRoom.MaximumParticipants) throw new ArgumentOutOfRangeException(nameof(connectionsPerIp));
        this.connectionsPerIp = connectionsPerIp;
        this.botCompatibility = botCompatibility;
        this.name = name;
        this.owner = owner;
        this.serverVersion = serverVersion;
        this.visibilityAccess = visibilityAccess;
        this.redirectAccess = redirectAccess;
        this.setVisibility = setVisibility;
        this.blockedWords = HostedRoom.BuildWordFilter(blockedWords);
        this.disabledCommands = HostedRoom.ReadDisabledCommands(disabledCommands);
        // ToDictionary throws when two logins differ only in letter case, because keys compare
        // case-insensitively.
        this.accounts = (accounts ?? []).ToDictionary(account => account.Login, account => (HostedRoom.HashPassword(account.Key), account.Access, account.Bot), StringComparer.OrdinalIgnoreCase);
        // Topic, welcome and entry password settings take effect only together with an adminKey.
        if (adminKey is not null)
        {
            adminHash = HostedRoom.HashPassword(adminKey);
            topic = initialTopic ?? name;
            welcome = initialWelcome ?? "";
            // An empty entry password counts as none.
            this.entryPassword = string.IsNullOrEmpty(entryPassword) ? null : entryPassword;
            passwordHash = this.entryPassword is null ? null : HostedRoom.HashPassword(this.entryPassword);
        }
        this.banFile = banFile;
        this.userBlockFile = userBlockFile;
        this.chatLogDirectory = chatLogDirectory;
        this.logChat = logChat;
        // Each line is normalised and kept if it has 1–100 characters and does not start with '#',
        // so '#' lines act as comments.
        if (userBlockFile is not null && File.Exists(userBlockFile))
        {
            foreach (string line in File.ReadLines(userBlockFile))
            {
                string block = WpnIgnoredUsers.Normalize(line);
                if (block.Length is > 0 and <= 100 && !block.StartsWith("#", StringComparison.Ordinal)) blockedUsers.Add(block);
            }
        }
        Diagnostic = diagnostic;
        // Lines that do not parse as an IP address are skipped without a message.
        if (banFile is not null && File.Exists(banFile))
        {
            foreach (string line in File.ReadLines(banFile))
            {
                if (IPAddress.TryParse(line, out var address)) bans.Add(address);
            }
        }
        roomToken = lifetime.Token;
        this.allowRemote = allowRemote;
        // The parameter is null for shared-port rooms, which still get their own loopback listener
        // on an ephemeral port.
        this.listener = listener ?? new TcpListener(IPAddress.Loopback, 0);
        this.listener.Start();
        var ep = (IPEndPoint)this.listener.LocalEndpoint;
        // Here `listener` is the parameter, not the field. A shared-port room reports the port it
        // was given. A room with its own listener reports the bound port, which turns a requested
        // 0 into the actual ephemeral port.
        Port = listener is null ? port : ep.Port;
        // Always built from the local listener's port on loopback, even when the room is published
        // on a shared port.
        LocalJoinAddress = RoomAddress.ForEndpoint(name, new IPEndPoint(IPAddress.Loopback, ep.Port));
        // Runs detached. The loop ends only when roomToken is cancelled.
        _ = Task.Run(() => AcceptAsync(this.listener, roomToken));
    }

    public int Port { get; }
    internal string ListingName => name;
    /// <summary>
    /// Strips colour codes from the topic through ChatColours.PlainText, then drops every character
    /// outside space to tilde before adding the listing prefix.
    /// </summary>
    internal string ListingTopic => "[RMXS] " + new string(ChatColours.PlainText(Volatile.Read(in topic)).Where(character => character is >= ' ' and <= '~').ToArray());
    public uint ParticipantLimit
    {
        get => (uint)Volatile.Read(in participantLimit);
        // Stored as an int so that Volatile can be used. The range check makes the uint-to-int
        // cast lossless.
        set { if (value is < 1 or > HostedRoom.MaximumParticipants) throw new ArgumentOutOfRangeException(nameof(value)); Volatile.Write(ref participantLimit, (int)value); }
    }
    internal uint ParticipantCount => (uint)Volatile.Read(in participantCount);
    internal int AcceptedJoins => Volatile.Read(in acceptedJoins);
    internal int ChatMessages => Volatile.Read(in chatMessages);
    internal int ActionMessages => Volatile.Read(in actionMessages);
    internal Action<string>? Diagnostic { get; set; }
    /// <summary>
    /// A snapshot of the fields at the moment of the call. Capacity is the current participant
    /// limit and Password is the plaintext entry password or null.
    /// </summary>
    public (string Topic, string Welcome, int Capacity, string? Password) SettingsForSaving => (topic, welcome, (int)ParticipantLimit, entryPassword);
    public IReadOnlyDictionary<string, string> ChangedLogins => changedLogins;
    /// <summary>
    /// Formats a room address from the room name, the given IP and this room's Port.
    /// </summary>
    public string AddressFor(IPAddress address) => RoomAddress.ForEndpoint(name, new IPEndPoint(address, Port));
    public WpnChannel Describe(string address) => new(address, ParticipantCount, ParticipantLimit, ListingTopic);

    /// <summary>
    /// Accepts sockets until cancellation. A cancellation-related exception after the token fires
    /// ends the loop quietly.
    /// </summary>
    private async Task AcceptAsync(TcpListener listener, CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(token);
                // With every connection slot taken, the new socket is closed at once, without waiting.
                if (!slots.Wait(0)) { client.Dispose(); continue; }
                // ServeAsync is not awaited, so a slow handshake cannot hold up the next accept.
                // ServeAsync releases the slot taken just above.
                _ = ServeAsync(client, token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (SocketException) when (token.IsCancellationRequested) { }
        catch (ObjectDisposedException) when (token.IsCancellationRequested) { }
    }

    /// <summary>
    /// Serves a connection whose handshake already produced the cipher key. It returns without
    /// serving when the remote address is not allowed, when the room has stopped, or when no slot
    /// is free.
    /// </summary>
    internal async Task ServeSharedConnectionAsync(TcpClient client, byte[] key, CancellationToken token)
    {
        var address = ((IPEndPoint)client.Client.RemoteEndPoint!).Address;
        bool local = IPAddress.IsLoopback(address);
        if (!allowRemote && !local) return;
        // The short-circuit means Wait is never called on a stopped room. A failed Wait(0) takes
        // no slot, so returning before the try needs no Release.
        if (roomToken.IsCancellationRequested || !slots.Wait(0)) return;
        try
        {
            using var join = TryStartJoin(address);
            if (join is null) return;
            // Linking the tokens lets either the shared-port owner or this room's Dispose end the
            // guest.
            using var connection = CancellationTokenSource.CreateLinkedTokenSource(token, roomToken);
            await ServeGuestAsync(client.GetStream(), key, local, connection.Token, address, join);
        }
        finally { slots.Release(); }
    }

    /// <summary>
    /// Runs for one socket from the room's own listener. AcceptAsync already took its slot, and the
    /// finally returns that slot on every exit path.
    /// </summary>
    private async Task ServeAsync(TcpClient client, CancellationToken token)
    {
        using (client)
        {
            try
            {
                var address = ((IPEndPoint)client.Client.RemoteEndPoint!).Address;
                using var join = TryStartJoin(address);
                // No allowRemote check is made here, because the listener binds to IPAddress.Any
                // only when allowRemote is true and to loopback otherwise. A null reservation
                // closes the socket without a handshake.
                if (join is not null) await RunConnectedAsync(client.GetStream(), IPAddress.IsLoopback(address), token, address, join);
            }
            finally
            {
                slots.Release();
            }
        }
    }

    /// <summary>
    /// Returns the join guard's reservation, or null when the guard refuses this address at this
    /// time.
    /// </summary>
    private IDisposable? TryStartJoin(IPAddress address)
    {
        long now = Environment.TickCount64;
        var reservation = joinGuard.TryEnter(address, now);
        if (reservation is null)
        {
            // Only the thread whose CompareExchange succeeds logs, at most once per 10 seconds.
            // For example, a refusal at tick 50000 with a stored 0 logs and stores 60000, and
            // refusals before tick 60000 stay silent.
            long previous = Volatile.Read(ref nextJoinLimitNotice);
            if (now >= previous && Interlocked.CompareExchange(ref nextJoinLimitNotice, now + 10_000, previous) == previous)
                Diagnostic?.Invoke("Room admission is rate-limited. Established guests remain connected.");
        }
        return reservation;
    }

    /// <summary>
    /// Runs the incoming WPN handshake. Only the HostedRoom service is served, and any other
    /// service completes at once, after which the stream is disposed.
    /// </summary>
    internal async Task RunConnectedAsync(Stream stream, bool local, CancellationToken token, IPAddress? address = null, IDisposable? pendingJoin = null)
    {
        using (stream)
        {
            try
            {
                await WpnIncomingHandshake.DispatchAsync(stream, (service, connection, key, cancellation) =>
                    service == WpnIncomingHandshake.Service.HostedRoom
                        ? ServeGuestAsync(connection, key, local, cancellation, address, pendingJoin)
                        : Task.CompletedTask, token);
            }
            catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or InvalidDataException or ObjectDisposedException)
            {
                if (!token.IsCancellationRequested) Diagnostic?.Invoke("Room handshake ended: " + ex.GetType().Name + ".");
            }
        }
    }

    /// <summary>
    /// Handles one text message from a guest. Lines without a leading '/' are chat. Anything else
    /// is parsed as a command, mapped through CanonicalCommand, checked against the disabled set
    /// and per-command access, and answered with type-210 notices.
    /// </summary>
    private async Task HandleMessageAsync(Guest guest, string message, CancellationToken token)
    {
        if (!message.StartsWith('/'))
        {
            if (await RejectBlockedAsync(guest, message, token)) return;
            // Bot text is split into at most 12 non-empty lines. Each line spends a token from the
            // guest's bot-line bucket, and the loop stops at the first refusal.
            if (guest.IsBot)
            {
                // In Ouka mode these two literal markers also become line breaks, before the
                // shared replacements run.
                if (botCompatibility == BotCompatibility.Ouka) message = message.Replace("#\\r\\n#", "\n", StringComparison.Ordinal).Replace("-\\r\\n-", "\n", StringComparison.Ordinal);
                // "\r\n" is replaced before a lone '\r', so a CRLF pair gives one break. For
                // example, "a#NEWLINE#b\nc" (with a literal backslash-n) yields the lines a, b and
                // c.
                foreach (string line in message.Replace("#NEWLINE#", "\n", StringComparison.OrdinalIgnoreCase).Replace("\\n", "\n", StringComparison.Ordinal).Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n', StringSplitOptions.RemoveEmptyEntries).Take(12))
                {
                    if (!guest.TryUseBotLine()) break;
                    await BroadcastAsync(201, Text(guest.Name, ChatColours.ToWire(line)), token);
                    RecordChat(guest.Name, line, false);
                    Interlocked.Increment(ref chatMessages);
                }
            }
            else
            {
                // When MusicPluginLine returns text, that text goes out as a type-210 notice
                // instead of type-201 chat. The log still records the guest's original message.
                if (MusicPluginLine(guest.Name, message) is { } status)
                    await BroadcastAsync(210, Text(ChatColours.ToWire(status)), token);
                else
                    await BroadcastAsync(201, Text(guest.Name, ChatColours.ToWire(message)), token);
                RecordChat(guest.Name, message, false);
                Interlocked.Increment(ref chatMessages);
            }
            return;
        }
        // Splits at the first space only and trims both pieces. For example, "/msg  Bob hi" gives
        // "/msg" and "Bob hi".
        string[] parsed = message.Split(new[] { ' ' }, 2).Select(piece => piece.Trim()).ToArray();
        string command = CanonicalCommand(parsed[0]);
        string argument = parsed.Length == 2 ? parsed[1] : "";
        // Checked before any access test, so a disabled command gets the same reply whatever the
        // caller's access.
        if (disabledCommands.Contains(command))
        {
            await SendWithDeadlineAsync(guest, 210, Text("This command is disabled in this room."), token);
            return;
        }
        switch (command)
        {
            // Recognised only in EServ mode. Otherwise "/notice" falls through to the
            // unknown-command reply.
            case "/notice" when botCompatibility == BotCompatibility.EServ:
                if (!guest.IsBot && !guest.IsAdmin)
                    await SendWithDeadlineAsync(guest, 210, Text("This command requires a bot or operator account."), token);
                else if (argument.Length > 0 && !await RejectBlockedAsync(guest, argument, token))
                {
                    // Only a literal "\n" splits the lines here, not #NEWLINE#. At most 12 lines
                    // go out, each limited by the bot-line bucket.
                    foreach (string line in argument.Replace("\\n", "\n", StringComparison.Ordinal).Split('\n', StringSplitOptions.RemoveEmptyEntries).Take(12))
                    {
                        if (!guest.TryUseBotLine()) break;
                        await BroadcastAsync(210, Text(ChatColours.ToWire(line)), token);
                        RecordChat(guest.Name, "/notice " + line, false);
                    }
                }
                break;
            case "/me":
                if (argument.Length > 0) { await BroadcastActionAsync(guest, argument, token); } else await SendWithDeadlineAsync(guest, 210, Text("Use /me text."), token);
                break;
            case "/msg":
                await SendPrivateAsync(guest, argument, token);
                break;
            case "/login":
                // Admin-key login is tried first and is skipped for guests who already have host
                // access. An account login applies only when the account's access is at least the
                // guest's current access, so /login cannot lower access. The reply always states
                // the resulting access.
                if (adminHash is not null && !guest.Owner && argument.Length > 0 && CryptographicOperations.FixedTimeEquals(adminHash, HostedRoom.HashPassword(argument)))
                {
                    guest.AuthenticatedOwner = true;
                    await BroadcastAsync(0x74, [.. Identity(guest), .. User(guest, true)], token);
                }
                else if (FindLogin(argument) is { } account && account.Access >= guest.Access)
                {
                    guest.AccountAccess = account.Access;
                    guest.IsBot = account.Bot;
                    await BroadcastAsync(0x74, [.. Identity(guest), .. User(guest, true)], token);
                }
                await SendWithDeadlineAsync(guest, 210, Text(guest.Owner ? "You are the room host." : $"Room access: {guest.Access}."), token);
                break;
            // Clears every elevation this session added. A guest whose LocalOwner is true still
            // resolves to host access afterwards.
            case "/logout":
                guest.AuthenticatedOwner = false;
                guest.AccountAccess = RoomAccess.User;
                guest.IsBot = guest.Operator = false;
                await BroadcastAsync(0x74, [.. Identity(guest), .. User(guest, true)], token);
                await SendWithDeadlineAsync(guest, 210, Text($"Room access: {guest.Access}."), token);
                break;
            case "/uptime":
                TimeSpan roomUptime = Stopwatch.GetElapsedTime(startedAt), serverUptime = Stopwatch.GetElapsedTime(ServerStartedAt);
                await SendWithDeadlineAsync(guest, 210, Text($"Room uptime: {roomUptime.Days}d {roomUptime.Hours}h {roomUptime.Minutes}m {roomUptime.Seconds}s. RMXS server uptime: {serverUptime.Days}d {serverUptime.Hours}h {serverUptime.Minutes}m {serverUptime.Seconds}s."), token);
                break;
            case "/channelname":
                await SendWithDeadlineAsync(guest, 210, Text(PublishedAddress is { } published ? AddressFor(published) : "The public room address is still being discovered."), token);
                break;
            // Sends one header line, then the command names in groups of eight per line.
            case "/help" or "/commands":
                await SendWithDeadlineAsync(guest, 210, Text($"Commands for {guest.Access}:"), token);
                foreach (var chunk in new[] { "/commands", "/help", "/login", "/logout" }.Concat(OptionalCommands.Where(item => !disabledCommands.Contains(item) && guest.Access >= RequiredAccess(item))).Chunk(8)) await SendWithDeadlineAsync(guest, 210, Text(string.Join(", ", chunk)), token);
                break;
            // Without an argument anyone may read the welcome message or the capacity.
            case "/motd" when argument.Length == 0:
                if (welcome.Length == 0)
                    await Reply("No welcome message is set.");
                else
                    foreach (var line in WelcomeLines(welcome))
                        await Reply(line);
                break;
            // With an argument, /limit is handled below and needs the access that RequiredAccess
            // gives it.
            case "/limit" when argument.Length == 0:
                await Reply($"Room capacity: {ParticipantLimit}.");
                break;
            case "/setmotd" or "/setlimit" or "/redirectuser" or "/clearbans":
            case "/reload" or "/save" or "/load" or "/op" or "/deop" or "/opmsg" or "/kick" or "/ban" or "/unban" or "/listbans" or "/block" or "/unblock" or "/listblocks" or "/setpassword" or "/rempassword" or "/motd" or "/topic" or "/limit" or "/redirect" or "/setlogin" or "/visible":
                // A single access gate covers every command in both case lists. "/motd" with an
                // argument, "/topic" and the other unlisted ones need Admin.
                if (guest.Access < RequiredAccess(command))
                {
                    await SendWithDeadlineAsync(guest, 210, Text("Access denied."), token);
                    break;
                }
                switch (command)
                {
                    case "/save" or "/load" or "/reload":
                        await ConfigureAsync(guest, command, token);
                        break;
                    case "/setlogin":
                        int split = argument.IndexOf(' ');
                        // Only an existing account whose access is strictly below the caller's can
                        // be changed. The new password must be 1–100 printable characters with no
                        // spaces, and at least 16 when remote guests are allowed. It is stored
                        // hashed in accounts and in plaintext in changedLogins.
                        if (split <= 0 || !accounts.TryGetValue(argument[..split], out var existing) || existing.Access >= guest.Access)
                            await SendWithDeadlineAsync(guest, 210, Text("Use /setlogin LOGIN NEWPASSWORD for a configured login below your access level."), token);
                        else if (argument[(split + 1)..] is var newPassword && newPassword.Length <= 100 && !newPassword.Any(character => character <= 32 || character > 126) && newPassword.Length >= (allowRemote ? 16 : 1))
                        {
                            accounts[argument[..split]] = (HostedRoom.HashPassword(newPassword), existing.Access, existing.Bot);
                            changedLogins[argument[..split]] = newPassword;
                            await SendWithDeadlineAsync(guest, 210, Text("Login password updated for this session."), token);
                        }
                        else await SendWithDeadlineAsync(guest, 210, Text("Use an appropriately long printable password without spaces."), token);
                        break;
                    case "/limit" or "/setlimit":
                        // A bad or out-of-range number leaves the limit unchanged, and the reply
                        // always shows the current capacity.
                        if (int.TryParse(argument, out int newLimit) && newLimit is >= 1 and <= HostedRoom.MaximumParticipants) { ParticipantLimit = (uint)newLimit; ProfileChanged?.Invoke(); }
                        await SendWithDeadlineAsync(guest, 210, Text($"Room capacity: {ParticipantLimit}. Use /limit 1–{HostedRoom.MaximumParticipants}."), token);
                        break;
                    case "/visible" when argument.Equals("on", StringComparison.OrdinalIgnoreCase) || argument.Equals("off", StringComparison.OrdinalIgnoreCase):
                        await SendWithDeadlineAsync(guest, 210, Text(setVisibility?.Invoke(this, argument.Equals("on", StringComparison.OrdinalIgnoreCase)) ?? "Channel listing is unavailable in this configuration."), token);
                        break;
                    case "/visible":
                        await SendWithDeadlineAsync(guest, 210, Text("Use /visible on or /visible off."), token);
                        break;
                    case "/redirect":
                        // The address must be at most 93 printable ASCII characters and parse
                        // through RoomAddress.Endpoint. Any FormatException gives the usage reply.
                        try { if (argument.Length > 93 || argument.Any(character => character is < ' ' or > '~')) throw new FormatException(); RoomAddress.Endpoint(argument); }
                        catch (FormatException) { await SendWithDeadlineAsync(guest, 210, Text("Use /redirect followed by a full WinMX room address."), token); break; }
                        // Admins stay. Every other guest gets a notice followed by a type-400
                        // packet carrying the address.
                        foreach (var peer in joined.Where(peer => !peer.IsAdmin))
                        {
                            await SendWithDeadlineAsync(peer, 210, Text("The host has redirected guests to " + argument), token);
                            await SendWithDeadlineAsync(peer, 400, Text(argument), token);
                        }
                        await SendWithDeadlineAsync(guest, 210, Text("Redirect sent to guests."), token);
                        break;
                    case "/redirectuser":
                    {
                        // Quoted form: the name ends at the first '" ' after the opening
                        // quote. Example: "Bob 1" X gives end 6, addressStart 8, name Bob 1.
                        // Unquoted form: the name ends at the first space. An end of -1 or
                        // 0 is rejected.
                        var end = argument.StartsWith('"') ? argument.IndexOf("\" ", 1, StringComparison.Ordinal)
                            : argument.IndexOf(' ');
                        var addressStart = end + (argument.StartsWith('"') ? 2 : 1);
                        if (end <= 0 || addressStart >= argument.Length) { await Reply("Use /redirectuser \"username\" followed by the full WinMX room address."); break; }
                        // Removes the opening quote of the quoted form.
                        var username = argument[..end].TrimStart('"');
                        var address = argument[addressStart..].Trim();
                        // An exact match on the plain display name is tried first. The screen-name
                        // match is used only if that finds nobody.
                        Guest[] matches = [.. joined.Where(peer =>
                            ChatColours.PlainText(peer.Name).Equals(username, StringComparison.OrdinalIgnoreCase))];
                        if (matches.Length == 0)
                            matches = [.. joined.Where(peer =>
                                ChatUsername.ScreenName(ChatColours.PlainText(peer.Name))
                                    .Equals(username, StringComparison.OrdinalIgnoreCase))];
                        if (matches.Length > 1) { await Reply("More than one user has that name. Use the username with its numeric ID."); break; }
                        if (matches.Length == 0 || matches[0].IsAdmin) { await Reply("No eligible guest matches that username."); break; }
                        try
                        {
                            // Unlike /redirect, this check also accepts Latin-1 characters from
                            // 0xA0 to 0xFF.
                            if (address.Length > 93 || address.Any(c => c is < ' ' or (> '~' and < '\u00a0') or > '\u00ff'))
                                throw new FormatException();
                            RoomAddress.Endpoint(address);
                        }
                        catch (FormatException)
                        {
                            await Reply("Enter the full destination room address, including its 12-character suffix.");
                            break;
                        }
                        await SendWithDeadlineAsync(matches[0], 400, Text(address), token);
                        await Reply($"Redirect sent to {matches[0].Name}.");
                        break;
                    }
                    case "/clearbans":
                        // Replaces the stored bans with an empty set, and the reply depends on
                        // whether StoreBans reports success.
                        await Reply(StoreBans([])
                            ? "Room bans cleared." : "Could not clear the room bans.");
                        break;
                    case "/opmsg":
                        // Every admin gets the line, including the sender, who needs Admin access
                        // to get here.
                        if (argument.Length == 0) await SendWithDeadlineAsync(guest, 210, Text("Use /opmsg text."), token);
                        else foreach (var peer in joined.Where(peer => peer.IsAdmin)) await SendWithDeadlineAsync(peer, 210, Text($"[Operators · {guest.Name}] {ChatColours.ToWire(argument)}"), token);
                        break;
                    case "/topic":
                        // The assignment happens inside the call, so the topic changes even if a
                        // send fails. An empty argument clears the topic.
                        await BroadcastAsync(300, Text(ChatColours.ToWire(topic = argument)), token);
                        ProfileChanged?.Invoke();
                        break;
                    // An empty /motd was answered earlier, so here /motd has text. /setmotd with
                    // no text clears the welcome and broadcasts one empty line.
                    case "/setmotd" or "/motd":
                        welcome = argument;
                        ProfileChanged?.Invoke();
                        if (argument.Length == 0)
                            await BroadcastAsync(210, Text(""), token);
                        else
                            foreach (var line in WelcomeLines(argument))
                                await BroadcastAsync(210, Text(line), token);
                        break;
                    // Matches only when the target is in the room, their account access is below
                    // Admin, and their effective access is below the caller's. Setting Operator
                    // changes Access, so the new roster entry is broadcast before the notice.
                    case "/deop" or "/op" when FindGuest(argument) is { } peer && peer.AccountAccess < RoomAccess.Admin && peer.Access < guest.Access:
                        bool enabled = command == "/op";
                        string plainName = ChatColours.PlainText(peer.Name);
                        if (peer.Operator == enabled) await SendWithDeadlineAsync(guest, 210, Text(enabled ? plainName + " already has admin privileges." : plainName + " does not have admin privileges."), token);
                        else
                        {
                            peer.Operator = enabled;
                            await BroadcastAsync(0x74, [.. Identity(peer), .. User(peer, true)], token);
                            await BroadcastAsync(210, Text(enabled ? plainName + " has been added to admin." : plainName + " has been removed from admin."), token);
                        }
                        break;
                    case "/deop" or "/op":
                        await SendWithDeadlineAsync(guest, 210, Text("Choose a current guest."), token);
                        break;
                    case "/kick" or "/ban" when FindGuest(argument) is { } target && target.Access < guest.Access:
                        // A ban is saved before the target is told. If saving fails, or the guest
                        // has no address, nobody is disconnected.
                        if (command == "/ban" && (target.Address is null || !UpdateBan(target.Address, true)))
                        {
                            await SendWithDeadlineAsync(guest, 210, Text("Could not save the ban."), token);
                            break;
                        }
                        await SendWithDeadlineAsync(target, 210, Text(command == "/ban" ? "You were banned." : "You were kicked."), token);
                        // Disposing the target's stream closes the connection. Later sends to this
                        // guest fail and go through SendWithDeadlineAsync's dispose path.
                        target.Stream.Dispose();
                        await SendWithDeadlineAsync(guest, 210, Text(command == "/ban" ? "Guest banned." : "Guest kicked."), token);
                        break;
                    case "/kick" or "/ban":
                        await SendWithDeadlineAsync(guest, 210, Text("Choose a connected user with a lower access level."), token);
                        break;
                    // The name is the argument with quotes trimmed and normalised. It must be
                    // 1–100 characters, must not start with '#' and must contain no control
                    // characters.
                    case "/block" when WpnIgnoredUsers.Normalize(argument.Trim('"')) is var blocked && blocked.Length is >= 1 and <= 100 && !blocked.StartsWith('#') && !blocked.Any(char.IsControl):
                        var matching = joined.Where(peer => MatchesBlock(peer.Name, blocked)).ToArray();
                        // If any current guest matching the block has equal or higher access, the
                        // block is refused and nothing is saved.
                        if (matching.Any(peer => peer.Access >= guest.Access))
                        {
                            await SendWithDeadlineAsync(guest, 210, Text("You can only block users with lower access."), token);
                            break;
                        }
                        // The block is saved first. Only then are matching guests told and
                        // disconnected.
                        if (!UpdateUserBlock(blocked, true))
                        {
                            await SendWithDeadlineAsync(guest, 210, Text("Could not save the username block."), token);
                            break;
                        }
                        foreach (var peer in matching)
                        {
                            await SendWithDeadlineAsync(peer, 210, Text("Your username is blocked in this room."), token);
                            peer.Stream.Dispose();
                        }
                        await SendWithDeadlineAsync(guest, 210, Text("Username blocked."), token);
                        break;
                    case "/block":
                        await SendWithDeadlineAsync(guest, 210, Text("Use /block followed by a username."), token);
                        break;
                    case "/unblock":
                        await SendWithDeadlineAsync(guest, 210, Text(UpdateUserBlock(WpnIgnoredUsers.Normalize(argument.Trim('"')), false) ? "Username unblocked." : "No matching username block could be removed."), token);
                        break;
                    case "/listblocks":
                        await SendWithDeadlineAsync(guest, 210, Text(blockedUsers.Count == 0 ? "No blocked usernames." : $"Blocked usernames: {blockedUsers.Count}."), token);
                        // This `name` is a local that hides the name field.
                        foreach (string name in blockedUsers.Order(StringComparer.OrdinalIgnoreCase)) await SendWithDeadlineAsync(guest, 210, Text(name), token);
                        break;
                    case "/unban":
                        // The argument must parse as an IP address that is currently banned. Only
                        // then is the removal saved.
                        await SendWithDeadlineAsync(guest, 210, Text(IPAddress.TryParse(argument, out var unbanAddress) && bans.Contains(unbanAddress) && UpdateBan(unbanAddress, false) ? "Ban removed." : "No matching ban could be removed."), token);
                        break;
                    case "/listbans":
                        await SendWithDeadlineAsync(guest, 210, Text(bans.Count == 0 ? "No bans." : $"Banned addresses: {bans.Count}."), token);
                        foreach (var address in bans) await SendWithDeadlineAsync(guest, 210, Text(address.ToString()), token);
                        break;
                    // A nonempty argument replaces both the plaintext and the hash. An empty one
                    // reaches the default case below, which is the only path there.
                    case "/setpassword" when argument.Length > 0:
                        entryPassword = argument;
                        passwordHash = HostedRoom.HashPassword(argument);
                        ProfileChanged?.Invoke();
                        await SendWithDeadlineAsync(guest, 210, Text("Room password set."), token);
                        break;
                    case "/rempassword":
                        entryPassword = null;
                        passwordHash = null;
                        ProfileChanged?.Invoke();
                        await SendWithDeadlineAsync(guest, 210, Text("Room password removed."), token);
                        break;
                    default:
                        await SendWithDeadlineAsync(guest, 210, Text("Use /setpassword password."), token);
                        break;
                }
                break;
            default:
                await SendWithDeadlineAsync(guest, 210, Text(ChatColours.ToWire("#c58#Command unavailable. Type /help for room commands.")), token);
                break;
        }

        // Sends a type-210 notice to the guest who issued the command.
        Task Reply(string text)
            => SendWithDeadlineAsync(guest, 210, Text(text), token);
    }
    /// <summary>Runs the Configure callback, replies to the guest if any, and returns the result.</summary>
    private async Task<string> ConfigureAsync(Guest? guest, string command, CancellationToken token)
    {
        string before = topic;
        bool beforeChatLog = logChat;
        string result = Configure?.Invoke(this, command) ?? "Configuration commands are unavailable.";
        if (guest is not null) await SendWithDeadlineAsync(guest, 210, Text(result), token);
        if (topic != before)
            await BroadcastAsync(300, Text(ChatColours.ToWire(topic)), token);
        if (logChat != beforeChatLog)
            await BroadcastAsync(210, Text(logChat ? "Public chat and action logging enabled." : "Public chat logging disabled."), token);
        return result;
    }

    /// <summary>
    /// Gives the minimum access for a command. /visible, /redirect and /redirectuser use the
    /// configurable levels, and every command not named here needs Admin.
    /// </summary>
    private RoomAccess RequiredAccess(string command)
    {
        return command switch
        {
            "/channelname" or "/uptime" or "/me" or "/msg" => RoomAccess.User,
            "/reload" or "/save" or "/load" => RoomAccess.Host,
            "/visible" => visibilityAccess,
            "/redirect" => redirectAccess,
            "/redirectuser" => redirectAccess,
            "/setlimit" => RoomAccess.Cohost,
            "/setpassword" or "/rempassword" or "/op" or "/deop" or "/limit" => RoomAccess.Cohost,
            _ => RoomAccess.Admin
        };
    }

    /// <summary>
    /// "LOGIN PASSWORD" checks that one account. A lone password is accepted only when remote
    /// guests are not allowed, and only if exactly one account has that password hash. Take(2) is
    /// enough to detect an ambiguous match, which returns null.
    /// </summary>
    private (byte[] Hash, RoomAccess Access, bool Bot)? FindLogin(string argument)
    {
        int split = argument.IndexOf(' ');
        if (split > 0)
            return accounts.TryGetValue(argument[..split], out var account)
                && CryptographicOperations.FixedTimeEquals(account.Hash, HostedRoom.HashPassword(argument[(split + 1)..])) ? account : null;
        if (allowRemote || argument.Length == 0) return null;
        var passwordHash = HostedRoom.HashPassword(argument);
        var matches = accounts.Values.Where(account => CryptographicOperations.FixedTimeEquals(account.Hash, passwordHash)).Take(2).ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }

    /// <summary>
    /// Builds one case-insensitive, culture-invariant regex with word boundaries from the escaped,
    /// trimmed entries. For example, ["spam", "bad word"] gives \b(?:spam|bad\ word)\b. The length
    /// check applies before trimming.
    /// </summary>
    private static Regex? BuildWordFilter(IReadOnlyList<string>? blockedWords)
    {
        if (blockedWords is not { Count: > 0 }) return null;
        if (blockedWords.Count > 100 || blockedWords.Any(word => word.Length is < 1 or > 80))
            throw new ArgumentException("Use at most 100 blocked words or phrases, each 1 to 80 characters.");
        string pattern = string.Join("|", blockedWords.Select(word => Regex.Escape(word.Trim())));
        return new Regex("\\b(?:" + pattern + ")\\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    }

    /// <summary>
    /// Aliases are mapped first, so "/EMOTE" becomes "/me" and is accepted. Any name outside
    /// OptionalCommands throws.
    /// </summary>
    private static HashSet<string> ReadDisabledCommands(IReadOnlyList<string>? disabledCommands)
    {
        var parsed = new HashSet<string>((disabledCommands ?? []).Select(HostedRoom.CanonicalCommand), StringComparer.OrdinalIgnoreCase);
        if (parsed.Except(HostedRoom.OptionalCommands).Any()) throw new ArgumentException("disabledCommands must contain optional commands listed in the configuration.");
        return parsed;
    }

    /// <summary>Applies changed room settings to the running room.</summary>
    public void ApplyLiveSettings(LiveRoomSettings settings)
    {
        // All validation, parsing and the block-file read happen before the first assignment, so a
        // throw leaves the running settings unchanged.
        if (settings.Capacity is < 1 or > HostedRoom.MaximumParticipants || settings.ConnectionsPerIp is < 0 or > HostedRoom.MaximumParticipants || settings.VisibilityAccess < RoomAccess.Admin || settings.RedirectAccess < RoomAccess.Admin)
            throw new ArgumentException("Check room capacity and minimum access levels.");
        var commands = HostedRoom.ReadDisabledCommands(settings.DisabledCommands);
        var words = HostedRoom.BuildWordFilter(settings.BlockedWords);
        var loginIndex = (settings.Accounts ?? []).ToDictionary(account => account.Login, account => (HostedRoom.HashPassword(account.Key), account.Access, account.Bot), StringComparer.OrdinalIgnoreCase);
        var users = userBlockFile is not null && File.Exists(userBlockFile) ? File.ReadAllLines(userBlockFile).Select(WpnIgnoredUsers.Normalize).Where(name => name.Length is > 0 and <= 100 && !name.StartsWith('#')).ToArray() : [];
        ParticipantLimit = (uint)settings.Capacity;
        connectionsPerIp = settings.ConnectionsPerIp;
        // The topic and welcome are replaced without a broadcast. ConfigureAsync announces a
        // changed topic when this runs inside its callback.
        topic = settings.Topic;
        welcome = settings.Motto;
        entryPassword = settings.Password;
        passwordHash = settings.Password is null ? null : HostedRoom.HashPassword(settings.Password);
        visibilityAccess = settings.VisibilityAccess;
        redirectAccess = settings.RedirectAccess;
        disabledCommands = commands;
        blockedWords = words;
        logChat = settings.LogChat;
        accounts = loginIndex;
        // Session password changes are dropped because the account index was just replaced.
        changedLogins.Clear();
        blockedUsers.Clear();
        blockedUsers.UnionWith(users);
    }

    /// <summary>
    /// Lower-cases and trims the command, then maps /emote and /action to /me and /message to /msg.
    /// </summary>
    private static string CanonicalCommand(string command)
    {
        string name = command.Trim().ToLowerInvariant();
        return name == "/emote" || name == "/action" ? "/me" : name == "/message" ? "/msg" : name;
    }

    /// <summary>
    /// Returns the first guest in join order whose wire name, plain name or screen name equals the
    /// argument, ignoring case.
    /// </summary>
    private Guest? FindGuest(string name) =>
        joined.Find(peer => peer.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
            || ChatColours.PlainText(peer.Name).Equals(name, StringComparison.OrdinalIgnoreCase)
            || ChatUsername.ScreenName(ChatColours.PlainText(peer.Name)).Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A quoted name ends at the first '" '. For example, "\"Bob 1\" hi" gives split 6, textStart
    /// 8, recipient Bob 1 and text hi. A message to oneself is delivered once.
    /// </summary>
    private async Task SendPrivateAsync(Guest sender, string argument, CancellationToken token)
    {
        // Quoted names may contain spaces; otherwise use the first space as delimiter.
        int split = argument.StartsWith('"') ? argument.IndexOf("\" ", 1, StringComparison.Ordinal) : argument.IndexOf(' ');
        int textStart = split + (argument.StartsWith('"') ? 2 : 1);
        var recipient = split > 0 ? FindGuest(argument[..split].TrimStart('"')) : null;
        if (recipient is null || textStart >= argument.Length) { await SendWithDeadlineAsync(sender, 210, Text("Use /msg \"username\" message. The recipient must be in the room."), token); return; }
        if (await RejectBlockedAsync(sender, argument[textStart..], token)) return;
        string wire = ChatColours.ToWire(argument[textStart..]);
        await SendWithDeadlineAsync(recipient, 210, Text("[Private from " + sender.Name + "] " + wire), token);
        if (!ReferenceEquals(sender, recipient)) await SendWithDeadlineAsync(sender, 210, Text("[Private to " + recipient.Name + "] " + wire), token);
    }

    /// <summary>
    /// The SHA-256 of the value's UTF-8 bytes. Every comparison uses FixedTimeEquals.
    /// </summary>
    private static byte[] HashPassword(string value) => SHA256.HashData(Encoding.UTF8.GetBytes(value));
    /// <summary>Returns whether a room username is presently administratively denied.</summary>
    private bool IsBlocked(string username)
        => blockedUsers.Contains(WpnIgnoredUsers.Normalize(username))
            || blockedUsers.Contains(ChatUsername.ScreenName(WpnIgnoredUsers.Normalize(username)));

    /// <summary>
    /// The same comparison as IsBlocked, against a single block entry.
    /// </summary>
    private static bool MatchesBlock(string username, string block)
    {
        string normalized = WpnIgnoredUsers.Normalize(username);
        return block.Equals(normalized, StringComparison.OrdinalIgnoreCase)
            || block.Equals(ChatUsername.ScreenName(normalized), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Writes the changed set to a temporary file and moves it over the block file. The in-memory
    /// set is replaced only after that succeeds. Returns false when no file is configured, when the
    /// add or remove changes nothing, or when storage fails.
    /// </summary>
    private bool UpdateUserBlock(string name, bool add)
    {
        if (userBlockFile is null) return false;
        var next = new HashSet<string>(blockedUsers, StringComparer.OrdinalIgnoreCase);
        if (add ? !next.Add(name) : !next.Remove(name)) return false;
        string temporary = userBlockFile + ".tmp";
        try
        {
            File.WriteAllLines(temporary, next.Order(StringComparer.OrdinalIgnoreCase));
            File.Move(temporary, userBlockFile, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Diagnostic?.Invoke("Room username block storage failed.");
            return false;
        }
        blockedUsers.Clear();
        blockedUsers.UnionWith(next);
        return true;
    }

    /// <summary>
    /// Payload layout: speed in bytes 0–1, route in 2–5, route port in 6–7, file count in 8–11,
    /// then a NUL-terminated name from byte 12. A NUL at 13–108 allows 1–96 name bytes; with the
    /// NUL at 17, the name is bytes 12–16. Any rejection returns the guest unchanged.
    /// </summary>
    private async Task<Guest?> RenameAsync(Guest guest, byte[] payload, CancellationToken token)
    {
        if (payload.Length < 14) return guest;
        int nul = Array.IndexOf(payload, (byte)0, 12);
        if (nul is < 13 or > 108) return guest;
        string newName = Encoding.Latin1.GetString(payload, 12, nul - 12);
        if (!ValidUsername(newName)) return guest;
        if (!guest.Owner && IsBlocked(newName))
        {
            await SendWithDeadlineAsync(guest, 210, Text("That username is blocked in this room."), token);
            return guest;
        }
        if (NameInUse(newName, guest))
        {
            await SendWithDeadlineAsync(guest, 210, Text("Username already in use."), token);
            return guest;
        }
        // `with` copies every instance field, including rate-limit buckets and access flags, so
        // only the listed values change.
        var replacement = guest with { Name = newName, Speed = BinaryPrimitives.ReadUInt16LittleEndian(payload), Route = BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(2)), RoutePort = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(6)), Files = BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(8)) };
        joined[joined.IndexOf(guest)] = replacement;
        // 116 is 0x74, the same roster-update type that /login and /op use. It pairs the old
        // identity with the new entry.
        await BroadcastAsync(116, [.. Identity(guest), .. User(replacement, true)], token);
        if (guest.Name != replacement.Name) await BroadcastAsync(210, Text($"{guest.Name} has changed their username to {replacement.Name}."), token);
        Diagnostic?.Invoke("Room applied a screen-name change.");
        return replacement;
    }

    /// <summary>
    /// Returns the first failing admission rule as text, or null to admit. For example, with
    /// connectionsPerIp 5 and five guests already from one address, a sixth is refused.
    /// </summary>
    private string? AdmissionLimit(string username, IPAddress? address)
    {
        if (NameInUse(username)) return "Username already in use.";
        if (joined.Count >= ParticipantLimit) return "This room is full.";
        if (connectionsPerIp != 0 && address is not null && joined.Count(peer => address.Equals(peer.Address)) >= connectionsPerIp) return "This room has reached its connection limit for your IP address.";
        return null;
    }

    /// <summary>
    /// Compares screen names of colour-stripped names. Skipping `current` lets a guest rename to a
    /// variant of their own name.
    /// </summary>
    private bool NameInUse(string login, Guest? current = null)
    {
        string name = ChatUsername.ScreenName(ChatColours.PlainText(login));
        return joined.Any(peer => !ReferenceEquals(peer, current) && ChatUsername.ScreenName(ChatColours.PlainText(peer.Name)).Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The raw name must be 1–96 characters. Its colour-stripped form must be nonempty and
    /// printable ASCII only.
    /// </summary>
    private static bool ValidUsername(string wireName)
    {
        int length = wireName.Length;
        if (length == 0 || length > 96) return false;
        var name = ChatColours.PlainText(wireName);
        return name.Length > 0 && name.All(c => c is >= (char)32 and <= (char)126);
    }
    /// <summary>
    /// Sent as type 203, counted separately from chat, and logged with the action flag.
    /// </summary>
    private async Task BroadcastActionAsync(Guest guest, string text, CancellationToken token)
    {
        if (await RejectBlockedAsync(guest, text, token)) return;
        await BroadcastAsync(203, Text(guest.Name, ChatColours.ToWire(text)), token);
        RecordChat(guest.Name, text, true);
        Interlocked.Increment(ref actionMessages);
    }

    /// <summary>
    /// The log file is created on the first message. The stopped check under the lock keeps a
    /// message racing with Dispose from recreating the log after it was disposed.
    /// </summary>
    private void RecordChat(string user, string text, bool action)
    {
        if (!logChat || chatLogDirectory is null) return;
        lock (chatLogGate)
        {
            if (Volatile.Read(in stopped) != 0) return;
            chatLog ??= new RoomChatLog(chatLogDirectory, Port, error => Diagnostic?.Invoke(error));
            chatLog.Write(ChatColours.PlainText(user), ChatColours.PlainText(text), action);
        }
    }

    /// <summary>
    /// Matches on the colour-stripped text. Only the sender is told, and true means the caller must
    /// drop the message.
    /// </summary>
    private async Task<bool> RejectBlockedAsync(Guest guest, string text, CancellationToken token)
    {
        if (blockedWords?.IsMatch(ChatColours.PlainText(text)) != true) return false;
        await SendWithDeadlineAsync(guest, 210, Text("Message held because it contains a blocked word or phrase."), token);
        return true;
    }

    /// <summary>
    /// Any typing update marks the sender as supporting typing. Repeated "typing" notices within
    /// 1.5 s are dropped; for example, updates at ticks 1000, 2000 and 2600 send the first and
    /// third. A "stopped" notice is sent only if the guest was typing.
    /// </summary>
    private async Task UpdateTypingAsync(Guest guest, bool typing, CancellationToken token)
    {
        guest.SupportsTyping = true;
        long now = Environment.TickCount64;
        if ((!typing && !guest.Typing) || (typing && guest.LastTypingUpdate != 0 && now - guest.LastTypingUpdate < 1_500)) return;
        guest.Typing = typing;
        if (typing) guest.LastTypingUpdate = now;
        byte[] update = [typing ? (byte)1 : (byte)0, .. Text(guest.Name)];
        // The payload is a 1 or 0 flag plus the NUL-terminated name, sent as type 0x7E40 only to
        // other guests that support typing.
        await Task.WhenAll(joined.Where(peer => peer.SupportsTyping && !ReferenceEquals(peer, guest)).Select(peer => SendWithDeadlineAsync(peer, 0x7E40, update, token)));
    }

    /// <summary>
    /// Sends to every guest at once. Each send has its own deadline, so one stalled guest cannot
    /// delay the rest beyond two seconds.
    /// </summary>
    private async Task BroadcastAsync(ushort type, byte[] payload, CancellationToken token) =>
        await Task.WhenAll(joined.Select(peer => SendWithDeadlineAsync(peer, type, payload, token)));

    /// <summary>
    /// Gives up after two seconds or on cancellation. Expected send failures dispose the guest's
    /// stream instead of propagating, which ends that guest's connection.
    /// </summary>
    private static async Task SendWithDeadlineAsync(Guest guest, ushort type, byte[] payload, CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(2));
        try { await SendAsync(guest, type, payload, deadline.Token); }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
        { guest.Stream.Dispose(); }
    }

    /// <summary>
    /// Encrypts the framed bytes in place with the guest's own cipher before writing them.
    /// </summary>
    private static async Task SendAsync(Guest guest, ushort type, byte[] payload, CancellationToken token)
    {
        byte[] packet = ChatPacket.Frame(type, payload);
        guest.Cipher.Encrypt(packet);
        await guest.Stream.WriteAsync(packet, token);
    }

    /// <summary>
    /// A guest's connection, cipher and roster identity, plus mutable session state: rate-limit
    /// buckets, access flags and typing status.
    /// </summary>
    private sealed record Guest(System.IO.Stream Stream, WinMxChatCipher Cipher, string Name, uint Route, ushort RoutePort, ushort Speed, uint Files, bool LocalOwner)
    {
        /// <summary>
        /// Packet bucket: holds up to 48 tokens and regains one every 50 ms. For example, an empty
        /// bucket has 2 tokens after 100 ms.
        /// </summary>
        private double packetTokens = 48;
        private long packetUpdated = Environment.TickCount64;
        /// <summary>
        /// Bot-line bucket: holds up to 24 tokens and regains one every 500 ms, so sustained bot
        /// output is two lines a second.
        /// </summary>
        private double botLineTokens = 24;
        private long botLineUpdated = Environment.TickCount64;
        public IPAddress? Address { get; set; }
        public bool UsesNativeJoinNotice { get; init; }
        public bool Operator { get; set; }
        public bool IsBot { get; set; }
        public bool TryUsePacket()
        {
            long now = Environment.TickCount64;
            packetTokens = Math.Min(48, packetTokens + ((now - packetUpdated) / 50.0));
            packetUpdated = now;
            if (packetTokens < 1) return false;
            packetTokens--;
            return true;
        }
        public bool TryUseBotLine()
        {
            long now = Environment.TickCount64;
            botLineTokens = Math.Min(24, botLineTokens + ((now - botLineUpdated) / 500.0));
            botLineUpdated = now;
            if (botLineTokens < 1) return false;
            botLineTokens--;
            return true;
        }
        public bool SupportsTyping { get; set; }
        public bool Typing { get; set; }
        public long LastTypingUpdate { get; set; }
        public bool AuthenticatedOwner { get; set; }
        public RoomAccess AccountAccess { get; set; }
        /// <summary>
        /// Local or key-authenticated owners are Host. The Operator flag lifts an account below
        /// Admin to Admin. Otherwise the account's access applies.
        /// </summary>
        public RoomAccess Access => LocalOwner || AuthenticatedOwner ? RoomAccess.Host : Operator && AccountAccess < RoomAccess.Admin ? RoomAccess.Admin : AccountAccess;
        public bool Owner => Access == RoomAccess.Host;
        public bool IsAdmin => Access >= RoomAccess.Admin;
    }

    /// <summary>
    /// Reads a 4-byte header and decrypts it: type in bytes 0–1 and payload length in bytes 2–3,
    /// both little-endian. Then it reads and decrypts exactly that many payload bytes. The length
    /// is capped at 1024 before anything is allocated.
    /// </summary>
    private static async Task<(ushort Type, byte[] Payload)> ReadAsync(Stream stream, WinMxChatCipher cipher, CancellationToken token)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, token);
        cipher.Decrypt(header);
        int length = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(2));
        if (length > 1024) throw new InvalidDataException("Oversized room packet.");
        var payload = new byte[length];
        await stream.ReadExactlyAsync(payload, token);
        cipher.Decrypt(payload);
        return (BinaryPrimitives.ReadUInt16LittleEndian(header), payload);
    }

    /// <summary>
    /// Decodes Latin-1 from start up to the next NUL and throws when no NUL follows.
    /// </summary>
    private static string ReadText(byte[] payload, int start)
    {
        int nul = Array.IndexOf(payload, (byte)0, start);
        if (nul < 0) throw new InvalidDataException("Unterminated room text.");
        return Encoding.Latin1.GetString(payload, start, nul - start);
    }

    /// <summary>
    /// Joins the values with NUL and appends a final NUL. For example, Text("a", "b") gives the
    /// bytes 61 00 62 00.
    /// </summary>
    private static byte[] Text(params string[] values) => Encoding.Latin1.GetBytes(string.Join('\0', values) + "\0");

    // Name, NUL terminator, route address and route port.
    private static byte[] Identity(Guest guest) =>
    [
        .. Encoding.Latin1.GetBytes(guest.Name), 0,
        .. BitConverter.GetBytes(guest.Route),
        .. BitConverter.GetBytes(guest.RoutePort)
    ];

    /// <summary>
    /// Identity takes name length plus 7 bytes (Latin-1 is one byte per character). Speed follows
    /// in 2 bytes, files in 4 and the rank in 1. For "Bob", speed is at 10, files at 12 and rank at
    /// 16, for 17 bytes, and the roster form adds a trailing zero.
    /// </summary>
    private static byte[] User(Guest guest, bool roster = false)
    {
        // Host for owners, Operator for admins, Voiced for Member access, Guest otherwise.
        var rank = guest.Owner ? RoomRank.Host : guest.IsAdmin ? RoomRank.Operator : guest.Access == RoomAccess.Member ? RoomRank.Voiced : RoomRank.Guest;
        byte[] payload = [.. Identity(guest), 0, 0, 0, 0, 0, 0, (byte)rank];
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(guest.Name.Length + 7), guest.Speed);
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(guest.Name.Length + 9), guest.Files);
        return roster ? [.. payload, 0] : payload;
    }

    /// <summary>
    /// Runs only once. It cancels first so that loops and connections see cancellation, then stops
    /// the listener. The chat log is disposed under its lock so no write can overlap, and the token
    /// source is disposed last.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref stopped, 1) != 0) return;
        lifetime.Cancel();
        listener?.Stop();
        lanListing?.Dispose();
        lock (chatLogGate) chatLog?.Dispose();
        lifetime.Dispose();
    }
}
