/*
 * Runs an end-to-end self-check that throws InvalidOperationException at the first mismatch. It
 * starts with in-memory checks of the question matchers and of legacy chat decoding. It then runs
 * WebLookup against LookupFixture, a fake HTTP handler. Next it hosts a loopback room, starts the
 * bot through Program.RunAsync with TestModel standing in for the model server, and joins as a
 * visitor whose received messages go into a channel. Commands are sent one at a time, and Expect
 * waits for each matching reply, while settings are swapped mid-run through a field the bot reads
 * via settingsSource.
 */
using System.Net;
using System.Text;
using System.Threading.Channels;
using WinMX.Core;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Aimx;

internal static class SelfTest
{
    internal static async Task RunAsync()
    {
        // Both self-questions must match and the question about WinMX must not, so the matcher is
        // checked in both directions.
        if (!Program.IsCreatorQuestion("Who is your creator?") ||
            !Program.IsCreatorQuestion("Who programmed you?") ||
            Program.IsCreatorQuestion("Who programmed WinMX?"))
            throw new InvalidOperationException("Creator question matching failed.");

        var chat = new ChatInput();
        var visible = new Participant("Legacy001_00001");
        // Registers the participant through a type 114 message before any chat is read; the test
        // expects a line from a name never observed this way, such as <Unlisted>, to give no
        // request.
        chat.Observe(new RoomMessage(114, "", visible));
        // Latin-1 maps each character to one byte, so Decode receives the fixture exactly as
        // written, including the leading control character and the trailing NUL.
        var fixtureBytes = Encoding.Latin1.GetBytes("\u00037<Legacy> AIMX what is WinMX?\0");
        var decoded = RoomMessages.Decode(210, fixtureBytes);
        var request = chat.Read(decoded);
        // The request must carry the full observed name rather than the short name in angle
        // brackets, and its text must have the leading control characters and name prefix removed.
        bool rejected = request is null ||
            request.Value.Sender != visible.Name ||
            request.Value.Text != "AIMX what is WinMX?";
        if (rejected ||
            chat.Read(new RoomMessage(210, "<Unlisted> TRIGGERS")) is not null)
            throw new InvalidOperationException("Legacy coloured room chat fixture failed.");

        // The client sends every request into LookupFixture, so these lookups make no network
        // calls.
        using var fixture = new LookupFixture();
        using var web = new HttpClient(fixture);
        // The unusual phrasing must still count as a version question, the build title must come
        // from the fixture page, and a null search result fails the check through the comparison
        // with true.
        if (!WebLookup.IsVersionQuestion("what is the latest version of Winamax for you") ||
            !(await WebLookup.VersionAsync(web, default)).Contains(
                "WinMx4u Test Build", StringComparison.Ordinal) ||
            (await WebLookup.GoogleAsync(web, "fake", "fixture", "new releases this month",
                "music", default))?.Contains("https://example.com/releases", StringComparison.Ordinal) != true)
            throw new InvalidOperationException("Web lookup fixture failed.");

        // One 30-second budget covers the whole room exchange, and every await below uses this
        // token, so a reply that never arrives ends in cancellation instead of a hang.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        TaskCompletionSource? ready = null;
        // The room title and website given here are what the ROOM reply is expected to echo later.
        using var host = new HostedRoom("AIMX private test", "", false, 0, null, null,
            tlsPort: 24, rmxsRoomKey: "LocalTestOnlyGuide123", website: "Visit https://example.com/room for help",
            roomType: RoomAccess.Access64M, minimumAccess: RoomAccess.Access64M);
        string address = host.AddressFor(IPAddress.Loopback);
        // RunContinuationsAsynchronously keeps the status callback from running the waiting test
        // code inline on the bot's thread.
        ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The greeting, guide, trivia and joke here are the sources of the expected replies below;
        // for example, the greeting turns {name} into Visitor for the login Visitor001_00001.
        var settings = new Settings(address, "AIMX",
            ["Welcome, {name}!"],
            new Dictionary<string, string> { ["!room"] = "Local room test." },
            [new Guide("Help guide", "https://example.com/help", ["connect"],
                "Approved connection guidance.")],
            Model: "test-model",
            LoginKeyEnvironment: "AIMX_BOT_KEY", GamesEnabled: true,
            Trivia: ["What colour is grass?|green"], Jokes: ["Test joke."]);
        using var handler = new TestModel();
        // InternetSearch must start off, because it is turned on only near the end to check that a
        // file question still gets the fixed reply.
        if (settings.InternetSearch ||
            !Program.IsFileSearchRequest("Can you help me look for a file?") ||
            !Program.IsFileSearchRequest("Find Bohemian Rhapsody.mp3") ||
            Program.IsFileSearchRequest("How do I connect to WinMX?"))
            throw new InvalidOperationException("Search mode or file request detection failed.");

        // live is the value the bot reads through settingsSource, and the Volatile reads and
        // writes make a swap made here visible to the bot's thread.
        Settings live = settings;
        Channel<RoomMessage>? inbox = null;
        var bot = Program.RunAsync(settings, status =>
        {
            // The Joined room status is the only signal that lets the visitor connect.
            if (status == "Joined room") ready!.TrySetResult();
        }, stop.Token, handler, settingsSource: () => Volatile.Read(ref live));

        // Skips any message that is not type 201 or does not end with the bot's prefixed text, so
        // greetings, echoes and other traffic are ignored until the wanted reply arrives.
        async Task Expect(string text)
        {
            RoomMessage message;
            do message = await inbox!.Reader.ReadAsync(stop.Token);
            while (message.Type != 201 ||
                !message.Text.EndsWith("[AIMX] " + text, StringComparison.Ordinal));
        }

        // Created before the visitor starts, so the callback that captures inbox never sees null.
        inbox = Channel.CreateUnbounded<RoomMessage>();
        var visitor = new RoomSession(new WinMxChatCipher(autoChat: false));
        Task? guest = null;
        try
        {
            await ready.Task.WaitAsync(stop.Token);
            // Every received message is written to the unbounded channel, so TryWrite never blocks
            // the session's receive loop.
            guest = visitor.RunAsync(RoomAddress.Endpoint(address), address, "Visitor001_00001",
                message => inbox.Writer.TryWrite(message), stop.Token);
            await Expect("Welcome, Visitor!");
            // Both casings are sent, and Expect accepts the first matching reply, whichever
            // message produced it.
            await visitor.SendTextAsync("triggers", stop.Token);
            await visitor.SendTextAsync("TRIGGERS", stop.Token);
            await Expect("Commands: AIMX, GUIDES, ROOM, GAMES");
            // Fixed pauses space out the commands: 1100 ms in most places and 2100 ms after model,
            // creator and introduction replies.
            await Task.Delay(1100, stop.Token);
            await visitor.SendTextAsync("GUIDES", stop.Token);
            // The settings set no GuideLinks, so this expected list is the bot's own default text.
            await Expect("SyleVio: https://sylevio.example/ WinMX4u guides: https://sylevio.example/winmx4u-client.html WinMX World tutorials: https://www.winmxworld.com/tutorials/");
            await Task.Delay(1100, stop.Token);
            // The with-copy replaces only the guide list, and the next GUIDES command must pick it
            // up while the bot keeps running.
            Volatile.Write(ref live, settings with
            {
                GuideLinks = ["My room: https://example.com/guides"]
            });
            await visitor.SendTextAsync("GUIDES", stop.Token);
            await Expect("My room: https://example.com/guides");
            // Two users, the bot and the visitor, are expected, which shows the settings swap did
            // not rejoin the bot.
            if (host.Describe(address).Users != 2)
                throw new InvalidOperationException("Refreshing guides changed the active room roster.");
            await Task.Delay(1100, stop.Token);
            await visitor.SendTextAsync("ROOM", stop.Token);
            await Expect("Current room: AIMX private test. Website: https://example.com/room");
            await Task.Delay(1100, stop.Token);
            // The reply must end with the matched guide's link, and TestModel rejects the first
            // request unless it contains the guide's approved text.
            await visitor.SendTextAsync("aimx how do I connect?", stop.Token);
            await visitor.SendTextAsync("AIMX how do I connect?", stop.Token);
            await Expect("Test model answer. https://example.com/help");
            await Task.Delay(2100, stop.Token);
            // The follow-up request must include the earlier answer, which TestModel records in
            // HasHistory.
            await visitor.SendTextAsync("AIMX can you repeat that?", stop.Token);
            await Expect("Test model answer.");
            await Task.Delay(2100, stop.Token);
            await visitor.SendTextAsync("GAME TRIVIA", stop.Token);
            await Expect("TRIVIA starts a question. Type ANSWER followed by your answer. The first correct answer earns one point.");
            await Task.Delay(1100, stop.Token);
            await visitor.SendTextAsync("TRIVIA", stop.Token);
            await Expect("What colour is grass? Reply with ANSWER followed by your answer.");
            await Task.Delay(1100, stop.Token);
            // green is the part after the pipe in the trivia entry.
            await visitor.SendTextAsync("ANSWER green", stop.Token);
            await Expect("Correct, Visitor! The answer was green.");
            await Task.Delay(1100, stop.Token);
            await visitor.SendTextAsync("!joke", stop.Token);
            await Expect("Test joke.");
            await Task.Delay(1100, stop.Token);
            // These self-questions get fixed replies, not model calls, which keeps the request
            // count at two.
            await visitor.SendTextAsync("AIMX, who created you?", stop.Token);
            await Expect("Tobin is my dad. My birth certificate says Build succeeded. There were 47 warnings, but he compiled me anyway.");
            await Task.Delay(2100, stop.Token);
            await visitor.SendTextAsync("AIMX what are you?", stop.Token);
            await Expect("I'm AIMX, a WinMX room bot. I answer questions, share guides and run games. Tobin is my dad. My birth certificate says Build succeeded. There were 47 warnings, but he compiled me anyway.");
            await Task.Delay(2100, stop.Token);
            // Search is switched on just before the file question to check that file requests
            // still get the fixed Search and Browse advice.
            Volatile.Write(ref live, settings with { InternetSearch = true });
            await visitor.SendTextAsync("AIMX can you look for a file?", stop.Token);
            await Expect("Use Search in WinMX to find shared files. Use Browse to see files shared by a room member.");
            // Exactly two model calls are expected: the connect question and its follow-up.
            if (handler.Requests != 2 || !handler.HasHistory)
                throw new InvalidOperationException("Model conversation history was not forwarded.");

            Console.WriteLine("PASS legacy coloured chat fixture, private RMXS room identity, ordered guides, game rules, trivia, jokes, creator reply, bot introduction and model follow-up.");
        }
        finally
        {
            // Cancelling first lets both loops end. Only cancellation from this token is
            // swallowed, so any other failure from the bot or the visitor still propagates.
            await stop.CancelAsync();
            try { await Task.WhenAll(bot, guest ?? Task.CompletedTask); }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        }
    }

