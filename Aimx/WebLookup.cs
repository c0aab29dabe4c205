/*
 * Answers chat questions from the web, builds bot settings from text files, and tracks room
 * traffic for share audits and chat parsing. WebLookup fetches a release page, a Google Custom
 * Search result list or a Wikipedia summary and reduces each to one short line ending with a
 * source link; the search methods return null when nothing usable is found. RoomFiles reads a JSON
 * settings file and then overlays files from a Configuration folder, and room subfolders overlay
 * those same defaults. Each file overrides only the fields it supplies. ShareAudit queues newly
 * seen members and browses their shares one at a time, while ChatInput keeps a roster so chat
 * lines can be credited to known members.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace Aimx;
internal static class WebLookup
{
    private const string Releases = "https://sylevio.com/index.html";
    private const string GoogleEndpoint = "https://customsearch.googleapis.com/customsearch/v1";
    /// <summary>
    /// True only when both tests pass: the text names the client in one of its spellings and also
    /// asks about a version, release, build or download; either alone gives false.
    /// </summary>
    internal static bool IsVersionQuestion(string text) =>
        Regex.IsMatch(text, @"\b(win\s*mx\s*(4u|for\s*you)|winamax\s*(4u|for\s*you))\b", RegexOptions.IgnoreCase) &&
        Regex.IsMatch(text, @"\b(version|latest|release|build|download)\b", RegexOptions.IgnoreCase);
    /// <summary>
    /// Takes the first h3 heading inside the element with id downloads and throws
    /// InvalidDataException unless that heading starts with the expected prefix, so an unrelated
    /// heading is never relayed.
    /// </summary>
    internal static async Task<string> VersionAsync(HttpClient client, CancellationToken token)
    {
        var page = await client.GetStringAsync(Releases, token);
        // The site's newest build leads its Downloads section.
        var title = System.Net.WebUtility.HtmlDecode(Regex.Match(Regex.Match(page, "<section\\b[^>]*\\bid=[\"']downloads[\"'][^>]*>(?<body>.*?)</section>",
            RegexOptions.IgnoreCase | RegexOptions.Singleline).Groups["body"].Value,
            "<h3\\b[^>]*>\\s*(?<title>[^<]{1,120})\\s*</h3>", RegexOptions.IgnoreCase).Groups["title"].Value).Trim();
        // A failed match at either regex level leaves the title empty and lands here.
        if (title.Length == 0 || !title.StartsWith("WinMx4u", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The public download could not be identified.");
        return $"The SyleVio download page lists {title}. {Releases}#downloads";
    }
    /// <summary>
    /// Queries Google Custom Search with SafeSearch on and at most five results, and returns one
    /// snippet, or two from different domains when the question mentions the client, joined into
    /// one line.
    /// </summary>
    internal static async Task<string?> GoogleAsync(HttpClient client, string key, string engineId, string question, string? roomTopic, CancellationToken token)
    {
        // The month name and year in invariant culture are appended only when the question says
        // "this month", so the search gets a concrete period instead of a relative phrase.
        var month = DateTime.Now.ToString("MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
        var searchText = question.Contains("this month", StringComparison.OrdinalIgnoreCase) ? question + " " + month : question;
        // Append the room topic as a qualifier.
        if (!string.IsNullOrWhiteSpace(roomTopic)) searchText += " " + roomTopic;
        // Both the engine id and the search text are escaped, and the API key travels in a header
        // rather than the query string.
        var url = GoogleEndpoint + "?cx=" + Uri.EscapeDataString(engineId) + "&num=5&safe=active&q=" + Uri.EscapeDataString(searchText);
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Add("x-goog-api-key", key);
        using var response = await client.SendAsync(request, token);
        // A non-success status throws HttpRequestException, so key or quota errors reach the
        // caller instead of becoming null.
        response.EnsureSuccessStatusCode();
        var document = await response.Content.ReadFromJsonAsync<JsonElement>(token);
        // Decides whether a second source is wanted, tested against the question only and not the
        // appended month or topic.
        var aboutWinMx = Regex.IsMatch(question, @"\b(?:win\s*mx(?:4u)?|winamax|mx\s*pie|raps\s*mx)\b", RegexOptions.IgnoreCase);
        var domains = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var snippets = new List<string>(2);
        if (document.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
            foreach (var item in items.EnumerateArray())
            {
                var link = ReadString(item, "link");
                var snippet = Regex.Replace(ReadString(item, "snippet"), @"\s+", " ").Trim();
                // Results are skipped when the snippet is empty or the link is over 180
                // characters, not absolute, not HTTPS, or carries user info.
                if (snippet.Length == 0 || link.Length > 180 ||
                    !Uri.TryCreate(link, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length > 0) continue;
                // Long snippets are cut at the last space at or before index 172 and given an
                // ellipsis, so the result is at most 175 characters. For example, a 300-character
                // snippet whose last such space is at 160 becomes 160 characters plus "...". With
                // no space it is cut hard at 172.
                if (snippet.Length > 175)
                {
                    var stop = snippet.LastIndexOf(' ', 175 - 3);
                    snippet = snippet[..(stop > 0 ? stop : 175 - 3)].TrimEnd() + "...";
                }
                // IdnHost gives the ASCII (punycode) form, so a host written in Unicode or ASCII
                // counts as one domain.
                var domain = uri.IdnHost;
                if (domain.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) domain = domain[4..];
                // A repeated domain is dropped before it counts toward the snippet limit, and the
                // loop moves on to the next result.
                if (!domains.Add(domain)) continue;
                snippets.Add($"{snippet} Source: {link}");
                // Questions about WinMX get a second source; others take the first.
                if (!aboutWinMx || snippets.Count == 2) break;
            }
        return snippets.Count == 0 ? null : string.Join(" ", snippets);
    }
    /// <summary>
    /// Returns the first one or two sentences of a Wikipedia summary, capped at 250 characters,
    /// plus the article link. Returns null for time-bound questions, a subject under two
    /// characters, or when none of the first three search hits gives a usable summary.
    /// </summary>
    internal static async Task<string?> WikipediaAsync(HttpClient client, string question, CancellationToken token)
    {
        // Current/local questions should not inherit an unrelated encyclopedia entry.
        if (Regex.IsMatch(question, @"\b(latest|today|tonight|now|this month|this week|this year|new releases)\b", RegexOptions.IgnoreCase)) return null;
        // Strips a trailing question mark and one leading phrase such as "who was" or "tell me
        // about"; for example, "What is photosynthesis?" becomes "photosynthesis".
        var subject = Regex.Replace(question.Trim().TrimEnd('?'), @"^(who (is|was|were)|what (is|was|are)|tell me about)\s+", "", RegexOptions.IgnoreCase).Trim();
        if (subject.Length < 2) return null;
        var search = await client.GetFromJsonAsync<JsonElement>("https://en.wikipedia.org/w/rest.php/v1/search/page?limit=3&q=" + Uri.EscapeDataString(subject), token);
        if (!search.TryGetProperty("pages", out var pages) || pages.ValueKind != JsonValueKind.Array) return null;
        // Each hit costs a second request for its summary, so at most three summary fetches are
        // made per question, and the first usable one wins.
        foreach (var page in pages.EnumerateArray().Take(3))
        {
            if (ReadString(page, "title").Contains("(disambiguation)", StringComparison.OrdinalIgnoreCase)) continue;
            var key = ReadString(page, "key");
            // Skip keys that are empty or too long.
            if (key.Length is < 1 or > 110) continue;
            var summary = await client.GetFromJsonAsync<JsonElement>("https://en.wikipedia.org/api/rest_v1/page/summary/" + Uri.EscapeDataString(key), token);
            // The title check catches disambiguation pages by name, and this one catches them by
            // the summary's type field.
            if (ReadString(summary, "type") == "disambiguation") continue;
            var extract = Regex.Replace(ReadString(summary, "extract"), @"\s+", " ").Trim();
            // Extracts under 20 characters after whitespace collapsing are treated as unusable,
            // and the next hit is tried.
            if (extract.Length < 20) continue;
            // Splits only after . ! or ? followed by whitespace and a capital letter, so a period
            // before a lowercase word does not end a sentence.
            var sentences = Regex.Split(extract, @"(?<=[.!?])\s+(?=[A-Z])");
            var answer = string.Join(" ", sentences.Take(2));
            // If two sentences exceed 250 characters but the first fits, the first alone is kept.
            // Otherwise the text is cut at the last space at or before index 247 and given an
            // ellipsis.
            if (answer.Length > 250 && sentences[0].Length <= 250) answer = sentences[0];
            if (answer.Length > 250)
            {
                var stop = answer.LastIndexOf(' ', 250 - 3);
                answer = answer[..(stop > 0 ? stop : 250 - 3)].TrimEnd() + "...";
            }
            // Wikimedia's article URLs commonly carry percent-encoded form text.
            return answer + " Source: https://en.wikipedia.org/wiki/" + Uri.EscapeDataString(key);
        }
        return null;
    }
    /// <summary>
    /// Returns an empty string when the element is not an object, lacks the key or holds a
    /// non-string, so callers test Length instead of handling null.
    /// </summary>
    private static string ReadString(JsonElement element, string key)
    {
        return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? "" : "";
    }
}
/// <summary>
/// Settings come from a JSON file overlaid with plain-text files from the Configuration folder
/// beside the executable.
/// </summary>
internal static class RoomFiles
{
    internal static string DirectoryPath => Path.Combine(AppContext.BaseDirectory, "Configuration");
    /// <summary>
    /// JSON keys match case-insensitively and comments are skipped. A JSON null document throws
    /// instead of returning null, and the result then gets the Configuration folder overlay.
    /// </summary>
    internal static Settings Load(string jsonPath)
    {
        var defaults = JsonSerializer.Deserialize<Settings>(File.ReadAllText(jsonPath), new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip
        }) ?? throw new InvalidDataException("Expected AIMX settings.");
        return LoadFolder(defaults, DirectoryPath);
    }
    /// <summary>
    /// Yields settings for subfolders of Configuration/Rooms, sorted by name. Take(8) runs before
    /// the Room Settings.txt check, so folders without that file still use up one of the eight
    /// slots. A room is yielded only when it names a room and either auto-joins or inactive rooms
    /// were requested.
    /// </summary>
    internal static IEnumerable<Settings> AdditionalRooms(Settings defaults, bool includeInactive = false)
    {
        var folder = Path.Combine(DirectoryPath, "Rooms");
        if (!Directory.Exists(folder)) yield break;
        foreach (var roomFolder in Directory.EnumerateDirectories(folder).Order().Take(8))
        {
            if (!File.Exists(Path.Combine(roomFolder, "Room Settings.txt"))) continue;
            // Per-room identity fields are cleared first, so a room folder never inherits the main
            // room, auto-join, login, join message or password variable, while lists such as jokes
            // and guides still carry over.
            var room = LoadFolder(defaults with { Room = "", AutoStart = false, BotLogin = null, LoginCommand = null, JoinMessage = null, RoomPasswordEnvironment = null }, roomFolder);
            if ((includeInactive || room.AutoStart) && !string.IsNullOrWhiteSpace(room.Room)) yield return room;
        }
    }
    /// <summary>
    /// Carries the folder path and its parsed Room Settings values between the helpers; values is
    /// null until Room Settings.txt is read, so Text and Flag only work after that.
    /// </summary>
    private struct Folder
    {
        public string folder;
        public Dictionary<string, string> values;
    }
    private static Settings LoadFolder(Settings settings, string folder)
    {
        var state = new Folder { folder = folder };
        // A missing folder returns the input unchanged; below, only keys and files that exist
        // override the inherited value.
        if (!Directory.Exists(state.folder)) return settings;
        var links = settings.GuideLinks;
        if (File.Exists(Path.Combine(state.folder, "Guides.txt")))
            links = Lines("Guides.txt", ref state).Select((line, index) =>
            {
                var parts = line.Split(['|'], 2).Select(part => part.Trim()).ToArray();
                var url = parts[^1];
                if (!url.Contains("://", StringComparison.Ordinal)) url = "https://" + url;
                // The address must be at most 153 characters with no whitespace and must parse as
                // absolute http or https without user info. A name, when given, must be 1 to 38
                // characters.
                if (url.Length > 153 || url.Any(char.IsWhiteSpace) || !Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
                    uri.Scheme is not ("http" or "https") || uri.UserInfo.Length > 0 || (parts.Length == 2 && parts[0].Length is < 1 or > 38))
                    throw new InvalidDataException($"Guides.txt, entry {index + 1}: use a website address or Guide name | website address.");
                // Named entries are stored as "name: address" and plain ones as the address alone.
                return parts.Length == 1 ? url : parts[0] + ": " + url;
            }).ToArray();
        // Read even when the file is absent, giving an empty dictionary so every Text and Flag
        // call falls back.
        state.values = Values("Room Settings.txt", ref state);
        // List files replace the inherited list wholesale, so an existing file with only comments
        // yields an empty list.
        return settings with
        {
            GuideLinks = links,
            GamesEnabled = Flag("Games", settings.GamesEnabled, ref state),
            Trivia = File.Exists(Path.Combine(state.folder, "Trivia.txt")) ? Lines("Trivia.txt", ref state) : settings.Trivia,
            Jokes = File.Exists(Path.Combine(state.folder, "Jokes.txt")) ? Lines("Jokes.txt", ref state) : settings.Jokes,
            Room = Text("Room", settings.Room, ref state),
            Name = Text("Bot name", settings.Name, ref state),
            AutoStart = Flag("Auto join", settings.AutoStart, ref state),
            RoomTopic = Text("Room topic", settings.RoomTopic, ref state),
            BotLogin = Text("Bot login", settings.BotLogin, ref state),
            LoginCommand = Text("Login command", settings.LoginCommand, ref state),
            LoginKeyEnvironment = Text("Login key environment", settings.LoginKeyEnvironment, ref state),
            RoomPasswordEnvironment = Text("Room password environment", settings.RoomPasswordEnvironment, ref state),
            JoinMessage = Text("Joining message", settings.JoinMessage, ref state),
            InternetSearch = Flag("Internet search", settings.InternetSearch, ref state),
            AiModel = Text("AI model", settings.AiModel, ref state),
            GoogleSearchEngine = Text("Google search engine", settings.GoogleSearchEngine, ref state),
            ShareChecks = Flag("Check shared filenames", settings.ShareChecks, ref state),
            PeerCache = Text("Peer Cache", settings.PeerCache, ref state),
            BlockedPatterns = File.Exists(Path.Combine(state.folder, "Blocked Files.txt")) ? Lines("Blocked Files.txt", ref state) : settings.BlockedPatterns,
            Greetings = File.Exists(Path.Combine(state.folder, "Greetings.txt")) ? Lines("Greetings.txt", ref state) : settings.Greetings,
            Triggers = File.Exists(Path.Combine(state.folder, "Triggers.txt")) ? Values("Triggers.txt", ref state) : settings.Triggers
        };
    }
    /// <summary>
    /// Returns trimmed lines, skipping blanks and lines starting with #; a missing file gives an
    /// empty array.
    /// </summary>
    private static string[] Lines(string file, ref Folder state)
    {
        var path = Path.Combine(state.folder, file);
        return File.Exists(path) ? File.ReadAllLines(path).Select(line => line.Trim()).Where(line => line.Length > 0 && !line.StartsWith('#')).ToArray() : [];
    }
    /// <summary>
    /// Only the first '=' splits, so values may contain '='. A line with no name before '=', or a
    /// name repeated in any case, throws.
    /// </summary>
    private static Dictionary<string, string> Values(string file, ref Folder state)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in Lines(file, ref state))
        {
            var split = line.IndexOf('=');
            if (split < 1 || !result.TryAdd(line[..split].Trim(), line[(split + 1)..].Trim()))
                throw new InvalidDataException(file + ": use a different name = value on each line.");
        }
        return result;
    }
    /// <summary>
    /// A present key returns its value even if empty, so "Room =" sets an empty string rather than
    /// falling back.
    /// </summary>
    private static string? Text(string key, string? fallback, ref Folder state) => state.values.TryGetValue(key, out var value) ? value : fallback;
    private static bool Flag(string key, bool fallback, ref Folder state)
    {
        // Accepts yes/true or no/false in any case, keeps the fallback when the key is absent, and
        // throws naming the key for any other word.
        return Text(key, null, ref state)?.ToLowerInvariant() switch { "true" or "yes" => true, "false" or "no" => false, null => fallback, _ => throw new InvalidDataException($"Room Settings.txt: use yes or no for {key}.") };
    }
}
/// <summary>Checks newly visible members' advertised shared filenames against blocked patterns.</summary>
internal sealed class ShareAudit
{
    /// <summary>
    /// Bounded to 256 entries; when it is full, TryWrite fails and the member is not recorded, so a
    /// later qualifying message can queue them again.
    /// </summary>
    private readonly System.Threading.Channels.Channel<(WinMX.Core.WpnRecipient User, long Visit)> queue = System.Threading.Channels.Channel.CreateBounded<(WinMX.Core.WpnRecipient, long)>(256);
    /// <summary>
    /// Maps each queued member to the id of their current visit; a queued entry is valid only while
    /// its id still matches.
    /// </summary>
    private readonly Dictionary<WinMX.Core.WpnRecipient, long> visits = [];
    private readonly object gate = new();
    private long visit;
    internal void Observe(WinMX.Core.RoomMessage message, string botName)
    {
        // Skips messages with no user, from the bot itself, or whose user lacks an address or
        // port, since a browse needs both.
        if (message.User is not { Name: var name } participant || name == botName || participant.PrimaryAddress == 0 || participant.PrimaryPort == 0) return;
        var recipient = new WinMX.Core.WpnRecipient(name, participant.PrimaryAddress, participant.PrimaryPort);
        lock (gate)
        {
            // Type 115 ends the visit, which invalidates any queued or running browse. Types 110,
            // 111, 113 and 114 start one unless the member is already tracked.
            if (message.Type == 115) { visits.Remove(recipient); return; }
            if (message.Type is not (110 or 111 or 113 or 114) || visits.ContainsKey(recipient)) return;
            var id = ++visit;
            if (queue.Writer.TryWrite((recipient, id))) visits[recipient] = id;
        }
    }
    private bool Present(WinMX.Core.WpnRecipient user, long id)
    {
        lock (gate) return visits.TryGetValue(user, out var current) && id == current;
    }
    /// <summary>
    /// Handles one member at a time: requests their share list, matches each returned filename
    /// against the wildcard patterns case-insensitively, and reports any matches. It runs until the
    /// token cancels, which ends it with OperationCanceledException.
    /// </summary>
    internal async Task BrowseQueueAsync(WinMX.Core.WpnSession network, string[] patterns, Action<string> report, CancellationToken token)
    {
        await foreach (var entry in queue.Reader.ReadAllAsync(token))
        {
            // Skips entries whose member left or rejoined after being queued, without sending any
            // request.
            if (!Present(entry.User, entry.Visit)) continue;
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Each browse gets eight seconds; a timeout only ends the wait, and whatever matched
            // so far is still reported.
            deadline.CancelAfter(TimeSpan.FromSeconds(8));
            var complete = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var matches = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Ignores replies for other members or stale visits. Type 7100 carries a path whose
            // last segment is matched, and 7110 or 7120 end the wait.
            void Reply(WinMX.Core.WpnLookup reply)
            {
                if (reply.Recipient != entry.User || !Present(entry.User, entry.Visit)) return;
                if (reply.Type == 7100)
                {
                    var separator = reply.Text.LastIndexOfAny(['/', '\\']);
                    var name = reply.Text[(separator + 1)..];
                    // Locked because replies can arrive while the result is being copied below.
                    lock (matches) foreach (var pattern in patterns)
                            if (System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(pattern.AsSpan(), name.AsSpan(), true)) matches.Add(pattern);
                }
                else if (reply.Type is 7110 or 7120) complete.TrySetResult();
            }
            // Subscribed before the request is sent so no early reply is missed, and removed in
            // finally even on timeout or failure.
            network.LookupReply += Reply;
            try
            {
                await network.RequestLookupAsync(entry.User, true);
                await complete.Task.WaitAsync(deadline.Token);
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
            finally { network.LookupReply -= Reply; }
            string[] found;
            lock (matches) found = matches.ToArray();
            // Presence is checked again so nothing is reported for someone who left during the
            // browse.
            if (found.Length > 0 && Present(entry.User, entry.Visit))
                report($"Share review for {entry.User.Name}. Advertised filename matched: {string.Join(", ", found)}.");
            // Spaces successive browse requests at least 700 ms apart.
            await Task.Delay(700, token);
        }
    }
}
/// <summary>Tracks room members by name and reads speakers and text from chat frames.</summary>
internal sealed class ChatInput
{
    /// <summary>
    /// Names of current members, compared case-insensitively; the spelling first added is kept, and
    /// Resolve returns that spelling.
    /// </summary>
    private readonly HashSet<string> roster = new(StringComparer.OrdinalIgnoreCase);
    internal void Observe(WinMX.Core.RoomMessage frame)
    {
        // Removing PreviousUser first keeps a renamed member from staying listed under the old
        // name.
        if (frame.PreviousUser is { } old) roster.Remove(old.Name);
        if (frame.User is not { } user) return;
        if (frame.Type == 115) roster.Remove(user.Name);
        else if (frame.Type is 110 or 111 or 112 or 113 or 114 or 116 or 117) roster.Add(user.Name);
    }
    /// <summary>
    /// Type 201 frames give the speaker separately, and the speaker plus two characters are skipped
    /// from the text. Types 210 and 211 must read "&lt;name&gt; text" with a name that resolves.
    /// For example, "&lt;abc&gt; hi" gives ("abc", "hi") when abc is on the roster.
    /// </summary>
    internal (string Speaker, string Text)? Read(WinMX.Core.RoomMessage frame)
    {
        // The speaker falls back from an exact roster match, to a match on the uncoloured name, to
        // the uncoloured name itself, so an unknown speaker still yields a line.
        if (frame is { Type: 201 } && frame.Speaker is { } speaker && frame.Text.Length >= speaker.Length + 2)
            return (Resolve(speaker) ?? Resolve(Plain(speaker)) ?? Plain(speaker), Plain(frame.Text[(speaker.Length + 2)..]).Trim());
        if (frame.Type is not (210 or 211)) return null;
        var line = Plain(frame.Text).TrimStart();
        if (!line.StartsWith('<')) return null;
        var close = line.IndexOf('>');
        // Requires at least one character between the brackets and some text after them.
        if (close < 2 || close + 1 >= line.Length) return null;
        var name = line.Substring(1, close - 1).Trim();
        var known = Resolve(name);
        return known is null ? null : (known, line[(close + 1)..].Trim());
    }
    /// <summary>
    /// Tries an exact roster hit first, then each member's uncoloured screen name. A screen-name
    /// match counts only when exactly one member matches; none or several give null.
    /// </summary>
    private string? Resolve(string name)
    {
        if (roster.TryGetValue(name, out var exact)) return exact;
        using var match = (from user in roster where WinMX.Core.ChatUsername.ScreenName(Plain(user)).Equals(name, StringComparison.OrdinalIgnoreCase) select user).GetEnumerator();
        return match.MoveNext() ? match.Current is var first && !match.MoveNext() ? first : null : null;
    }
    /// <summary>
    /// Removes colour formatting by joining the text of each parsed run.
    /// </summary>
    private static string Plain(string text) => string.Concat(WinMX.Core.ChatColours.Parse(text).Select(run => run.Text));
}
