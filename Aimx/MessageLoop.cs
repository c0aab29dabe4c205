/*
 * Runs the bot's side of a room. ProcessMessagesAsync drains the channel filled by
 * Program.RunAsync, handles join, topic, arrival and departure frames, and turns chat lines into
 * replies sent through the SayAsync delegate. A line that starts with botCommand is a question for
 * the local AnswerAsync, which tries fixed replies, jokes and web lookups before a model. Other
 * lines are resolved as command words against triggers, built-ins and games. The quiet, joking and
 * shared history dictionaries hold per-user state. AuditSharesAsync runs beside the loop when
 * share checks are configured and reports its failures through status.
 */
using System.Text.RegularExpressions;
using System.Threading.Channels;
using WinMX.Core;
namespace Aimx;
/// <summary>Program.RunAsync's Say: room text with the bot's tag, or welcome art split on #NEWLINE#.</summary>
internal delegate Task SayAsync(string text, bool welcomeArt = false);
internal static partial class Program
{
    private const RegexOptions MatchOptions = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    /// <summary>
    /// A phrase such as "don't get it" rules out everything. Otherwise the text must name a joke
    /// together with a request word, as in "tell me a joke". Inside a joke conversation, a
    /// follow-up such as "another one" is enough without the word joke.
    /// </summary>
    internal static bool IsJokeRequest(string text, bool inConversation) =>
        !Regex.IsMatch(text, @"\b(?:don'?t|do not|didn'?t|did not)\s+(?:get|like|understand)\b", MatchOptions)
        && (Regex.IsMatch(text, @"\bjokes?\b", MatchOptions) && Regex.IsMatch(text, @"\b(?:tell|want|any|another|got|give|share|know|more|funny|some|need)\b", MatchOptions)
            || inConversation && Regex.IsMatch(text, @"\b(?:more|another(?: one)?|again|better ones?|any better|told me that(?: one)?|heard (?:that|this)(?: one)?)\b", MatchOptions));
    /// <summary>
    /// Reads the room until the token ends. Commands are upper case or start with '!'; lines
    /// starting with the bot's name in upper case are questions. A user who got an answer is
    /// not answered again for 1 s after a command and 2 s after a question.
    /// </summary>
    private static async Task ProcessMessagesAsync(Channel<RoomMessage> messages, RoomSession session, Settings settings, Func<Settings>? currentSettings,
        Action<string> status, SayAsync say, string? login, string? key, string? roomPassword, string botName, string botCommand, string roomName,
        string topic, ChatInput chat, Dictionary<string, (DateTimeOffset Seen, List<Turn> Turns)> history, HttpClient model, HttpClient web,
        CancellationToken token, Func<string, IReadOnlyList<Turn>, Guide?, CancellationToken, Task<string>>? answerWithAi, Func<string, string> interfaceText)
    {
        // IsSelf strips colour codes from incoming names and compares screen names ignoring case,
        // so the bot skips its own lines.
        var self = ChatUsername.ScreenName(botName);
        bool IsSelf(string name) => ChatUsername.ScreenName(PlainText(name)).Equals(self, StringComparison.OrdinalIgnoreCase);
        var admitted = false;
        // These references are kept so that live settings swapping in new arrays can be detected.
        var (trivia, jokes) = (settings.Trivia, settings.Jokes);
        var games = new RoomGames(trivia ?? [], jokes ?? []);
        // Per user: the end of the cooldown, and the end of a joke conversation.
        var quiet = new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);
        var joking = new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);
        // The audit runs only when ShareChecks is on, at least one blocked pattern exists and a
        // peer cache is set.
        var audit = settings.ShareChecks && settings.BlockedPatterns is { Length: > 0 } && !string.IsNullOrWhiteSpace(settings.PeerCache) ? new ShareAudit() : null;
        // Not awaited. AuditSharesAsync catches and reports its own errors, so it never ends this
        // loop.
        if (audit != null) _ = AuditSharesAsync(audit, settings, status, interfaceText, token);
        await foreach (var message in messages.Reader.ReadAllAsync(token))
        {
            // Settings are read fresh for each message, so host changes apply without a restart.
            var s = currentSettings?.Invoke() ?? settings;
            chat.Observe(message);
            audit?.Observe(message, botName);
            // A reference comparison: a new array instance rebuilds the games, and whatever the
            // old RoomGames tracked is dropped.
            if (s.Trivia != trivia || s.Jokes != jokes)
            {
                (trivia, jokes) = (s.Trivia, s.Jokes);
                games = new RoomGames(trivia ?? [], jokes ?? []);
            }
            var now = DateTimeOffset.UtcNow;
            switch (message.Type)
            {
                case 102:
                    admitted = true;
                    status("Joined room");
                    // The room password goes first: until it arrives, the room drops other frames.
                    if (roomPassword != null) await session.SendTextAsync("/login " + roomPassword, token);
                    // The room sees the bot's name in colour: the first half red, the rest green.
                    await session.RenameAsync(ChatColours.ToWire($"#c224#{self[..(self.Length / 2)]}#c28#{self[(self.Length / 2)..]}#c28#") + botName[self.Length..], token);
                    if (login != null) await session.SendTextAsync(login, token);
                    if (!string.IsNullOrWhiteSpace(s.JoinMessage)) await say(s.JoinMessage!);
                    continue;
                case 300 or 301:
                    topic = PlainText(message.Text);
                    continue;
                case 110 or 111 or 113:
                    // Arrivals before 102 are not greeted. The greeting is sent as welcome art, so
                    // #NEWLINE# in it splits lines, and {name} becomes the plain screen name.
                    if (admitted && message.User is { } joiner && !IsSelf(joiner.Name) && s.Greetings.Length > 0)
                        await say(s.Greetings[Random.Shared.Next(s.Greetings.Length)].Replace("{name}", ChatUsername.ScreenName(PlainText(joiner.Name))), true);
                    continue;
                case 115:
                    // A departure drops conversation and joke state, but the user's cooldown entry
                    // stays.
                    if (message.User is { } left) { history.Remove(left.Name); joking.Remove(left.Name); }
                    continue;
            }
            // Server lines that are not chat, such as the answer to a login, go to the status.
            if (chat.Read(message) is not var (user, text))
            {
                if (message.Type == 210 && PlainText(message.Text).Trim() is { Length: > 0 } line) status(line);
                continue;
            }
            // Skips the bot's own lines, empty text and users still inside their cooldown.
            if (IsSelf(user) || text.Length == 0 || quiet.TryGetValue(user, out var until) && now < until) continue;
            var inJoke = joking.TryGetValue(user, out var jokeEnds) && now < jokeEnds;
            string? reply = null;
            // The match is case-sensitive, so only the upper-case name counts. The lookahead
            // rejects "AIMXY". "AIMX, what is WinMX?" captures "what is WinMX?".
            var question = Regex.Match(text, "^" + Regex.Escape(botCommand) + @"(?=$|[\s\p{P}])[\s,:;]*(?<q>.*)$", RegexOptions.Singleline);
            // A bare "AIMX" matches with an empty question, so neither branch runs and no reply is
            // sent.
            if (question.Success && question.Groups["q"].Value.Trim() is { Length: > 0 } asked)
            {
                try { reply = await AnswerAsync(s, user, asked, inJoke, now); }
                catch (Exception error) when (!token.IsCancellationRequested)
                {
                    status(string.Format(interfaceText("Could not answer {0}: {1}"), user, error.Message));
                    reply = "Sorry, I can't answer that right now. Please try again later.";
                }
            }
            else if (!question.Success)
            {
                var parts = text.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                var (word, argument) = (parts[0], parts.Length > 1 ? parts[1].Trim() : "");
                var name = word.TrimStart('!').ToUpperInvariant();
                // An exact trigger key wins before any other check.
                if (s.Triggers.TryGetValue(word, out var exact)) reply = exact;
                else if (word.StartsWith('!') ? name.Length == 0 : !word.Any(char.IsLetter) || word != word.ToUpperInvariant())
                    reply = inJoke && IsJokeRequest(text, true) ? games.NextJoke() : null;
                else if (name == "TRIGGERS")
                    reply = "Commands: " + string.Join(", ", new[] { botCommand, "GUIDES", "ROOM" }.Concat(s.GamesEnabled ? ["GAMES"] : [])
                        .Concat(s.Triggers.Keys.Select(trigger => trigger.TrimStart('!').ToUpperInvariant())).Distinct());
                else if (name == "GUIDES")
                    reply = s.GuideLinks is { Length: > 0 } links ? string.Join(" ", links) : $"This room has no saved guide links. Ask {botCommand} a question or ask a room helper.";
                else if (name == "ROOM") reply = DescribeRoom(roomName, topic);
                else reply = (s.GamesEnabled ? games.Handle(name, argument, user) : null)
                    ?? s.Triggers.FirstOrDefault(trigger => trigger.Key.TrimStart('!').Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
            }
            // Lines that get no reply start no cooldown.
            if (string.IsNullOrWhiteSpace(reply)) continue;
            // Any reply recognised as a joke opens or extends a 5-minute joke conversation for
            // that user.
            if (games.IsJoke(reply!)) joking[user] = now.AddMinutes(5);
            quiet[user] = now.AddSeconds(question.Success ? 2 : 1);
            await say(reply!);
        }

        async Task<string> AnswerAsync(Settings s, string user, string q, bool inJoke, DateTimeOffset now)
        {
            // "forget", with trailing punctuation or spaces, clears only this user's history.
            if (q.TrimEnd('?', '.', '!', ' ').Equals("forget", StringComparison.OrdinalIgnoreCase))
            {
                history.Remove(user);
                return "I've cleared our conversation in this room.";
            }
            // The checks run in order and the first match wins. For example, "tell me a joke about
            // WinMX not working" gets the troubleshooting reply, not a joke.
            if (IsCreatorQuestion(q)) return CreatorReply;
            if (IsIdentityQuestion(q)) return $"I'm {self}, a WinMX room bot. I answer questions, share guides and run games. " + CreatorReply;
            if (Regex.IsMatch(q, @"\b(?:what|which)\s+(?:code|(?:programming\s+)?language)\b|\bwhat are you (?:written|built|coded|programmed) in\b", MatchOptions))
                return "I am written in C# (C sharp). The sharp part is mostly the jokes.";
            if (Regex.IsMatch(q, @"\bmx\s*pie\b", MatchOptions))
                return "MXPie is a WinMX community support team. It helped users reconnect after the original servers closed and backed the WinMX Community Patch alongside WinMX World.";
            if (Regex.IsMatch(q, @"\b(?:win\s*mx|winamax)", MatchOptions) && Regex.IsMatch(q, @"\b(?:doesn'?t|does not|won'?t|can'?t|cannot|isn'?t)\s+(?:\w+\s+)?(?:work|connect|start|load|run)|\bnot working\b|\bbroken\b", MatchOptions))
                return "Which WinMX client and operating system are you using? Does it fail to connect, or are rooms, searches or transfers the problem? Tell me what status or error you see.";
            if (IsJokeRequest(q, inJoke)) return games.NextJoke();
            if (IsFileSearchRequest(q)) return "Use Search in WinMX to find shared files. Use Browse to see files shared by a room member.";
            // Both web lookups need InternetSearch enabled.
            if (s.InternetSearch && WebLookup.IsVersionQuestion(q)) return await WebLookup.VersionAsync(web, token);
            if (s.InternetSearch && Regex.Match(q, @"^(?:search|look up)\s+(?:for\s+)?(?<q>.+)$", MatchOptions) is { Success: true } search)
            {
                // The search key comes from the environment, like the bot's login key.
                var googleKey = Environment.GetEnvironmentVariable("AIMX_GOOGLE_KEY");
                // Google is used only when both the key and the engine id are set; otherwise
                // Wikipedia answers.
                var found = string.IsNullOrWhiteSpace(googleKey) || string.IsNullOrWhiteSpace(s.GoogleSearchEngine)
                    ? await WebLookup.WikipediaAsync(web, search.Groups["q"].Value, token)
                    : await WebLookup.GoogleAsync(web, googleKey, s.GoogleSearchEngine!, search.Groups["q"].Value, s.RoomTopic, token);
                return found ?? "I found nothing for that search.";
            }
            // Conversations are kept for 30 minutes, with the last two exchanges passed on.
            var turns = history.TryGetValue(user, out var kept) && now - kept.Seen < TimeSpan.FromMinutes(30) ? kept.Turns : [];
            // The first guide with any keyword matching as a whole word is chosen, so the order of
            // s.Guides decides ties.
            var guide = s.Guides.FirstOrDefault(guide => guide.Keywords.Any(word => Regex.IsMatch(q, @"\b" + Regex.Escape(word) + @"\b", MatchOptions)));
            string answer;
            // A configured local model takes priority over the answerWithAi callback.
            if (!string.IsNullOrWhiteSpace(s.AiModel)) answer = await ModelAnswerAsync(model, s.AiModel!, q, turns, guide, token);
            else if (answerWithAi != null) answer = await answerWithAi(q, turns, guide, token);
            else return "Offline AI is not available in this room. Ask the host to add it." + (s.InternetSearch ? $" To look something up, use {botCommand} search followed by your question." : "");
            // The last two kept turns plus the new pair give at most four turns, two exchanges.
            // Seen is refreshed on each answer.
            history[user] = (now, [.. turns.TakeLast(2), new("user", q), new("assistant", answer)]);
            return answer;
        }
    }
    /// <summary>
    /// Signs in to the peer network through the configured cache ("host" or "host:port") and browses new members, with the
    /// session's read loop running beside the browses; stops when either ends.
    /// </summary>
    internal static async Task AuditSharesAsync(ShareAudit audit, Settings settings, Action<string> status, Func<string, string> interfaceText, CancellationToken token)
    {
        try
        {
            // The split is on the first colon only, and a missing port gives 7940. A bad port
            // makes int.Parse throw, which is reported below.
            var cache = settings.PeerCache!.Trim().Split(':', 2);
            using var network = await WpnSession.ConnectAsync(cache[0], cache.Length > 1 ? int.Parse(cache[1]) : 7940, settings.Name.Trim(), ConnectionType.Unknown, status, token);
            using var browsing = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Whichever task ends first is awaited again to rethrow its fault. The browse token is
            // then cancelled, and disposing the session ends the listener.
            try { await await Task.WhenAny(network.ListenAsync(), audit.BrowseQueueAsync(network, settings.BlockedPatterns!, status, browsing.Token)); }
            finally { browsing.Cancel(); }
        }
        catch (Exception error) when (!token.IsCancellationRequested)
        {
            status(string.Format(interfaceText("Share checks stopped: {0}"), error.Message));
        }
    }
}
