/*
 * Drives a HostedRoom over loopback with real RoomSession clients, checking joining, chat, the
 * password and host-key gates, and the per-address connection limit; RoomJoinGuard's counters are
 * checked directly. Each Guest starts its session in its constructor and pushes every received
 * message into its own channel. Tests consume that channel with Await, which discards messages
 * that do not match, so each wait must be written in the order the room sends. A 10-second token
 * bounds every session and every read.
 */
using System.Net;
using System.Threading.Channels;
using WinMX.Core;

public sealed class HostedRoomTests
{
    /// <summary>A RoomSession joined to the room, its messages queued in order.</summary>
    internal sealed class Guest
    {
        /// <summary>
        /// The channel is unbounded, so the session's callback never blocks or drops a message
        /// while the test is not reading.
        /// </summary>
        private readonly Channel<RoomMessage> inbox = Channel.CreateUnbounded<RoomMessage>();
        private readonly CancellationToken token;
        public RoomSession Session { get; } = new(new WinMxChatCipher(false));
        public Task Running { get; }

        public Guest(HostedRoom room, string name, CancellationToken token)
        {
            this.token = token;
            string address = room.AddressFor(IPAddress.Loopback);
            // The session starts here and runs until the token is cancelled or the room closes the
            // connection. Running exposes its outcome, such as the EndOfStreamException of a
            // refused join.
            Running = Session.RunAsync(RoomAddress.Endpoint(address), address, name, message => inbox.Writer.TryWrite(message), token);
        }

        /// <summary>Reads messages until one matches; earlier ones are dropped.</summary>
        public async Task<RoomMessage> Await(Func<RoomMessage, bool> match)
        {
            while (true)
            {
                // Throws OperationCanceledException when the test's timeout fires, so a message
                // that never comes fails the test instead of hanging it.
                var message = await inbox.Reader.ReadAsync(token);
                if (match(message)) return message;
            }
        }
    }

    [Fact]
    public async Task GuestJoinsChatsAndGetsTheRoster()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        using var room = new HostedRoom("Test Room", "", false);
        var first = new Guest(room, "First001_00001", timeout.Token);
        await first.Await(message => message.Type == 102);
        // Before the second guest joins, the first guest must see a type-102 message and then a
        // type-210 message carrying the server version.
        await first.Await(message => message.Type == 210 && message.Text.Contains(HostedRoom.ServerVersion));
        var second = new Guest(room, "Second001_00002", timeout.Token);
        // Each guest learns of the other: the newcomer gets a type-114 message naming the first
        // guest, and the first guest gets a type-113 message naming the newcomer.
        await second.Await(message => message.Type == 114 && message.User?.Name == "First001_00001");
        await first.Await(message => message.Type == 113 && message.User?.Name == "Second001_00002");
        Assert.Equal(2u, room.Describe(room.AddressFor(IPAddress.Loopback)).Users);
        await first.Session.SendTextAsync("hello room", timeout.Token);
        var chat = await second.Await(message => message.Type == 201);
        // Relayed chat arrives as type 201, with the sender's name and a colon before the text.
        Assert.Equal("First001_00001: hello room", chat.Text);
    }

    [Fact]
    public async Task RoomCommandNeedsItsAccessAndThePasswordGateHoldsGuests()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // Besides the room name, this room is given the host key "HostKeyForTests1" and the
        // password "secret", which the logins below use.
        using var room = new HostedRoom("Test Room", "", false, 0, null, null, 24, "HostKeyForTests1", null, "secret");
        var guest = new Guest(room, "Guest001_00001", timeout.Token);
        // The password prompt comes on joining, and a command sent before /login gets the same
        // prompt again instead of running.
        await guest.Await(message => message.Text.Contains("requires /login"));
        await guest.Session.SendTextAsync("/topic Too early", timeout.Token);
        await guest.Await(message => message.Text.Contains("requires /login"));
        await guest.Session.SendTextAsync("/login wrong", timeout.Token);
        await guest.Await(message => message.Text == "Incorrect room password.");
        await guest.Session.SendTextAsync("/login secret", timeout.Token);
        await guest.Await(message => message.Text.Contains(HostedRoom.ServerName));
        await guest.Session.SendTextAsync("/topic Guest topic", timeout.Token);
        // The correct room password admits the guest but grants no command access; only the host
        // key does.
        await guest.Await(message => message.Text == "Access denied.");
        await guest.Session.SendTextAsync("/login HostKeyForTests1", timeout.Token);
        await guest.Await(message => message.Text == "You are the room host.");
        await guest.Session.SendTextAsync("/topic Host topic", timeout.Token);
        // After the host login, the topic change is accepted and echoed as a type-300 message.
        await guest.Await(message => message.Type == 300 && message.Text == "Host topic");
    }

    [Fact]
    public async Task JoinBeyondThePerAddressLimitIsRefusedBeforeAdmission()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // The room allows one connection per IP address, and both guests come from loopback.
        using var room = new HostedRoom("Test Room", "", false, 0, connectionsPerIp: 1);
        var first = new Guest(room, "First001_00001", timeout.Token);
        await first.Await(message => message.Type == 102);
        var second = new Guest(room, "Second001_00002", timeout.Token);
        // The refusal text may come as either type, so the wait accepts both.
        var refusal = await second.Await(message => message.Type is 102 or 210);
        Assert.Equal("This room has reached its connection limit for your IP address.", refusal.Text);
        // The room then closes the connection, which ends the second session's run with
        // EndOfStreamException; only the first guest is counted.
        await Assert.ThrowsAsync<EndOfStreamException>(() => second.Running);
        Assert.Equal(1u, room.Describe(room.AddressFor(IPAddress.Loopback)).Users);
    }

    [Fact]
    public void JoinGuardLimitsPendingJoinsAndAttempts()
    {
        var guard = new RoomJoinGuard();
        var address = IPAddress.Parse("192.0.2.1");
        // Six reservations for one address are held at once, and a seventh is refused while they
        // stay open.
        var held = Enumerable.Range(0, 6).Select(_ => guard.TryEnter(address)!).ToArray();
        Assert.Null(guard.TryEnter(address));
        held[0].Dispose();
        held[0].Dispose();
        // The second dispose released nothing more: one slot is free, not two.
        var again = guard.TryEnter(address);
        Assert.NotNull(again);
        Assert.Null(guard.TryEnter(address));
        foreach (var reservation in held.Append(again!)) reservation.Dispose();
        // 7 attempts so far; the 17th in the window is refused, a later window starts afresh.
        for (int i = 7; i < 16; i++) guard.TryEnter(address)!.Dispose();
        Assert.Null(guard.TryEnter(address));
        using (var later = guard.TryEnter(address, 10_000)) Assert.NotNull(later);
        // After 48 distinct addresses each take a reservation and keep it open, one more address
        // is refused even though it has made no attempt of its own.
        var total = Enumerable.Range(1, 48).Select(i => guard.TryEnter(IPAddress.Parse("198.51.100." + i))).ToArray();
        Assert.All(total, Assert.NotNull);
        Assert.Null(guard.TryEnter(IPAddress.Parse("203.0.113.1")));
    }
}
