/*
 * Tracks which hosted rooms are publicly listed, up to a limit, and pushes that selection to the
 * attached primary connection. One lock guards every field, so visibility changes, attach and
 * detach are applied in some single order. Attach replays the stored selection, so rooms chosen
 * before connecting still get listed.
 */
using System.Net.Sockets;
using System.Text.Json;
using WinMX.Core;
internal record CacheConfig(string Host, ushort Port = 7940, ushort TcpPort = 6699, ushort UdpPort = 6257,
    int MaxPeers = 9, int PublicRoomLimit = 1);
internal record AccountConfig(string Login, RoomAccess Role, string? Password = null,
    string? KeyEnvironment = null, bool Bot = false);
internal sealed class RoomListing
{
    private readonly bool available;
    private readonly object sync = new();
    private readonly List<HostedRoom> selected = [];
    private int limit;
    private WpnPrimaryConnection? active;

    public RoomListing(bool available, int limit = 1)
    {
        this.available = available;
        this.limit = limit;
    }

    internal bool HasRoom { get { lock (sync) return selected.Count != 0; } }
    internal bool IsListed(HostedRoom room) { lock (sync) return selected.Contains(room); }

    internal string SetVisibility(HostedRoom room, bool visible)
    {
        lock (sync)
        {
            // While unavailable, every request is refused, hiding included.
            if (!available) return "Channel listing is unavailable in this configuration.";
            if (visible && !selected.Contains(room))
            {
                // With the default limit of 1, a second room is refused until the first is hidden.
                if (selected.Count >= limit) return "Public room limit reached. Hide a room or increase the limit.";
                selected.Add(room);
            }
            else if (!visible) selected.Remove(room);
            // Forwarded even when nothing changed, such as hiding an unlisted room.
            active?.SetListedRooms(selected);
            return visible ? active is null
                ? "Listing requested. Waiting for the Primary connection."
                : "Room listing enabled."
                : "Room listing disabled. Saved addresses still work.";
        }
    }
    internal void Attach(WpnPrimaryConnection primary)
    {
        lock (sync)
        {
            active = primary;
            active.SetListedRooms(selected);
        }
    }
    /// <summary>
    /// The selection is kept, so the next Attach restores it.
    /// </summary>
    internal void Detach() { lock (sync) active = null; }
}
