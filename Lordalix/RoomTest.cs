/*
 * Runs an end-to-end self-test of the chat room host over loopback. Four standalone checks run
 * first: live config reload, the public listing limit, the join guard and per-address connection
 * caps. A scripted scenario then drives two clients through a source room and a redirect target.
 * The Join helper pushes each client's incoming messages into an unbounded channel, and
 * MessageAsync reads that channel, discarding messages until one matches a predicate, so each step
 * waits in order for its expected reply. One 12-second cancellation token is shared by every send,
 * read and client run, so a reply that never comes ends the run with a cancellation instead of a
 * hang.
 */
using System.Threading.Channels;
using WinMX.Core;

internal static class RoomTest
{
    /// <summary>
    /// Runs the standalone checks in a fixed order, then the interactive scenario. Any exception
    /// propagates to the caller, so the first failed check stops everything after it.
    /// </summary>
    internal static async Task RunAsync()
    {
        // Each of these checks builds its own rooms and temporary files and disposes or deletes
        // them, so none of them leaves state for the scenario below.
        CheckLiveConfig();
        CheckPublicRoomLimit();
        CheckJoinGuard();
        await CheckConnectionsPerIpAsync().ConfigureAwait(false);
        // This deadline is captured by the local functions Join and MessageAsync, so it bounds
        // every step of the scenario. Cancelling it in the inner finally is also how the
        // long-running client tasks are stopped.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(12));
        {
            // Declared outside the try so the outer finally can dispose whichever rooms were
            // created before a failure.
            HostedRoom? source = null;
            HostedRoom? destination = null;
            try
            {
                // The second argument is the number of public slots, as CheckPublicRoomLimit shows
                // with four. With one slot, listing the destination while the source is listed
                // must be refused later on.
                var listing = new RoomListing(true, 1);
                // The block file and log directory are unique temporary paths, removed in the
                // inner finally after the logs are checked.
                string blockFile = Path.GetTempFileName();
                string logDirectory = Path.Combine(
                    Path.GetTempPath(),
                    $"rmxs-chat-test-{Guid.NewGuid():N}");
                // The source room has capacity 600, the host key, a member account and a cohost
                // account, a room password, and listing through listing.SetVisibility. It also
                // disables /message, filters two phrases, uses the block file and log directory
                // with logging on, allows five connections per address and turns on multiline bot
                // handling. Later steps depend on each of these values.
                source = new HostedRoom("Practice Room", "", false, 0, null, null, 600,
                    "LocalTestOnly01234567",
                    [
                        new RoomAccount("tester", "LocalMemberTest0123", RoomAccess.Member,
                            true),
                        new RoomAccount("cohost", "LocalCohostTest0123", RoomAccess.Cohost)
                    ],
                    "password12",
                    null,
                    null,
                    RoomAccess.User,
                    RoomAccess.Cohost,
                    listing.SetVisibility,
                    ["/message"],
                    ["sex", "fuck off"], blockFile, logDirectory, true, 5,
                    BotCompatibility.Multiline);
                // The participant limit must stay at 600, and the topic that Describe reports for
                // the loopback address must begin with the listing brand prefix.
                if (source.ParticipantLimit != 600
                    || !source.Describe(source.AddressFor(System.Net.IPAddress.Loopback))
                        .Topic.StartsWith("[RMXS]"))
                    throw new InvalidOperationException(
                        "RMXS capacity or listing brand is incorrect.");
                // The destination room only needs a host key and capacity 24; it is joined after
                // the redirect step.
                destination = new HostedRoom("Backup Room", "", false, 0, null, null, 24,
                    "LocalTestOnly01234567");
                string destinationAddress = destination.AddressFor(System.Net.IPAddress.Loopback);
                // The client callbacks write with TryWrite, which never blocks or drops on an
                // unbounded channel. Messages that arrive before a step starts waiting are still
                // read, and then skipped if they do not match.
                var adminInbox = Channel.CreateUnbounded<RoomMessage>();
                var guestInbox = Channel.CreateUnbounded<RoomMessage>();
                var admin = new RoomSession(new WinMxChatCipher(false));
                var guest = new RoomSession(new WinMxChatCipher(false));
                // The guest joins in original style, which Join also turns into capability value
                // 0x43 instead of 0. The typing checks below expect typing to be delivered in only
                // one direction between these two sessions.
                Task adminRun = Join(admin, source, "Owner001_00001", adminInbox);
                Task guestRun = Join(guest, source, "Guest001_00002", guestInbox, true);
                // Assigned only when the redirect step starts the destination client; the finally
                // substitutes a completed task while it is still null.
                Task destinationRun = null!;
                try
                {
                    // Both clients must first get a type-102 message, which FillAddressAsync also
                    // treats as "joined". Only then does the guest wait for types 105 and 104.
                    await MessageAsync(adminInbox, message => message.Type == 102).ConfigureAwait(false);
                    await MessageAsync(guestInbox, message => message.Type == 102).ConfigureAwait(false);
                    await MessageAsync(guestInbox, m => m.Type == 105)
                        .ConfigureAwait(false);
                    await MessageAsync(guestInbox, m => m.Type == 104)
                        .ConfigureAwait(false);
                    // Because the room has a password, both clients are told a login is required
                    // before anything else is tested.
                    await MessageAsync(adminInbox, message => message.Text.Contains("requires /login"))
                        .ConfigureAwait(false);
                    await MessageAsync(guestInbox, message => message.Text.Contains("requires /login"))
                        .ConfigureAwait(false);
                    // The admin logs in with the room password. The guest first tries a wrong
                    // password and must be told it was incorrect before it retries.
                    await admin.SendTextAsync("/login password12", deadline.Token).ConfigureAwait(false);
                    await guest.SendTextAsync("/login wrong", deadline.Token).ConfigureAwait(false);
                    await MessageAsync(guestInbox,
                            message => message.Text.StartsWith("Incorrect room password."))
                        .ConfigureAwait(false);
                    await guest.SendTextAsync("/login password12", deadline.Token).ConfigureAwait(false);
                    // After a good room-password login the guest must get a type-210 message
                    // carrying the expected server name and version text.
                    await MessageAsync(
                            guestInbox,
                            message => message.Type == 210
                                && message.Text.Contains("SyleVio Server - RMXS", StringComparison.Ordinal)
                                && message.Text.Contains("0.5.0 Alpha 1"))
                        .ConfigureAwait(false);
                    // Only /message is in the disabled list, yet the test expects /msg to be
                    // refused as well.
                    await guest.SendTextAsync("/msg Owner001_00001 disabled", deadline.Token).ConfigureAwait(false);
                    await MessageAsync(guestInbox,
                            message => message.Text == "This command is disabled in this room.")
                        .ConfigureAwait(false);
                    await guest.SendTextAsync("/message Owner001_00001 disabled too", deadline.Token).ConfigureAwait(false);
                    await MessageAsync(guestInbox,
                            message => message.Text == "This command is disabled in this room.")
                        .ConfigureAwait(false);
                    // A named login with the wrong key leaves access at User. The tester account's
                    // correct key raises it to Member.
                    await guest.SendTextAsync("/login tester WrongKey", deadline.Token).ConfigureAwait(false);
                    await MessageAsync(guestInbox, message => message.Text == "Room access: User.").ConfigureAwait(false);
                    await guest.SendTextAsync("/login tester LocalMemberTest0123", deadline.Token)
                        .ConfigureAwait(false);
                    await MessageAsync(guestInbox, message => message.Text == "Room access: Member.").ConfigureAwait(false);
                    // The literal #NEWLINE# token inside one send must reach the admin as two
                    // separate type-201 lines. The room was created with multiline bot handling.
                    await guest.SendTextAsync("Help line one#NEWLINE#Help line two", deadline.Token)
                        .ConfigureAwait(false);
                    await MessageAsync(adminInbox, message => message.Type == 201
                            && message.Text.EndsWith("Help line one"))
                        .ConfigureAwait(false);
                    await MessageAsync(adminInbox, message => message.Type == 201
                            && message.Text.EndsWith("Help line two"))
                        .ConfigureAwait(false);
                    // A second separator, written as # backslash r backslash n # in literal
                    // characters, must split the text the same way.
                    await guest.SendTextAsync("Ouka first#\\r\\n#Ouka second", deadline.Token)
                        .ConfigureAwait(false);
                    await MessageAsync(adminInbox, message => message.Type == 201
                            && message.Text.EndsWith("Ouka first"))
                        .ConfigureAwait(false);
                    await MessageAsync(adminInbox, message => message.Type == 201
                            && message.Text.EndsWith("Ouka second"))
                        .ConfigureAwait(false);
                    // The admin sends a typing signal, then a chat line. The loop reads the
                    // guest's inbox up to that chat line and fails if a type-32320 message comes
                    // first, so the marker line gives the loop a point to stop looking.
                    await admin.SendTypingAsync(true, deadline.Token).ConfigureAwait(false);
                    await admin.SendTextAsync("legacy marker", deadline.Token).ConfigureAwait(false);
                    while (true)
                    {
                        RoomMessage legacy = await guestInbox.Reader.ReadAsync(
                            deadline.Token).ConfigureAwait(false);
                        if (legacy.Type == 32320)
                            throw new InvalidOperationException(
                                "Unsubscribed peer received typing.");
                        if (legacy.Type == 201
                            && legacy.Text.EndsWith("legacy marker"))
                            break;
                    }
                    // In the other direction, both the guest's typing-on and typing-off signals
                    // must reach the admin, identified by Speaker.
                    await guest.SendTypingAsync(true, deadline.Token).ConfigureAwait(false);
                    await MessageAsync(adminInbox, message => message.Typing == true
                            && message.Speaker == "Guest001_00002")
                        .ConfigureAwait(false);
                    await guest.SendTypingAsync(false, deadline.Token).ConfigureAwait(false);
                    await MessageAsync(adminInbox, message => message.Typing == false
                            && message.Speaker == "Guest001_00002")
                        .ConfigureAwait(false);
                    // Filter matching is checked three ways. A listed phrase in upper case is
                    // held, and so is a listed word inside a /me action. A listed word that only
                    // appears inside a longer word ("Sussex") passes through to the admin.
                    await guest.SendTextAsync("FUCK OFF", deadline.Token).ConfigureAwait(false);
                    await MessageAsync(guestInbox, message => message.Text.StartsWith("Message held")).ConfigureAwait(false);
                    await guest.SendTextAsync("/me mentions sex", deadline.Token).ConfigureAwait(false);
                    await MessageAsync(guestInbox, message => message.Text.StartsWith("Message held")).ConfigureAwait(false);
                    await guest.SendTextAsync("Sussex is allowed", deadline.Token).ConfigureAwait(false);
                    await MessageAsync(adminInbox, message => message.Type == 201 && message.Text.EndsWith("Sussex is allowed")).ConfigureAwait(false);
                    // The command list depends on access. As Member the guest must see a line that
                    // lists /channelname and does not also list /redirect.
                    await guest.SendTextAsync("/commands", deadline.Token).ConfigureAwait(false);
                    await MessageAsync(guestInbox, message => message.Text == "Commands for Member:").ConfigureAwait(false);
                    await MessageAsync(guestInbox, message => message.Text.Contains("/channelname", StringComparison.Ordinal)
                            && !message.Text.Contains("/redirect", StringComparison.Ordinal))
                        .ConfigureAwait(false);
                    // /channelname must answer with exactly the string that AddressFor gives for
                    // loopback.
                    await guest.SendTextAsync("/channelname", deadline.Token).ConfigureAwait(false);
                    await MessageAsync(guestInbox, message => message.Text == source.AddressFor(System.Net.IPAddress.Loopback)).ConfigureAwait(false);
                    // /uptime must report both the room uptime and the server uptime in the same
                    // message.
                    await guest.SendTextAsync("/uptime", deadline.Token).ConfigureAwait(false);
                    await MessageAsync(
                            guestInbox,
                            message => message.Text.StartsWith("Room uptime:")
                                && message.Text.Contains("RMXS server uptime:", StringComparison.Ordinal))
                        .ConfigureAwait(false);
                    // This action and the plain chat line below are also what the log check in the
                    // finally expects to find on disk.
                    await guest.SendTextAsync("/me waves", deadline.Token).ConfigureAwait(false);
                    await MessageAsync(adminInbox, message => message.Type == 203 && message.Text.EndsWith("waves")).ConfigureAwait(false);
                    await guest.SendTextAsync("hello from guest", deadline.Token).ConfigureAwait(false);
                    await MessageAsync(adminInbox, message => message.Type == 201
                                                             && message.Text.Contains("hello from guest", StringComparison.Ordinal)).ConfigureAwait(false);
                    // A Member is denied /redirect here, and is denied again below after being
                    // made operator.
                    await guest.SendTextAsync("/redirect " + destinationAddress, deadline.Token).ConfigureAwait(false);
                    await MessageAsync(guestInbox, message => message.Text == "Access denied.").ConfigureAwait(false);
                    // The host commands that follow (/topic, /op, /deop, /redirect, /setlogin,
                    // /block) are issued only after this host confirmation.
                    await admin.SendTextAsync("/login LocalTestOnly01234567", deadline.Token).ConfigureAwait(false);
                    await MessageAsync(adminInbox, m => m.Text == "You are the room host.").ConfigureAwait(false);
                    await admin.SendTextAsync("/topic Temporary backup", deadline.Token).ConfigureAwait(false);
                    // The topic change must reach the guest as a type-300 message whose text is
                    // the new topic.
                    await MessageAsync(guestInbox, m => m.Type == 300
                            && m.Text == "Temporary backup")
                        .ConfigureAwait(false);
                    // Operator rank reaches the guest as a type-116 user update. As operator the
                    // guest turns listing on, and the shared RoomListing is then checked directly.
                    await admin.SendTextAsync("/op Guest001_00002", deadline.Token).ConfigureAwait(false);
                    await MessageAsync(guestInbox, message => message.Type == 116 && message.User?.Rank == RoomRank.Operator).ConfigureAwait(false);
                    await guest.SendTextAsync("/visible on", deadline.Token).ConfigureAwait(false);
                    await MessageAsync(guestInbox, message => message.Text.StartsWith("Listing requested.")).ConfigureAwait(false);
                    if (!listing.HasRoom)
                        throw new InvalidOperationException("Admin did not enable listing.");
                    // With the one-slot listing already holding the source, listing the
                    // destination must return the limit message instead of replacing the source.
                    if (!listing.SetVisibility(destination, true)
                        .StartsWith("Public room limit"))
                        throw new InvalidOperationException(
                            "Second listing replaced first.");
                    // Operator rank still does not allow /redirect.
                    await guest.SendTextAsync("/redirect " + destinationAddress, deadline.Token).ConfigureAwait(false);
                    await MessageAsync(guestInbox, message => message.Text == "Access denied.").ConfigureAwait(false);
                    // Turning listing off must empty the listing, so HasRoom becomes false again.
                    await guest.SendTextAsync("/visible off", deadline.Token).ConfigureAwait(false);
                    await MessageAsync(guestInbox, message => message.Text.StartsWith("Room listing disabled.")).ConfigureAwait(false);
                    if (listing.HasRoom)
                        throw new InvalidOperationException("Admin did not disable listing.");
                    // After /deop the guest's rank is back to User. The host's /redirect must then
                    // send the guest a type-400 message whose text is the destination address.
                    await admin.SendTextAsync("/deop Guest001_00002", deadline.Token).ConfigureAwait(false);
                    await MessageAsync(guestInbox, message => message.Type == 116 && message.User?.Rank == RoomRank.User).ConfigureAwait(false);
                    await admin.SendTextAsync("/redirect " + destinationAddress, deadline.Token).ConfigureAwait(false);
                    await MessageAsync(
                            guestInbox,
                            m => m.Type == 400
                                && m.Text == destinationAddress)
                        .ConfigureAwait(false);
                    // A fresh session joins the destination under the guest's name, as a client
                    // would after that redirect. The type-102 reply shows that the second room
                    // admitted it.
                    var backupInbox = Channel.CreateUnbounded<RoomMessage>();
                    destinationRun = Join(new RoomSession(new WinMxChatCipher(false)), destination, "Guest001_00002", backupInbox);
                    await MessageAsync(
                            backupInbox,
                            m => m.Type == 102)
                        .ConfigureAwait(false);
                    // The cohost account may change capacity with /limit. /logout then drops the
                    // guest back to User.
                    await guest.SendTextAsync("/login cohost LocalCohostTest0123", deadline.Token)
                        .ConfigureAwait(false);
                    await MessageAsync(guestInbox,
                            m => m.Text == "Room access: Cohost.")
                        .ConfigureAwait(false);
                    await guest.SendTextAsync("/limit 40", deadline.Token).ConfigureAwait(false);
                    await MessageAsync(guestInbox,
                            m => m.Text.StartsWith("Room capacity: 40."))
                        .ConfigureAwait(false);
                    await guest.SendTextAsync("/logout", deadline.Token).ConfigureAwait(false);
                    await MessageAsync(guestInbox,
                            m => m.Text == "Room access: User.")
                        .ConfigureAwait(false);
                    // /setlogin replaces the tester key for this session. Afterwards the old key
                    // leaves the guest at User and the new key gives Member, using the
                    // one-argument /login form with no account name.
                    await admin.SendTextAsync("/setlogin tester NewLocalMemberKey12",
                            deadline.Token)
                        .ConfigureAwait(false);
                    await MessageAsync(adminInbox,
                            m => m.Text == "Login password updated for this session.")
                        .ConfigureAwait(false);
                    await guest.SendTextAsync("/login LocalMemberTest0123", deadline.Token)
                        .ConfigureAwait(false);
                    await MessageAsync(guestInbox,
                            m => m.Text == "Room access: User.")
                        .ConfigureAwait(false);
                    await guest.SendTextAsync("/login NewLocalMemberKey12", deadline.Token)
                        .ConfigureAwait(false);
                    await MessageAsync(guestInbox,
                            m => m.Text == "Room access: Member.")
                        .ConfigureAwait(false);
                    // /block must write the name to the block file before replying, because the
                    // file is read from disk right after the reply.
                    await admin.SendTextAsync("/block ParkedGuest", deadline.Token).ConfigureAwait(false);
                    await MessageAsync(adminInbox, m => m.Text == "Username blocked.")
                        .ConfigureAwait(false);
                    if (!File.ReadLines(blockFile).Contains("ParkedGuest"))
                        throw new InvalidOperationException("Username block was not saved.");
                    // A separate room built from the same block file must refuse a joining name
                    // that starts with the blocked name and ends with a numeric suffix.
                    using (var reloaded = new HostedRoom("Reloaded Room", "", false, 0, null, null, 24,
                               "LocalTestOnly01234567", null, null, null, null, RoomAccess.User,
                               RoomAccess.User, null, null, null, blockFile))
                    {
                        var parkedInbox = Channel.CreateUnbounded<RoomMessage>();
                        Task attempt = Join(
                            new RoomSession(new WinMxChatCipher(false)),
                            reloaded,
                            "ParkedGuest001_00009",
                            parkedInbox);
                        await MessageAsync(parkedInbox,
                                m => m.Text == "You are banned from this room.")
                            .ConfigureAwait(false);
                        // The refused client's run must end with EndOfStreamException. Finishing
                        // normally counts as a failure, and any other exception propagates.
                        try
                        {
                            await attempt.ConfigureAwait(false);
                            throw new InvalidOperationException("Blocked username joined.");
                        }
                        catch (EndOfStreamException)
                        {
                        }
                    }
                    // /unblock must rewrite the block file so that it has no lines left.
                    await admin.SendTextAsync("/unblock ParkedGuest", deadline.Token).ConfigureAwait(false);
                    await MessageAsync(adminInbox, m => m.Text == "Username unblocked.")
                        .ConfigureAwait(false);
                    if (File.ReadLines(blockFile).Any())
                        throw new InvalidOperationException(
                            "Username block was not removed.");
                    Console.WriteLine("PASS RMXS listing and version banner, capacity 600, two rooms, chat, owner and named roles, invalid login rejection, operator grant/revoke, redirect and destination join, bot multiline chat, opt-in typing, legacy isolation, whole-word moderation and persistent username blocks.");
                }
                finally
                {
                    // Cancelling the deadline stops every client run. Their cancellation
                    // exceptions are swallowed so that cleanup and the log check still run; other
                    // exceptions propagate.
                    await deadline.CancelAsync().ConfigureAwait(false);
                    try { await Task.WhenAll([adminRun, guestRun, destinationRun ?? Task.CompletedTask]).ConfigureAwait(false); }
                    catch (OperationCanceledException) { }
                    // The source room is disposed before its log files are read and deleted.
                    source.Dispose();
                    // Every .txt file in the log directory is read and concatenated, then deleted,
                    // and the directory and block file are removed.
                    string[] logFiles = Directory.GetFiles(logDirectory, "*.txt");
                    string logs = string.Concat(logFiles.Select(File.ReadAllText));
                    foreach (string file in logFiles) File.Delete(file);
                    Directory.Delete(logDirectory);
                    File.Delete(blockFile);
                    // The logs must contain the plain chat and the action text. They must not
                    // contain the room password sent in /login or the held phrase.
                    if (!logs.Contains("hello from guest") || !logs.Contains("waves")
                        || logs.Contains("password12") || logs.Contains("FUCK OFF"))
                        throw new InvalidOperationException("Public chat log contents were incorrect.");
                    Console.WriteLine("PASS /uptime and optional public chat and action logging.");
                }
            }
            finally
            {
                // Disposes the rooms when a failure happens before the inner try; the destination
                // room is disposed only here.
                destination?.Dispose();
                source?.Dispose();
            }
        }

        // Starts a client against the room's loopback address and forwards every received message
        // into the given channel. The returned task runs until the connection ends or the shared
        // deadline is cancelled. originalStyle also selects capability value 0x43 instead of 0.
        Task Join(RoomSession client, HostedRoom room, string username,
            Channel<RoomMessage> inbox, bool originalStyle = false)
        {
            string host = room.AddressFor(System.Net.IPAddress.Loopback);
            return client.RunAsync(RoomAddress.Endpoint(host), host, username,
                message => inbox.Writer.TryWrite(message), deadline.Token,
                capabilities: originalStyle ? 0x43U : 0U, originalStyle: originalStyle);
        }

        // Reads from the channel until one message matches, discarding the rest, so each step only
        // sees messages after the previous match. If nothing matches, the shared deadline cancels
        // the read and OperationCanceledException propagates.
        async Task MessageAsync(Channel<RoomMessage> inbox, Func<RoomMessage, bool> match)
        {
            while (true)
            {
                RoomMessage message = await inbox.Reader.ReadAsync(deadline.Token).ConfigureAwait(false);
                if (match(message))
                    return;
            }
        }
    }

