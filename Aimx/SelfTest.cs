/*
 * Runs an end-to-end self-test of the room bot against in-process fakes and throws at the first
 * mismatch. RunAsync first calls CheckLegacyJoinAsync, which plays an older room server over a
 * loopback socket. It then checks text classifiers, web lookups and joke rotation with stub HTTP
 * handlers. Finally it hosts a private room, starts the bot and a scripted visitor, and compares
 * each bot reply in order. The bot reads its settings through a delegate over a shared variable,
 * so the script can swap guide links and the model setting mid-session.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Channels;
using System.Runtime.CompilerServices;
using WinMX.Core;

namespace Aimx;

static class SelfTest
{
    /// <summary>
    /// Fake HTTP handler for WebLookup that throws on any request it does not expect, so a stray
    /// call fails the test. It answers the release-page host with an HTML downloads section and a
    /// search request with three JSON results.
    /// </summary>
    sealed class LookupFixture : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            bool releases = request.RequestUri?.Host == "sylevio.com";
            // A search request passes only if it targets the Google custom search host, has
            // "music" in its query string and carries an API key header. The test passes "music"
            // as the last GoogleAsync argument, so that value must reach the query.
            if (!releases && (request.RequestUri?.Host != "customsearch.googleapis.com"
                || !request.RequestUri.Query.Contains("music") || !request.Headers.Contains("x-goog-api-key")))
                throw new InvalidOperationException("Unexpected Google request.");
            string body = releases ? "<section id=\"downloads\"><h3>WinMx4u Test Build</h3></section>"
                : "{\"items\":[{\"snippet\":\"A release list.\",\"link\":\"https://example.com/releases\"},"
                + "{\"snippet\":\"A duplicate site.\",\"link\":\"https://www.example.com/duplicate\"},"
                + "{\"snippet\":\"Another community guide.\",\"link\":\"https://example.org/community\"}]}";
            return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK)
            {
                Content = new StringContent(body, Encoding.UTF8, releases ? "text/html" : "application/json")
            });
        }
    }

    /// <summary>
    /// Fake local model endpoint that counts chat requests and records whether the history sent
    /// with them matches the script in RunAsync.
    /// </summary>
    sealed class TestModel : HttpMessageHandler
    {
        /// <summary>
        /// Counts requests to the expected chat URI; RunAsync expects exactly four by the end of
        /// the session.
        /// </summary>
        public int Requests { get; private set; }
        /// <summary>
        /// Set when the second request includes the earlier model answer, proving that history is
        /// forwarded.
        /// </summary>
        public bool HasHistory { get; private set; }
        /// <summary>
        /// Set when the third request, sent after the visitor's "forget" command, no longer
        /// includes the earlier answer.
        /// </summary>
        public bool ResetHistory { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            string body = await request.Content!.ReadAsStringAsync(token);
            // Short-circuit order matters here. A wrong URI throws before Requests is incremented.
            // Only the first counted request must carry the approved guide text, which comes from
            // the test guide whose keyword "connect" matches the first question.
            if (request.RequestUri?.AbsoluteUri != "http://127.0.0.1:11434/api/chat"
                || ++Requests == 1 && !body.Contains("Approved connection guidance.", StringComparison.Ordinal))
                throw new InvalidOperationException("Unexpected model request.");
            HasHistory |= Requests == 2 && body.Contains("Test model answer.", StringComparison.Ordinal);
            ResetHistory |= Requests == 3 && !body.Contains("Test model answer.", StringComparison.Ordinal);
            // Every accepted request gets the same answer, so the visitor's script waits for the
            // same text after each model question.
            return new HttpResponseMessage(System.Net.HttpStatusCode.OK)
            {
                Content = new StringContent("{\"message\":{\"content\":\"Test model answer.\"}}", Encoding.UTF8, "application/json")
            };
        }
    }

    /// <summary>
    /// The offline classifiers and fixtures run first, so a failure there throws before the hosted
    /// room is created. The room phase then waits for the status callback to report both the join
    /// and host status before the visitor connects.
    /// </summary>
    public static async Task RunAsync()
    {
        await CheckLegacyJoinAsync();
        // Matching must accept questions about the bot's own author in several phrasings, but
        // reject the same wording aimed at another subject.
        if (!Program.IsCreatorQuestion("Who is your creator?") || !Program.IsCreatorQuestion("Who wrote the code?")
            || !Program.IsCreatorQuestion("Who programmed you?") || Program.IsCreatorQuestion("Who programmed WinMX?"))
            throw new InvalidOperationException("Creator question matching failed.");
        // The legacy chat parser maps short names in text lines to full user names it has already
        // seen; Observe with type 114 registers the user first.
        ChatInput legacyChat = new();
        Participant legacyUser = new("Legacy001_00001", 0, 0, RoomRank.Visitor, ConnectionType.Direct, 0);
        legacyChat.Observe(new RoomMessage(114, "", legacyUser));
        // Decodes a line that starts with a colour code and ends with a NUL. Read must strip both
        // and resolve "Legacy" to "Legacy001_00001", while a line from a user never observed
        // yields null.
        RoomMessage coloured = RoomMessages.Decode(210, Encoding.Latin1.GetBytes("\u00037<Legacy> AIMX what is WinMX?\0"));
        if (legacyChat.Read(coloured) is not ("Legacy001_00001", "AIMX what is WinMX?")
            || legacyChat.Read(new RoomMessage(210, "<Unlisted> TRIGGERS")) is not null)
            throw new InvalidOperationException("Legacy coloured room chat fixture failed.");
        using LookupFixture fixture = new();
        using HttpClient web = new(fixture);
        // The version question must be recognised even with a misspelled client name. The release
        // page must yield the build name from its HTML, and the search must include the first
        // result's link.
        if (!WebLookup.IsVersionQuestion("what is the latest version of Winamax for you")
            || !(await WebLookup.VersionAsync(web, CancellationToken.None)).Contains("WinMx4u Test Build")
            || await WebLookup.GoogleAsync(web, "fake", "fixture", "new releases this month", "music", CancellationToken.None) is not { } latest
            || !latest.Contains("https://example.com/releases"))
            throw new InvalidOperationException("Web lookup fixture failed.");
        // A second search returns the same three results; the summary must keep the two distinct
        // sites and drop the www duplicate.
        string? searched = await WebLookup.GoogleAsync(web, "fake", "fixture", "WinMX help", "music", CancellationToken.None);
        if (searched is null || !searched.Contains("https://example.com/releases")
            || !searched.Contains("https://example.org/community") || searched.Contains("/duplicate"))
            throw new InvalidOperationException("WinMX searches did not return distinct sources.");
        // Four jokes, where the last repeats the first except for case, so rotation must treat
        // them as three.
        RoomGames rotatingGame = new([], ["First joke.", "Second joke.", "Third joke.", "first joke."]);
        // Draws mix NextJoke and the JOKE command, so both must share one rotation. All three must
        // differ ignoring case, and the next draw must not repeat the third.
        string[] jokes = [rotatingGame.NextJoke(), rotatingGame.Handle("JOKE", "", "Visitor")!, rotatingGame.NextJoke()];
        if (jokes.Distinct(StringComparer.OrdinalIgnoreCase).Count() != 3
            || jokes[2] == rotatingGame.NextJoke() || !rotatingGame.IsJoke(jokes[2]))
            throw new InvalidOperationException("Jokes repeated before the room rotation finished.");
        // Each follow-up counts as a joke request only when the second argument is true, which the
        // exception message ties to the sender's ongoing joke conversation.
        foreach (string follow in new[] { "More?", "Yeah, that's a good one. More?",
            "Ok, original. You got any better ones?", "You just told me that one" })
            if (!Program.IsJokeRequest(follow, true) || Program.IsJokeRequest(follow, false))
                throw new InvalidOperationException("Joke follow-up did not respect the sender's conversation.");
        // Explicit requests count even without that context, while remarks about a joke do not
        // count even with it.
        if (!Program.IsJokeRequest("I want some funny jokes", false)
            || !Program.IsJokeRequest("ok any funny jokes?", false)
            || Program.IsJokeRequest("I don't get that joke", true) || Program.IsJokeRequest("that's a bit better", true))
            throw new InvalidOperationException("AIMX did not distinguish joke requests from ordinary chat.");
        Console.WriteLine("PASS joke rotation, duplicate custom jokes and contextual follow-ups.");
        using CancellationTokenSource stop = new(TimeSpan.FromSeconds(45));
        using HostedRoom room = new("AIMX private test", "", false, 0, null, null, 24,
            "LocalTestOnlyGuide123", null, null,
            "Visit https://example.com/room for help");
        // Loopback address of the hosted room; the bot settings and the visitor both use it.
        string address = room.AddressFor(IPAddress.Loopback);
        // RunContinuationsAsynchronously keeps the test's continuations off the thread that
        // reports bot status.
        TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
        TaskCompletionSource signedIn = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // Traced through the script: "Welcome, {name}!" becomes "Welcome, Visitor!" for
        // Visitor001_00001. "What colour is grass?|green" gives the trivia question and its
        // answer. The guide with keyword "connect" supplies the text TestModel requires in its
        // first request.
        Settings settings = new(address, "AIMX", ["Welcome, {name}!"], new()
        {
            ["!room"] = "Local room test."
        }, [new("Help guide", "https://example.com/help", ["connect"], "Approved connection guidance.")],
            "test-model", null, false, true, null, null, null, null, false, null, "AIMX_BOT_KEY", true,
            ["What colour is grass?|green"], ["Test joke."], null, null);
        using TestModel handler = new();
        // Shared settings slot. The bot receives liveSettings, and the script later replaces the
        // slot with Volatile.Write to change guides and the model without restarting the bot.
        Settings live = settings;
        Settings liveSettings() { return Volatile.Read(ref live); }
        // The same value given to the hosted room is also passed to the bot. The status callback
        // completes ready and signedIn, so the script waits until the bot has joined and reports
        // itself as host.
        Task bot = Program.RunAsync(settings, status =>
        {
            if (status == "Joined room") ready.TrySetResult();
            if (status == "You are the room host.") signedIn.TrySetResult();
        }, stop.Token, handler, "LocalTestOnlyGuide123", liveSettings);
        // Keep the chat delivery separate from writer backpressure: the bot may send several room messages while
        // this fixture is decrypting and inspecting the previous message.
        Channel<RoomMessage> inbox = Channel.CreateUnbounded<RoomMessage>();
        // Scripted visitor that joins the same room with its own cipher instance and forwards
        // every room message it receives to the inbox.
        RoomSession visitor = new(new WinMxChatCipher(caseInsensitiveEcho: false), null);
        Task? guest = null;
        // Reads and discards messages until a type 201 line ends with "[AIMX] " plus the expected
        // text. Duplicate or extra bot lines therefore never fail the test, but a missing reply
        // waits until the 45-second token cancels.
        async Task reply(string text)
        {
            // Wait for the AIMX message itself.
            RoomMessage message;
            do { message = await inbox.Reader.ReadAsync(stop.Token); }
                while (message.Type != 201 || !message.Text.EndsWith("[AIMX] " + text, StringComparison.Ordinal));
        }
        try
        {
            await ready.Task.WaitAsync(stop.Token);
            await signedIn.Task.WaitAsync(stop.Token);
            guest = visitor.RunAsync(RoomAddress.Endpoint(address), address, "Visitor001_00001",
                message => inbox.Writer.TryWrite(message), stop.Token);
            RoomMessage joined;
            // Skips messages until the roster entry for the bot arrives, comparing its screen name
            // after colour codes are removed.
            do
            {
                joined = await inbox.Reader.ReadAsync(stop.Token);
            } while (joined.Type != 114 || joined.User is null
                || ChatUsername.ScreenName(ChatColours.PlainText(joined.User.Name)) != "AIMX");
            // The bot's displayed name must keep its colour runs: the first two runs are "AI" in
            // red and "MX" in green.
            ChatColourRun[] runs = ChatColours.Parse(joined.User!.Name).Take(2).ToArray();
            if (!runs.SequenceEqual(new[]
            {
                new ChatColourRun("AI", 0xff0000), new ChatColourRun("MX", 0x00ff00)
            }))
                throw new InvalidOperationException("The default AIMX room name is not red AI and green MX.");
            await reply("Welcome, Visitor!");
            // Both cases of the command are sent but only one listing is awaited; any second
            // listing is skipped by later reply calls.
            await visitor.SendTextAsync("triggers", stop.Token);
            await visitor.SendTextAsync("TRIGGERS", stop.Token);
            await reply("Commands: AIMX, GUIDES, ROOM, GAMES");
            // Each new command waits after the previous reply: 1.1 seconds after menu commands and
            // 2.1 seconds after AIMX questions.
            await Task.Delay(1100, stop.Token);
            await visitor.SendTextAsync("GUIDES", stop.Token);
            await reply("This room has no saved guide links. Ask AIMX a question or ask a room helper.");
            await Task.Delay(1100, stop.Token);
            // Only GuideLinks changes. The next GUIDES command must show the new link, proving the
            // bot reads settings through the live slot.
            Volatile.Write(ref live, settings with { GuideLinks = ["My room: https://example.com/guides"] });
            await visitor.SendTextAsync("GUIDES", stop.Token);
            await reply("My room: https://example.com/guides");
            // The settings swap must leave both the bot and the visitor in the room.
            if (room.Describe(address).Users != 2)
                throw new InvalidOperationException("Refreshing guides changed the active room roster.");
            await Task.Delay(1100, stop.Token);
            await visitor.SendTextAsync("ROOM", stop.Token);
            await reply("Current room: AIMX private test. Website: https://example.com/room");
            await Task.Delay(1100, stop.Token);
            // The lowercase and uppercase questions are sent together; given the final count of
            // four model requests, only one of them may reach the model.
            await visitor.SendTextAsync("aimx how do I connect?", stop.Token);
            await visitor.SendTextAsync("AIMX how do I connect?", stop.Token);
            await reply("Test model answer.");
            await Task.Delay(2100, stop.Token);
            // This second model request must carry the previous answer, which sets HasHistory.
            await visitor.SendTextAsync("AIMX can you repeat that?", stop.Token);
            await reply("Test model answer.");
            await Task.Delay(2100, stop.Token);
            // Clearing the conversation makes the third request, sent for "fresh start?", arrive
            // without the earlier answer, which sets ResetHistory.
            await visitor.SendTextAsync("AIMX forget", stop.Token);
            await reply("I've cleared our conversation in this room.");
            await Task.Delay(2100, stop.Token);
            await visitor.SendTextAsync("AIMX fresh start?", stop.Token);
            await reply("Test model answer.");
            await Task.Delay(2100, stop.Token);
            // From here to the bot introduction, questions get fixed text, except the tutorial
            // question, which is the fourth model request.
            await visitor.SendTextAsync("AIMX who are the MXPie team?", stop.Token);
            await reply("MXPie is a WinMX community support team. It helped users reconnect after the original servers closed and backed the WinMX Community Patch alongside WinMX World.");
            await Task.Delay(2100, stop.Token);
            await visitor.SendTextAsync("AIMX my Winamax doesn't work", stop.Token);
            await reply("Which WinMX client and operating system are you using? Does it fail to connect, or are rooms, searches or transfers the problem? Tell me what status or error you see.");
            await Task.Delay(2100, stop.Token);
            await visitor.SendTextAsync("AIMX where is the RMXS tutorial?", stop.Token);
            await reply("Test model answer.");
            await Task.Delay(2100, stop.Token);
            // Game flow: GAME TRIVIA explains the rules, TRIVIA asks the question from the
            // settings, and "ANSWER green" matches the stored answer and names the visitor.
            await visitor.SendTextAsync("GAME TRIVIA", stop.Token);
            await reply("TRIVIA starts a question. Type ANSWER followed by your answer. The first correct answer earns one point.");
            await Task.Delay(1100, stop.Token);
            await visitor.SendTextAsync("TRIVIA", stop.Token);
            await reply("What colour is grass? Reply with ANSWER followed by your answer.");
            await Task.Delay(1100, stop.Token);
            await visitor.SendTextAsync("ANSWER green", stop.Token);
            await reply("Correct, Visitor! The answer was green.");
            await Task.Delay(1100, stop.Token);
            // "!joke" draws from the custom joke list, which holds only "Test joke.".
            await visitor.SendTextAsync("!joke", stop.Token);
            await reply("Test joke.");
            await Task.Delay(1100, stop.Token);
            await visitor.SendTextAsync("AIMX what code are you built in?", stop.Token);
            await reply("I am written in C# (C sharp). The sharp part is mostly the jokes.");
            await Task.Delay(2100, stop.Token);
            await visitor.SendTextAsync("AIMX, who created you?", stop.Token);
            await reply("Corvin built me. I call him Dad. I put 'Joseph Einstein' in the credits, but he says that's a theory, not a fact.");
            await Task.Delay(2100, stop.Token);
            await visitor.SendTextAsync("AIMX what are you?", stop.Token);
            await reply("I'm AIMX, a WinMX room bot. I answer questions, share guides and run games. Corvin built me. I call him Dad. I put 'Joseph Einstein' in the credits, but he says that's a theory, not a fact.");
            // Four requests means only the connect, repeat, fresh start and tutorial questions
            // reached the model, and the fixed replies did not.
            if (handler.Requests != 4 || !handler.HasHistory || !handler.ResetHistory)
                throw new InvalidOperationException("Model conversation history was not forwarded.");
            await Task.Delay(2100, stop.Token);
            // Prove AIMX returns to menu guidance the moment a guide-only room clears its model setting.
            Volatile.Write(ref live, settings with { AiModel = null });
            await visitor.SendTextAsync("AIMX how are you?", stop.Token);
            await reply("Offline AI is not available in this room. Ask the host to add it. To look something up, use AIMX search followed by your question.");
            Console.WriteLine("PASS legacy coloured chat fixture, private RMXS room identity, ordered guides, game rules, trivia, jokes, creator reply, bot introduction and model follow-up.");
        }
        finally
        {
            // Cancelling the shared token ends both the bot and the visitor. Cancellation
            // exceptions are ignored only when this token caused them, so other failures still
            // propagate.
            await stop.CancelAsync();
            try { await Task.WhenAll(bot, guest ?? Task.CompletedTask); }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        }
    }

    /// <summary>Proves that an older WinMX client receives the attempts it can understand.</summary>
    static async Task CheckLegacyJoinAsync()
    {
        using CancellationTokenSource stop = new(TimeSpan.FromSeconds(10));
        // Completed from the status callback once the bot reports that it joined the fake legacy
        // room.
        TaskCompletionSource joined = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // Port 0 lets the system pick a free port. The room address is built from the bound
        // endpoint, so the bot connects to this listener.
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        string address = RoomAddress.ForEndpoint("Legacy Test", (IPEndPoint)listener.LocalEndpoint);
        // Minimal settings with no model, guides or games; this run exercises only the join
        // handshake and retry.
        Task bot = Program.RunAsync(new Settings(address, "AIMX", [], new(), [], null, null, false, false, null, null, null, null,
            false, null, "AIMX_BOT_KEY", true, null, null, null, null),
            status => { if (status == "Joined room") joined.TrySetResult(); }, stop.Token);
        try
        {
            // Two connections are expected. The first is dropped after the join frames, and the
            // bot must reconnect and send a shorter version frame on the second.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                using TcpClient socket = await listener.AcceptTcpClientAsync(stop.Token);
                NetworkStream stream = socket.GetStream();
                // A fresh cipher per connection, because each connection runs its own key
                // exchange.
                WinMxChatCipher cipher = new(caseInsensitiveEcho: false);
                // Server side of the handshake: send one byte, read the client's 16-byte key, and
                // answer with the reply built by the cipher's non-public CreateChatServerReply
                // through reflection.
                await stream.WriteAsync(new byte[] { 0x31 }, stop.Token);
                byte[] key = new byte[16];
                await stream.ReadExactlyAsync(key, stop.Token);
                MethodInfo create = typeof(WinMxChatCipher).GetMethod("CreateChatServerReply",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
                await stream.WriteAsync((byte[])create.Invoke(cipher, [key])!, stop.Token);

                // Reads one frame. It decrypts a 4-byte header holding the type in bytes 0-1 and
                // the payload length in bytes 2-3, both little-endian, then reads and decrypts
                // that many payload bytes with the same cipher.
                async Task<(ushort type, int length, byte[] payload)> frame()
                {
                    byte[] header = new byte[4];
                    await stream.ReadExactlyAsync(header, stop.Token);
                    cipher.Decrypt(header);
                    int length = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(2));
                    byte[] payload = new byte[length];
                    await stream.ReadExactlyAsync(payload, stop.Token);
                    cipher.Decrypt(payload);
                    return (BinaryPrimitives.ReadUInt16LittleEndian(header), length, payload);
                }

                // The first two frames must have types 5101 and 100. The first must be 2 bytes
                // long on the first connection and 1 byte on the retry.
                var version = await frame();
                var join = await frame();
                // The login name runs from 13 bytes past the join payload's first zero byte to its
                // end, trimmed of trailing NULs. It must contain no colour codes, even though the
                // hosted room shows the same name coloured.
                string loginName = Encoding.Latin1.GetString(join.payload[(Array.IndexOf(join.payload, (byte)0) + 13)..]).TrimEnd('\0');
                if (loginName != ChatColours.PlainText(loginName) || ChatUsername.ScreenName(loginName) != "AIMX")
                    throw new InvalidDataException("Legacy room was sent a coloured login name.");
                // Reproduce old WinMX/RWMX servers that close silently after the leading sizing flag.
                if (version.type != 5101 || version.length != (attempt == 0 ? 2 : 1) || join.type != 100)
                    throw new InvalidDataException("Legacy retry did not switch to the one-byte join announcement.");
                // Prove that an admitted legacy connection gets a user roster as well as the topic.
                if (attempt == 0) continue;
                // Only after the retried join does the fake server reply: it sends frame 102 and
                // then a topic frame, each encrypted before writing. It then waits for the bot to
                // report that it joined.
                byte[][] postJoin =
                [
                    ChatPacket.Frame(102),
                    // A real RWMX topic had no trailing null terminator.
                    ChatPacket.Frame(300, Encoding.Latin1.GetBytes("Legacy topic without a terminator"))
                ];
                foreach (byte[] packet in postJoin) { cipher.Encrypt(packet); await stream.WriteAsync(packet, stop.Token); }
                await joined.Task.WaitAsync(stop.Token);
            }
        }
        finally
        {
            // Stopping the listener and cancelling the token end the bot;
            // OperationCanceledException or EndOfStreamException is ignored only after
            // cancellation.
            await stop.CancelAsync();
            listener.Stop();
            try { await bot; }
            catch (Exception error) when (stop.IsCancellationRequested && error is OperationCanceledException or EndOfStreamException) { }
        }
        // Printed only when both attempts pass their checks and the bot joins before the 10-second
        // token expires.
        Console.WriteLine("PASS AIMX retries older WinMX joins after a silent pre-admission disconnect.");
    }
}