    /// <summary>
    /// Answers the release-page host with an HTML downloads section and any other request with a
    /// one-item search JSON result, after requiring that the request went to the search API with
    /// music in the query and an API key header.
    /// </summary>
    private sealed class LookupFixture : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken token)
        {
            bool releases = request.RequestUri?.Host == "sylevio.example";
            if (!releases &&
                (request.RequestUri?.Host != "customsearch.googleapis.com" ||
                 !request.RequestUri.Query.Contains("music", StringComparison.Ordinal) ||
                 !request.Headers.Contains("x-goog-api-key")))
                throw new InvalidOperationException("Unexpected Google request.");
            string body = releases
                ? "<section id=\"downloads\"><h3>WinMx4u Test Build</h3></section>"
                : "{\"items\":[{\"snippet\":\"A release list.\",\"link\":\"https://example.com/releases\"}]}";
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(body, Encoding.UTF8,
                    releases ? "text/html" : "application/json")
            });
        }
    }

    /// <summary>
    /// Stands in for the model server's chat endpoint. It counts requests, requires the first one
    /// to carry the guide text, notes whether any body contains the earlier answer, and always
    /// returns the same JSON message.
    /// </summary>
    private sealed class TestModel : HttpMessageHandler
    {
        public int Requests { get; private set; }
        public bool HasHistory { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken token)
        {
            string body = await request.Content!.ReadAsStringAsync(token);
            // Because || short-circuits, Requests counts only requests sent to the expected
            // address, and the guide check applies to the first request alone.
            if (request.RequestUri?.AbsoluteUri != "http://127.0.0.1:11434/api/chat" ||
                (++Requests == 1 && !body.Contains("Approved connection guidance.", StringComparison.Ordinal)))
                throw new InvalidOperationException("Unexpected model request.");
            HasHistory |= body.Contains("Test model answer.", StringComparison.Ordinal);
            return new HttpResponseMessage(HttpStatusCode.OK)
            { Content = new StringContent("{\"message\":{\"content\":\"Test model answer.\"}}",
                Encoding.UTF8, "application/json") };
        }
    }
}