    /// <summary>
    /// Drives the live config commands against a temporary file. /reload writes the room's current
    /// topic back while keeping the note after it, and /save refuses once the file was edited
    /// outside. /reload then takes the outside edit, and /load rejects an invalid capacity without
    /// changing the room.
    /// </summary>
    private static void CheckLiveConfig()
    {
        string path = Path.GetTempFileName();
        try
        {
            // The channel-name and topic lines carry '#' notes that must survive rewriting. The
            // config is parsed from the same text that is written to disk.
            const string original = "[Server]\nServer address = 127.0.0.1\n" +
                                    "[Connection]\nPeer Cache = caches.chatnet.example\n" +
                                    "[Room 1]\nChannel name = Test room  # room name note\nTCP port = 6258\n" +
                                    "Topic = Initial  # keep this note\nCapacity = 24\n" +
                                    "Show in WinMX Peer Network = 1";
            File.WriteAllText(path, original);
            Configuration config = ConfigFile.Read(original);
            if (config.PeerCache?.Host != "caches.chatnet.example" || !config.Rooms[0].Listed)
                throw new InvalidOperationException("New config labels failed.");
            // The room's topic differs from the file's, so the /reload step must write the room's
            // value into the file.
            using var room = new HostedRoom("Test room", "", false, 0, null, null, 24, "TestOnlyHostKey1234",
                null, null, "Changed in room");
            // ForRoom returns a handler, bound to the first room section, that takes a room and a
            // command text and returns the reply text.
            Func<HostedRoom, string, string> command = new LiveConfigFile(path, original,
                config, (_, _) => [], new RoomListing(false, 1), false).ForRoom(config.Rooms[0]);
            if (!command(room, "/reload").StartsWith("Room settings reloaded.")
                || !File.ReadAllText(path).Contains("Changed in room  # keep this note"))
                throw new InvalidOperationException("Reload did not save the room topic with its comment.");
            // After the file is edited outside the handler, /save must refuse with the
            // changed-file reply, and /reload must then adopt the edited topic.
            File.WriteAllText(path, File.ReadAllText(path).Replace("Changed in room", "Edited in Notepad"));
            if (!command(room, "/save").StartsWith("The config file changed")
                || !command(room, "/reload").StartsWith("Room settings reloaded.")
                || room.SettingsForSaving.Topic != "Edited in Notepad")
                throw new InvalidOperationException("Reload did not protect external edits.");
            // An unparseable capacity must make /load fail and leave the participant limit at 24.
            File.WriteAllText(path, File.ReadAllText(path).Replace("Capacity = 24", "Capacity = invalid"));
            if (!command(room, "/load").StartsWith("Could not apply config")
                || room.ParticipantLimit != 24)
                throw new InvalidOperationException("Invalid edits were applied.");
        }
        finally { File.Delete(path); }
        Console.WriteLine("PASS reload preserves config notes and external edits, and rejects invalid changes.");
    }

