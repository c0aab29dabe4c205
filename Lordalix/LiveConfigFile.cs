/*
 * Carries out the room-level /save, /load and /reload commands against one settings file. ForRoom
 * binds a room to its section name. Each call then takes the shared lock and compares the file on
 * disk with known, the text this instance last wrote or applied, before saving, loading or doing
 * both. Save patches live values into the text and replaces the file, and Load parses the whole
 * file and pushes one room's values into the running room.
 */
using WinMX.Core;

/// <summary>
/// Serves /save, /load and /reload for every room of one settings file. One instance per file:
/// the text last read or written is shared, so one room's save is not taken for an outside edit.
/// </summary>
internal sealed class LiveConfigFile(string path, string original, Configuration configuration,
    Func<AccountConfig[]?, bool, RoomAccount[]> accounts, RoomListing listing, bool remote)
{
    private readonly object sync = new();
    /// <summary>
    /// Room section names in file order. ForRoom indexes this array by the room's position in
    /// configuration.Rooms, and it matches the room by reference rather than by value.
    /// </summary>
    private readonly string[] sections = ConfigFile.Parse(original).RoomSections;
    private string known = original;

    public Func<HostedRoom, string, string> ForRoom(RoomConfig room)
    {
        string section = sections[Array.FindIndex(configuration.Rooms, item => ReferenceEquals(item, room))];
        return (hosted, command) =>
        {
            // One lock per file serializes commands from every room, so comparing disk with known
            // and the write that follows cannot interleave with another room's save.
            lock (sync)
            {
                try
                {
                    string disk = File.ReadAllText(path);
                    if (command == "/save")
                        return disk != known ? "The config file changed outside LORDALIX. Use /load or /reload." : Save(hosted, section, disk);
                    // A reload keeps live changes only while nobody edited the file; outside edits win.
                    if (command == "/reload" && disk == known && Save(hosted, section, disk) is var saved && saved != "Room settings saved.")
                        return saved;
                    // The file is read again because the /reload save above may have just replaced
                    // it. Any command other than /save and /reload is handled as /load.
                    return Load(hosted, section, File.ReadAllText(path), command == "/reload" ? "Room settings reloaded." : "Room settings loaded.");
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    return "Could not read config: " + exception.Message;
                }
            }
        };
    }

    private string Save(HostedRoom room, string section, string text)
    {
        try
        {
            var (topic, welcome, capacity, password) = room.SettingsForSaving;
            text = ConfigFile.SetValue(text, section, "Topic", topic);
            text = ConfigFile.SetValue(text, section, "Motto", welcome);
            text = ConfigFile.SetValue(text, section, "Capacity", capacity.ToString());
            text = ConfigFile.SetValue(text, section, "Room password", password ?? "");
            text = ConfigFile.SetValue(text, section, "Require password", password is null ? "0" : "1");
            // Without a peer cache in remote mode nothing can be listed, so the saved choice stays.
            if (remote && configuration.PeerCache is not null)
                text = ConfigFile.SetValue(text, section, "Show in WinMX Peer Network", listing.IsListed(room) ? "1" : "0");
            // Sections runs again for each login because every SetValue changes the text. Login
            // matching is case-sensitive, and a login with no matching section is skipped.
            foreach (var (login, key) in room.ChangedLogins)
            {
                // Accounts whose key comes from an environment variable are never written.
                var account = ConfigFile.Sections(text).Find(item => item.Name.StartsWith(section + " Account ", StringComparison.OrdinalIgnoreCase)
                    && item.Values.GetValueOrDefault("Login") == login && string.IsNullOrEmpty(item.Values.GetValueOrDefault("Key environment")));
                if (account is not null) text = ConfigFile.SetValue(text, account.Name, "Password", key);
            }
            // The file is replaced whole through a temporary file. Any FormatException from the
            // steps above returns before anything is written.
            File.WriteAllText(path + ".tmp", text);
            File.Move(path + ".tmp", path, overwrite: true);
            known = text;
            return "Room settings saved.";
        }
        catch (Exception exception) when (exception is FormatException or IOException or UnauthorizedAccessException)
        {
            return "Could not save config: " + exception.Message;
        }
    }

    private string Load(HostedRoom room, string section, string text, string done)
    {
        try
        {
            // The whole file must parse, not only this room's section. The room is then found by
            // section name, so a reordered file still finds it.
            var (loaded, names) = ConfigFile.Parse(text);
            int index = Array.FindIndex(names, name => name.Equals(section, StringComparison.OrdinalIgnoreCase));
            if (index < 0) throw new FormatException($"[{section}] is missing.");
            var settings = loaded.Rooms[index];
            room.ApplyLiveSettings(new LiveRoomSettings(settings.Topic ?? settings.Name, settings.Motto ?? "", settings.Capacity,
                settings.RequirePassword != 0 ? settings.Password! : null!, settings.VisibilityAccess, settings.RedirectAccess,
                settings.DisabledCommands ?? [], settings.BlockWords ? settings.BlockedWords ?? [] : [],
                accounts(settings.Accounts, remote), settings.LogChat, settings.ConnectionsPerIp));
            // known changes only after a successful apply. After a failed /load of an edited file,
            // disk still differs from known, so /save keeps refusing.
            known = text;
            // SetVisibility is called only when the file lists the room or it is listed now, so a
            // room that stays unlisted adds nothing to the reply.
            return done + (settings.Listed || listing.IsListed(room) ? " " + listing.SetVisibility(room, settings.Listed) : "");
        }
        catch (Exception exception) when (exception is FormatException or ArgumentException)
        {
            return "Could not apply config: " + exception.Message;
        }
    }
}
