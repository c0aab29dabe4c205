/*
 * Fetches short web answers for the bot and loads room settings from text files. WebLookup
 * classifies version questions, scrapes a release page, and queries a search API and an
 * encyclopedia. It cuts each answer to one short line followed by its source link, using
 * ReadString to read JSON strings without throwing. RoomFiles deserialises the main JSON settings,
 * then overlays text files from the Configuration folder next to the executable. AdditionalRooms
 * applies the same overlay to at most eight Rooms subfolders, starting from defaults with the room
 * and its login and join fields cleared.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Net;

namespace Aimx;

internal static class WebLookup
{
    private const string Releases = "https://sylevio.example/index.html";
    private const string GoogleEndpoint = "https://customsearch.googleapis.com/customsearch/v1";

    /// <summary>
    /// Both patterns must match: one for the product name, with or without spaces and followed by
    /// 4u or for you, and one for a version word. For example, latest version of Winamax for you
    /// passes, while what is WinMX fails the first pattern.
    /// </summary>
    internal static bool IsVersionQuestion(string text) =>
        Regex.IsMatch(text, @"\b(win\s*mx\s*(4u|for\s*you)|winamax\s*(4u|for\s*you))\b",
            RegexOptions.IgnoreCase) &&
        Regex.IsMatch(text, @"\b(version|latest|release|build|download)\b",
            RegexOptions.IgnoreCase);

    internal static async Task<string> VersionAsync(HttpClient client, CancellationToken token)
    {
        // GetStringAsync throws on a non-success status, so only a fetched page reaches the
        // parsing below.
        string html = await client.GetStringAsync(Releases, token);
        // Singleline lets the lazy group span lines and stop at the first closing section tag;
        // without such a section the group is empty and no title is found.
        string body = Regex.Match(html,
            "<section\\b[^>]*\\bid=[\"']downloads[\"'][^>]*>(?<body>.*?)</section>",
            RegexOptions.Singleline | RegexOptions.IgnoreCase).Groups["body"].Value;
        // Takes the first h3 with up to 120 non-tag characters, then decodes entities and trims
        // it.
        string title = WebUtility.HtmlDecode(Regex.Match(
            body, "<h3\\b[^>]*>\\s*(?<title>[^<]{1,120})\\s*</h3>",
            RegexOptions.IgnoreCase).Groups["title"].Value).Trim();
        // An empty title, or one without the WinMx4u prefix, throws rather than answering; the
        // fixture's WinMx4u Test Build passes.
        return title.Length == 0 || !title.StartsWith("WinMx4u", StringComparison.OrdinalIgnoreCase)
            ? throw new InvalidDataException("The public download could not be identified.")
            : $"The SyleVio download page lists {title}. {Releases}#downloads";
    }

    internal static async Task<string?> GoogleAsync(
        HttpClient client, string key, string engineId, string question, string roomTopic, CancellationToken token)
    {
        // For questions that mention this month, the current month name and four-digit year are
        // appended in invariant culture; the room topic comes next, so the fixture query ends with
        // music.
        string currentMonth = DateTime.Now.ToString("MMMM yyyy", CultureInfo.InvariantCulture);
        string search = question.Contains("this month", StringComparison.OrdinalIgnoreCase)
            ? question + " " + currentMonth
            : question;
        if (!string.IsNullOrWhiteSpace(roomTopic)) search += " " + roomTopic;
        // The engine ID and the search text are both escaped. num=3 limits the result count,
        // safe=active requests filtered results, and the key is sent in a header rather than the
        // URL.
        string url = $"{GoogleEndpoint}?cx={Uri.EscapeDataString(engineId)}&num=3&safe=active&q={Uri.EscapeDataString(search)}";
        using HttpRequestMessage request = new(HttpMethod.Get, url);
        request.Headers.Add("x-goog-api-key", key);
        using HttpResponseMessage response = await client.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
        JsonElement json = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken: token);
        // A missing items property, or one that is not an array, means there is no answer.
        if (!json.TryGetProperty("items", out JsonElement items) || items.ValueKind != JsonValueKind.Array)
            return null;
        // Returns the first usable item in result order. An item is skipped if its snippet is
        // empty after whitespace is collapsed, or if its link is longer than 180 characters, is
        // not absolute https, or contains user info.
        foreach (JsonElement item in items.EnumerateArray())
        {
            string link = ReadString(item, "link");
            string snippet = Regex.Replace(ReadString(item, "snippet"), @"\s+", " ").Trim();
            if (snippet.Length == 0 || link.Length > 180 ||
                !Uri.TryCreate(link, UriKind.Absolute, out Uri? uri) ||
                uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length != 0) continue;
            // The snippet is cut at the last space at or before index 172, or at 172 if there is
            // none, and ends in an ellipsis, so it stays within 175 characters.
            if (snippet.Length > 175)
            {
                int cut = snippet.LastIndexOf(' ', 172);
                snippet = snippet[..(cut > 0 ? cut : 172)].TrimEnd() + "...";
            }
            return $"{snippet} Source: {link}";
        }
        return null;
    }

    /// <summary>
    /// Strips a leading question phrase, searches page titles, and returns the first usable
    /// summary, cut to at most two sentences and 250 characters.
    /// </summary>
    internal static async Task<string?> WikipediaAsync(HttpClient client, string question, CancellationToken token)
    {
        // A recency request needs the engine above, not a general encyclopedia page.
        if (Regex.IsMatch(question, @"\b(latest|today|tonight|now|this month|this week|this year|new releases)\b",
            RegexOptions.IgnoreCase)) return null;
        // Example: What is a comet? loses its question mark and then its what is prefix, leaving a
        // comet.
        string query = Regex.Replace(question.Trim().TrimEnd('?'),
            @"^(who (is|was|were)|what (is|was|are)|tell me about)\s+", "", RegexOptions.IgnoreCase).Trim();
        // Queries shorter than two characters return before any request is made.
        if (query.Length < 2) return null;
        JsonElement json = await client.GetFromJsonAsync<JsonElement>(
            "https://en.wikipedia.org/w/rest.php/v1/search/page?limit=3&q=" + Uri.EscapeDataString(query), token);
        if (!json.TryGetProperty("pages", out JsonElement pages) ||
            pages.ValueKind != JsonValueKind.Array) return null;
        // At most three pages are tried, and each one needs a second request for its summary.
        foreach (JsonElement page in pages.EnumerateArray().Take(3))
        {
            string title = ReadString(page, "title");
            if (title.Contains("(disambiguation)", StringComparison.OrdinalIgnoreCase)) continue;
            string key = ReadString(page, "key");
            // Empty keys and keys longer than 110 characters are skipped.
            if (key.Length is < 1 or > 110) continue;
            JsonElement summaryJson = await client.GetFromJsonAsync<JsonElement>(
                "https://en.wikipedia.org/api/rest_v1/page/summary/" + Uri.EscapeDataString(key), token);
            if (ReadString(summaryJson, "type") == "disambiguation") continue;
            string summary = Regex.Replace(ReadString(summaryJson, "extract"), @"\s+", " ").Trim();
            if (summary.Length < 20) continue;
            // Splits only after sentence punctuation followed by whitespace and a capital letter,
            // so a decimal such as 3.5 stays whole.
            string[] sentences = Regex.Split(summary, @"(?<=[.!?])\s+(?=[A-Z])");
            string shortSummary = string.Join(" ", sentences.Take(2));
            // If two sentences are over 250 characters but the first fits, only the first is kept;
            // anything still too long is cut at the last space at or before index 247 and given an
            // ellipsis.
            if (shortSummary.Length > 250 && sentences[0].Length <= 250) shortSummary = sentences[0];
            if (shortSummary.Length > 250)
            {
                int cut = shortSummary.LastIndexOf(' ', 247);
                shortSummary = shortSummary[..(cut > 0 ? cut : 247)].TrimEnd() + "...";
            }
            return $"{shortSummary} Source: https://en.wikipedia.org/wiki/{Uri.EscapeDataString(key)}";
        }
        return null;
    }

    /// <summary>
    /// Returns an empty string for a non-object element, a missing property or a non-string value,
    /// so callers only need to check Length.
    /// </summary>
    private static string ReadString(JsonElement element, string key) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(key, out JsonElement value) &&
        value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
}

internal static class RoomFiles
{
    /// <summary>
    /// Resolved from the executable's folder, not from the working directory.
    /// </summary>
    internal static string DirectoryPath => Path.Combine(AppContext.BaseDirectory, "Configuration");

    /// <summary>
    /// Comments are skipped and property names match case-insensitively; a JSON null throws, and
    /// files in the Configuration folder then override the loaded values.
    /// </summary>
    internal static Settings Load(string jsonPath)
    {
        JsonSerializerOptions options = new()
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip
        };
        Settings settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(jsonPath), options) ??
            throw new InvalidDataException("Expected AIMX settings.");
        return LoadFolder(settings, DirectoryPath);
    }

    /// <summary>
    /// Lazily yields room folders in sorted order. Take(8) runs before the Room Settings.txt check,
    /// so a folder without that file is skipped but still uses up one of the eight places.
    /// </summary>
    internal static IEnumerable<Settings> AdditionalRooms(Settings defaults, bool includeInactive = false)
    {
        string root = Path.Combine(DirectoryPath, "Rooms");
        if (!Directory.Exists(root)) yield break;
        foreach (string folder in Directory.EnumerateDirectories(root).Order().Take(8))
        {
            if (!File.Exists(Path.Combine(folder, "Room Settings.txt"))) continue;
            // Each room starts with an empty Room and AutoStart off, so a folder must set Room,
            // and also Auto join = yes unless includeInactive is true, to be yielded.
            Settings settings = LoadFolder(defaults with
            {
                Room = "",
                AutoStart = false,
                BotLogin = null,
                LoginCommand = null,
                JoinMessage = null,
                RoomPasswordEnvironment = null
            }, folder);
            if ((includeInactive || settings.AutoStart) && !string.IsNullOrWhiteSpace(settings.Room)) yield return settings;
        }
    }

    private static Settings LoadFolder(Settings settings, string folder)
    {
        // A missing folder leaves the settings unchanged.
        if (!Directory.Exists(folder)) return settings;
        var guideLinks = settings.GuideLinks;
        string guideFile = Path.Combine(folder, "Guides.txt");
        if (File.Exists(guideFile))
        {
            guideLinks = Lines("Guides.txt", folder).Select((line, index) =>
            {
                string[] guide = line.Split('|', 2, StringSplitOptions.TrimEntries);
                string link = guide[^1];
                if (!link.Contains("://", StringComparison.Ordinal)) link = "https://" + link;
                // A link must be at most 153 characters, contain no whitespace, use http or https
                // and have no user info, and a name must be 1 to 38 characters; entry numbers
                // count only non-comment lines.
                bool invalid = link.Length > 153 || link.Any(char.IsWhiteSpace) ||
                    !Uri.TryCreate(link, UriKind.Absolute, out Uri? parsedLink) ||
                    (parsedLink.Scheme != "http" && parsedLink.Scheme != "https") ||
                    parsedLink.UserInfo.Length > 0 ||
                    (guide.Length == 2 && guide[0].Length is < 1 or > 38);
                if (invalid)
                    throw new InvalidDataException("Guides.txt, entry " + (index + 1) +
                        ": use a website address or Guide name | website address.");
                return guide.Length == 1 ? link : guide[0] + ": " + link;
            }).ToArray();
        }

        // A missing Room Settings.txt gives an empty dictionary, so every field keeps its
        // fallback.
        var values = Values("Room Settings.txt", folder);
        // List files replace their lists only when they exist, and an existing file with only
        // comments gives an empty list; Triggers.txt uses the same name = value format.
        return settings with
        {
            GuideLinks = guideLinks,
            GamesEnabled = Flag("Games", settings.GamesEnabled, values),
            Trivia = File.Exists(Path.Combine(folder, "Trivia.txt")) ? Lines("Trivia.txt", folder) : settings.Trivia,
            Jokes = File.Exists(Path.Combine(folder, "Jokes.txt")) ? Lines("Jokes.txt", folder) : settings.Jokes,
            Room = Text("Room", settings.Room, values),
            Name = Text("Bot name", settings.Name, values),
            AutoStart = Flag("Auto join", settings.AutoStart, values),
            RoomTopic = Text("Room topic", settings.RoomTopic, values),
            BotLogin = Text("Bot login", settings.BotLogin, values),
            LoginCommand = Text("Login command", settings.LoginCommand, values),
            LoginKeyEnvironment = Text("Login key environment", settings.LoginKeyEnvironment, values),
            RoomPasswordEnvironment = Text("Room password environment", settings.RoomPasswordEnvironment, values),
            JoinMessage = Text("Joining message", settings.JoinMessage, values),
            InternetSearch = Flag("Internet search", settings.InternetSearch, values),
            GoogleSearchEngine = Text("Google search engine", settings.GoogleSearchEngine, values),
            Greetings = File.Exists(Path.Combine(folder, "Greetings.txt")) ? Lines("Greetings.txt", folder) : settings.Greetings,
            Triggers = File.Exists(Path.Combine(folder, "Triggers.txt")) ? Values("Triggers.txt", folder) : settings.Triggers
        };
    }

    private static string[] Lines(string file, string folder)
    {
        string path = Path.Combine(folder, file);
        // Lines are trimmed, blank and # lines are dropped, and a missing file gives an empty
        // array.
        return File.Exists(path)
            ? File.ReadAllLines(path).Select(line => line.Trim()).Where(line => line.Length > 0 && !line.StartsWith('#')).ToArray()
            : [];
    }

    private static Dictionary<string, string> Values(string file, string folder)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string line in Lines(file, folder))
        {
            int equals = line.IndexOf('=');
            // Keys match case-insensitively. A line without =, or one starting with =, throws, as
            // does a repeated key. The value is everything after the first =, so a = b = c gives
            // key a and value b = c.
            if (equals < 1 || !values.TryAdd(line[..equals].Trim(), line[(equals + 1)..].Trim()))
                throw new InvalidDataException(file + ": use a different name = value on each line.");
        }
        return values;
    }

    /// <summary>
    /// A key that is present wins even with an empty value, so Room = with nothing after it clears
    /// the room.
    /// </summary>
    private static string? Text(string key, string? fallback, Dictionary<string, string> values) =>
        values.TryGetValue(key, out string? value) ? value : fallback;

    /// <summary>
    /// Accepts yes, true, no or false in any case; a missing key keeps the fallback and any other
    /// value throws.
    /// </summary>
    private static bool Flag(string key, bool fallback, Dictionary<string, string> values) =>
        Text(key, null, values)?.ToLowerInvariant() switch
        {
            null => fallback,
            "yes" or "true" => true,
            "no" or "false" => false,
            _ => throw new InvalidDataException("Room Settings.txt: use yes or no for " + key + ".")
        };
}
