using System.Net;

namespace WinMX.Core;

/// <summary>
/// Admission rate limit for joins still in handshake: 6 pending and 16 attempts per 10 s window
/// for one address, 48 pending in all. Refused attempts are not counted.
/// </summary>
public sealed class RoomJoinGuard
{
    private const int PendingPerAddress = 6, AttemptsPerWindow = 16, PendingTotal = 48;
    private const long Window = 10_000;
    private readonly Dictionary<IPAddress, Entry> entries = [];
    private int pending;

    /// <summary>Returns a reservation to dispose when the join ends, or null when refused.</summary>
    public IDisposable? TryEnter(IPAddress address, long now = 0)
    {
        lock (entries)
        {
            // Idle addresses whose window has passed are forgotten.
            foreach (var idle in entries.Where(pair => pair.Value.Pending == 0 && now - pair.Value.WindowStart >= Window).Select(pair => pair.Key).ToArray())
                entries.Remove(idle);
            if (!entries.TryGetValue(address, out var entry)) entries[address] = entry = new Entry { WindowStart = now };
            if (now - entry.WindowStart >= Window) { entry.WindowStart = now; entry.Attempts = 0; }
            if (entry.Pending >= PendingPerAddress || entry.Attempts >= AttemptsPerWindow || pending >= PendingTotal) return null;
            entry.Pending++;
            entry.Attempts++;
            pending++;
            return new Reservation(this, entry);
        }
    }

    private sealed class Entry
    {
        public long WindowStart;
        public int Attempts, Pending;
    }

    private sealed class Reservation(RoomJoinGuard guard, Entry entry) : IDisposable
    {
        private int released;

        /// <summary>Only the first call releases the slot.</summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref released, 1) != 0) return;
            lock (guard.entries)
            {
                entry.Pending--;
                guard.pending--;
            }
        }
    }
}
