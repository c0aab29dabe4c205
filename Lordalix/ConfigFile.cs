/*
 * Parses the room host's settings text into a Configuration and edits single values in that text
 * in place. Sections splits the text into named sections of label/value pairs. Parse classifies
 * those sections and builds the records through Section's typed readers, each of which records the
 * label it asked for so CheckLabels can reject any label nobody read. SetValue works on the raw
 * lines rather than on parsed sections, so the file's layout and notes survive a save.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using WinMX.Core;

/// <summary>
/// The room host's settings file: [Section] headers, then "Label = value" lines. A note starts at
/// whitespace followed by # and a space (or the line end), so colour codes such as #c4# stay in
/// the value. Whole lines starting with # are notes too.
/// </summary>
internal static class ConfigFile
{
    /// <summary>
    /// Example: in "Topic = Red #c4# sky # old" the space before #c4# is followed by c, so no note
    /// starts there; the match begins at " # old" and the value read is "Red #c4# sky". A value
    /// ending in " #" also loses that ending.
    /// </summary>
    private static readonly Regex Note = new(@"\s+#(\s.*)?$");

    internal static Configuration Read(string text) => Parse(text).Configuration;

    /// <summary>
    /// Also returns the room section names in file order, so a room can be found again in a later
    /// version of the file. Any bad value throws FormatException and nothing is returned.
    /// </summary>
    internal static (Configuration Configuration, string[] RoomSections) Parse(string text)
    {
        var sections = Sections(text);
        Section? server = null, connection = null;
        var rooms = new List<(Section Room, List<Section> Accounts)>();
        // Sections are classified in file order, so [Room 1 Account 2] must come after [Room 1]:
        // before it, Find returns the default pair whose Accounts is null and the section is
        // rejected as unknown.
        foreach (var section in sections)
        {
            string[] words = section.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (section.Name.Equals("Server", StringComparison.OrdinalIgnoreCase)) server = section;
            else if (section.Name.Equals("Connection", StringComparison.OrdinalIgnoreCase)) connection = section;
            else if (words is [var room, _] && room.Equals("Room", StringComparison.OrdinalIgnoreCase)) rooms.Add((section, []));
            else if (words is [_, _, var account, _] && account.Equals("Account", StringComparison.OrdinalIgnoreCase) &&
                rooms.Find(item => item.Room.Name.Equals(string.Join(' ', words[..2]), StringComparison.OrdinalIgnoreCase)).Accounts is { } accounts)
                accounts.Add(section);
            else throw new FormatException($"[{section.Name}] is not a known section. Use [Server], [Connection], [Room 1] or [Room 1 Account 1].");
        }
        if (server is null || rooms.Count == 0) throw new FormatException("The settings file needs a [Server] section and at least one [Room 1] section.");
        // Unset numbers take the records' own defaults.
        var cacheDefaults = new CacheConfig("");
        var roomDefaults = new RoomConfig("", 0);
        // Every [Connection] label is read even without a Peer Cache, so each is still checked.
        var cache = connection is null ? null
            : new CacheConfig(connection.Text("Peer Cache") ?? "", connection.Port("Peer Cache port", cacheDefaults.Port), connection.Port("TCP port", cacheDefaults.TcpPort),
                connection.Port("UDP port", cacheDefaults.UdpPort), connection.Number("Max peers", cacheDefaults.MaxPeers, 1, 64), connection.Number("Public room limit", cacheDefaults.PublicRoomLimit, 1, 4));
        // Rooms are built in the same order as the rooms list, so Rooms[i] and the returned
        // RoomSections[i] name the same room. A missing Server address, Channel name, room TCP
        // port or account Login throws here.
        var configuration = new Configuration(
            server.Text("Server address") ?? throw new FormatException("Set Server address to auto, an IPv4 address or a DNS name."),
            server.Flag("Allow remote guests", false),
            rooms.Select(item => new RoomConfig(
                item.Room.Text("Channel name") ?? throw new FormatException($"[{item.Room.Name}] needs a Channel name."),
                item.Room.Port("TCP port", null),
                item.Room.Number("Capacity", roomDefaults.Capacity, 1, HostedRoom.MaximumParticipants),
                item.Room.Flag("Show in WinMX Peer Network", false),
                item.Accounts.Select(account => new AccountConfig(
                    account.Text("Login") ?? throw new FormatException($"[{account.Name}] needs a Login."),
                    account.Choice("Role", RoomAccess.Member), account.Text("Password"), account.Text("Key environment"),
                    account.Flag("Bot", false))).ToArray(),
                item.Room.Text("Room password"),
                item.Room.Text("Topic"),
                item.Room.Text("Motto"),
                item.Room.Flag("Online", true),
                // Unset access levels are Admin, the room's own default, since a live reload refuses
                // anything lower.
                item.Room.Choice("Visible access", RoomAccess.Admin),
                item.Room.Choice("Redirect access", RoomAccess.Admin),
                item.Room.List("Disabled commands"),
                item.Room.Flag("Require password", false) ? 1 : 0,
                item.Room.Flag("Block words", false),
                item.Room.List("Blocked words"),
                item.Room.Flag("Log chat", false),
                item.Room.Number("Connections per IP", roomDefaults.ConnectionsPerIp, 0, HostedRoom.MaximumParticipants),
                item.Room.Choice("Bot compatibility", BotCompatibility.None))).ToArray(),
            cache?.Host.Length > 0 ? cache : null,
            server.Text("Host password"));
        // This must run after every reader above, because labels are marked read only when
        // queried. A misspelt label such as "Capactiy" is still unread here and throws.
        foreach (var section in sections) section.CheckLabels();
        return (configuration, rooms.Select(item => item.Room.Name).ToArray());
    }

    internal static List<Section> Sections(string text)
    {
        var sections = new List<Section>();
        string[] lines = text.Split('\n');
        for (int index = 0; index < lines.Length; index++)
        {
            // Splitting on \n alone leaves \r at CRLF line ends, and Trim removes it.
            string line = lines[index].Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                // Inner spaces are collapsed, so [Room   1] and [Room 1] are the same section;
                // names also compare ignoring case.
                string name = string.Join(' ', line[1..^1].Split(' ', StringSplitOptions.RemoveEmptyEntries));
                if (sections.Exists(section => section.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                    throw new FormatException($"[{name}] appears twice (line {index + 1}).");
                sections.Add(new Section(name));
                continue;
            }
            int equals = line.IndexOf('=');
            // equals <= 0 rejects lines with no = and lines with an empty label such as "= 5"; a
            // label line before the first header also fails here.
            if (equals <= 0 || sections.Count == 0)
                throw new FormatException($"Line {index + 1} is neither a [Section] nor a Label = value line inside a section.");
            string label = line[..equals].Trim();
            // The value is the text after the first =, with any note removed and spaces trimmed,
            // so "Capacity = 20 # max" stores "20". An empty value is stored, but Text treats it
            // as unset.
            if (!sections[^1].Values.TryAdd(label, Note.Replace(line[(equals + 1)..], "").Trim()))
                throw new FormatException($"{label} appears twice in [{sections[^1].Name}].");
        }
        return sections;
    }

    /// <summary>
    /// Replaces only the value of one label, keeping its spacing and note; a missing label is added
    /// at the end of its section.
    /// </summary>
    internal static string SetValue(string text, string section, string label, string value)
    {
        // A value is accepted only if Sections would read it back unchanged. For example, "Red #
        // sky" would come back as "Red", so it throws instead of being saved.
        if (value.Any(char.IsControl) || Note.Replace(value, "").Trim() != value)
            throw new FormatException($"{label} cannot be saved: it holds a line break, a note marker or outer spaces.");
        var lines = text.Split('\n').ToList();
        // Split keeps each \r on its own line, so only an inserted line needs one added to match a
        // CRLF file.
        string carriageReturn = text.Contains("\r\n") ? "\r" : "";
        int last = -1;
        string current = "";
        for (int index = 0; index < lines.Count; index++)
        {
            string line = lines[index].Trim();
            if (line.StartsWith('[') && line.EndsWith(']')) { current = string.Join(' ', line[1..^1].Split(' ', StringSplitOptions.RemoveEmptyEntries)); continue; }
            if (!current.Equals(section, StringComparison.OrdinalIgnoreCase) || line.Length == 0 || line.StartsWith('#')) continue;
            last = index;
            int equals = lines[index].IndexOf('=');
            if (equals <= 0 || !lines[index][..equals].Trim().Equals(label, StringComparison.OrdinalIgnoreCase)) continue;
            var note = Note.Match(lines[index], equals + 1);
            // The note search starts after the =, so a # in the label is never taken for a note.
            // Without a note, end stops before any \r, which the suffix then keeps.
            int end = note.Success ? note.Index : lines[index].TrimEnd('\r').Length;
            // Example: "Topic   = Old # keep" with value "New" becomes "Topic   = New # keep";
            // with an empty value it becomes "Topic   = # keep".
            lines[index] = lines[index][..(equals + 1)] + (value.Length == 0 ? "" : " " + value) + lines[index][end..];
            return string.Join('\n', lines);
        }
        if (last < 0) throw new FormatException($"[{section}] is missing from the settings file.");
        // The new line goes right after the section's last label line, so it lands inside the
        // section even when notes or blank lines follow that line.
        lines.Insert(last + 1, $"{label} = {value}" + carriageReturn);
        return string.Join('\n', lines);
    }

    internal sealed class Section(string name)
    {
        /// <summary>
        /// Holds every label asked for through Text, including labels absent from the file, so
        /// CheckLabels can tell used labels from unknown ones.
        /// </summary>
        private readonly HashSet<string> read = new(StringComparer.OrdinalIgnoreCase);
        public string Name => name;
        public Dictionary<string, string> Values { get; } = new(StringComparer.OrdinalIgnoreCase);

        public string? Text(string label)
        {
            read.Add(label);
            // An empty value counts as unset, so "Topic =" takes the default, and a required label
            // with an empty value throws as if it were missing.
            return Values.TryGetValue(label, out string? value) && value.Length > 0 ? value : null;
        }

        /// <summary>
        /// NumberStyles.None accepts digits only, so "-1", "+5" and "1,000" throw. A number too
        /// large for int also throws, because TryParse fails on it.
        /// </summary>
        public int Number(string label, int fallback, int minimum, int maximum) =>
            Text(label) is not { } value ? fallback
            : int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int number) && number >= minimum && number <= maximum ? number
            : throw Bad(label, value, $"a whole number from {minimum} to {maximum}");

        /// <summary>
        /// A null fallback makes the label required. Otherwise the range is 0 to 65535, so "70000"
        /// throws and the cast cannot wrap.
        /// </summary>
        public ushort Port(string label, ushort? fallback) => Text(label) is null && fallback is null
            ? throw new FormatException($"[{name}] needs a {label}.")
            : (ushort)Number(label, fallback ?? 0, 0, ushort.MaxValue);

        public bool Flag(string label, bool fallback) => Text(label)?.ToLowerInvariant() switch
        {
            null => fallback,
            "1" or "yes" or "true" or "on" => true,
            "0" or "no" or "false" or "off" => false,
            var value => throw Bad(label, value, "1 or 0")
        };

        /// <summary>
        /// Only enum names match, ignoring case. A number such as "2" throws, although Enum.Parse
        /// on its own would accept it.
        /// </summary>
        public T Choice<T>(string label, T fallback) where T : struct, Enum =>
            Text(label) is not { } value ? fallback
            : Enum.GetNames<T>().FirstOrDefault(item => item.Equals(value, StringComparison.OrdinalIgnoreCase)) is { } known ? Enum.Parse<T>(known)
            : throw Bad(label, value, string.Join(", ", Enum.GetNames<T>()));

        /// <summary>
        /// Example: "a, ,b," gives ["a", "b"], while an unset or empty label gives null.
        /// </summary>
        public string[]? List(string label) => Text(label)?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        public void CheckLabels()
        {
            foreach (string label in Values.Keys)
                if (!read.Contains(label)) throw new FormatException($"[{name}] has no setting called {label}.");
        }

        private FormatException Bad(string label, string value, string expected) =>
            new($"[{name}] {label} = {value} is not valid. Use {expected}.");
    }
}