    /// <summary>
    /// Offers five rooms in order to a four-slot listing. The fifth must be refused, and hiding the
    /// first must free a slot that the fifth then takes.
    /// </summary>
    private static void CheckPublicRoomLimit()
    {
        var listing = new RoomListing(true, 4);
        HostedRoom[] rooms = Enumerable.Range(1, 5)
            .Select(index => new HostedRoom("Listing test " + index, "", false, 0))
            .ToArray();
        try
        {
            foreach (HostedRoom room in rooms.Take(4))
                listing.SetVisibility(room, true);
            listing.SetVisibility(rooms[4], true);
            if (rooms.Take(4).Any(room => !listing.IsListed(room))
                || listing.IsListed(rooms[4]))
                throw new InvalidOperationException(
                    "Public room limit should accept four and refuse the fifth.");
            listing.SetVisibility(rooms[0], false);
            listing.SetVisibility(rooms[4], true);
            if (listing.IsListed(rooms[0]) || !listing.IsListed(rooms[4]))
                throw new InvalidOperationException(
                    "Hiding a room did not free its listing slot.");
        }
        finally { foreach (HostedRoom room in rooms) room.Dispose(); }
        Console.WriteLine("PASS four public room slots, fifth refused, and hidden slot reused.");
    }

    /// <summary>
    /// Checks three guard limits: six pending joins per address, sixteen attempts per address
    /// within a window, and forty-eight pending joins across all addresses.
    /// </summary>
    private static void CheckJoinGuard()
    {
        var guard = new RoomJoinGuard();
        var address = System.Net.IPAddress.Parse("192.0.2.1");
        // TryEnter returns a disposable slot or null. The six slots stay open, so a seventh try
        // from the same address must be refused.
        IDisposable[] attempts = Enumerable.Range(0, 6)
            .Select(_ => guard.TryEnter(address)
                ?? throw new InvalidOperationException("Expected a join slot."))
            .ToArray();
        if (guard.TryEnter(address) is not null)
            throw new InvalidOperationException("Per-address pending limit failed.");
        // Releasing the slots frees pending capacity, but the attempts already made still count.
        // Ten more enter and leave at once, for sixteen in all.
        foreach (IDisposable attempt in attempts) attempt.Dispose();
        for (int i = attempts.Length; i < 16; i++)
            using (guard.TryEnter(address)
                   ?? throw new InvalidOperationException("Attempt was limited too early."))
            { }
        // The seventeenth attempt must be refused. After that, passing 10000 as the second
        // TryEnter argument must succeed again, which the failure message calls a window reset.
        if (guard.TryEnter(address) is not null)
            throw new InvalidOperationException("Join rate limit failed.");
        using IDisposable afterWindow = guard.TryEnter(address, 10000L)
            ?? throw new InvalidOperationException("Join attempt window did not reset.");
        // A fresh guard is filled with 48 pending joins from distinct addresses, so the
        // per-address limit never applies. A 49th address must then be refused.
        var global = new RoomJoinGuard();
        IDisposable[] filled = Enumerable.Range(1, 48)
            .Select(i => global.TryEnter(System.Net.IPAddress.Parse("198.51.100." + i))
                ?? throw new InvalidOperationException("Global join cap fired too early.")).ToArray();
        if (global.TryEnter(System.Net.IPAddress.Parse("203.0.113.1")) is not null)
            throw new InvalidOperationException("Global pending limit failed.");
        foreach (IDisposable pending in filled) pending.Dispose();
        Console.WriteLine("PASS pending-join caps, per-address attempt limits, and slot recovery.");
    }

    /// <summary>
    /// Runs the per-address admission check twice. A limit of 5 must admit five clients and refuse
    /// the sixth; a limit of 0 must admit all six.
    /// </summary>
    private static async Task CheckConnectionsPerIpAsync()
    {
        await FillAddressAsync(5, true)
            .ConfigureAwait(false);
        await FillAddressAsync(0, false).ConfigureAwait(false);
        Console.WriteLine("PASS five concurrent users per address and unlimited override.");
    }

    /// <summary>
    /// Joins six clients from loopback one after another. Each client waits for either type 102
    /// (ready, true) or the connection-limit text (false) before the next one starts, so the number
    /// of connected clients is exact at each step.
    /// </summary>
    internal static async Task FillAddressAsync(int limit, bool shouldReject)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        using var room = new HostedRoom("Room capacity test", "", false, 0,
            null, null, 24, null, null, null, null, null, RoomAccess.User,
            RoomAccess.User, null, null, null, null, null, false, limit);
        string host = room.AddressFor(System.Net.IPAddress.Loopback);
        var clients = new List<Task>();
        try
        {
            // Only the sixth client may be refused, and only when shouldReject is true. A result
            // equal to expectRejection means admission went the wrong way. For example, with
            // shouldReject true, client 6 has expectRejection true, so a ready result of true
            // throws.
            for (int index = 1; index <= 6; index++)
            {
                bool expectRejection = shouldReject && index == 6;
                // RunContinuationsAsynchronously keeps the awaiting loop from resuming inline
                // inside the client's message callback.
                var ready = new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                var client = new RoomSession(new WinMxChatCipher(false));
                clients.Add(client.RunAsync(RoomAddress.Endpoint(host), host,
                    $"Tester{index}001_{index:00000}", item =>
                    {
                        if (item.Type == 102) ready.TrySetResult(true);
                        if (item.Text.Contains("connection limit for your IP",
                            StringComparison.Ordinal)) ready.TrySetResult(false);
                    }, timeout.Token));
                if (await ready.Task.WaitAsync(timeout.Token).ConfigureAwait(false) == expectRejection)
                    throw new InvalidOperationException(
                        "Per-address room admission was incorrect.");
            }
        }
        finally
        {
            // Cancelling stops the clients that are still connected. Cancellation and the refused
            // client's end-of-stream are expected; any other exception propagates.
            await timeout.CancelAsync().ConfigureAwait(false);
            try { await Task.WhenAll(clients).ConfigureAwait(false); }
            catch (Exception exception) when (exception is OperationCanceledException
                || exception is EndOfStreamException) { }
        }
    }
}
