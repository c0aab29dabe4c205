/*
 * Runs a two-step UDP handshake. A 15-byte hello from an IPv4 peer opens a pending challenge, and
 * a 17-byte echo of its keys turns that challenge into an admission keyed by address. Both maps
 * share one lock and are pruned against the caller's clock on each Receive, and TakeAdmission
 * claims an admission once.
 */
using System.Net;
using System.Security.Cryptography;

namespace WinMX.Core;

internal sealed class WpnIncomingPrimaryUdp
{
    private readonly object gate = new();
    private readonly Dictionary<IPEndPoint, Challenge> challenges = [];
    private readonly Dictionary<IPAddress, Admission> admissions = [];

    internal byte[]? Receive(IPEndPoint endpoint, ReadOnlySpan<byte> packet, long now)
    {
        if ((packet.Length is not 15 and not 17) || endpoint.Address.GetAddressBytes().Length != 4) return null;
        lock (gate)
        {
            foreach (var expired in challenges.Where(pair => pair.Value.ExpiresAt <= now).ToArray()) challenges.Remove(expired.Key);
            foreach (var expired in admissions.Where(pair => pair.Value.ExpiresAt <= now).ToArray()) admissions.Remove(expired.Key);
            if (packet.Length >= 5 && packet[4] == 65 && packet.Length == 15)
            {
                // A repeat hello from a pending endpoint, or a hello that would be the 65th
                // pending one, gets no reply.
                if (challenges.ContainsKey(endpoint) || challenges.Count >= 64) return null;
                byte[] keys = [.. packet.Slice(5, 6), .. WpnPrimaryUdp.CreateLegacyKey()];
                challenges.Add(endpoint, new Challenge(keys, now + 5000));
                return Reply(66, keys, 17);
            }

            // A wrong echo is dropped, but the challenge stays until it expires.
            if (packet[4] != 67 || packet.Length != 17 || !challenges.TryGetValue(endpoint, out var challenge) ||
                !packet.Slice(5).SequenceEqual(challenge.Keys)) return null;
            challenges.Remove(endpoint);
            // At 64 admissions, only an address that is already admitted can be refreshed.
            if (admissions.Count >= 64 && !admissions.ContainsKey(endpoint.Address)) return null;
            admissions[endpoint.Address] = new Admission(endpoint, now + 8000);
            return Reply(68, challenge.Keys, 145);
        }
    }

    internal IPEndPoint? TakeAdmission(IPAddress address, long now)
    {
        // The admission is removed even when it has expired, so each one can be claimed at most
        // once.
        lock (gate) return admissions.Remove(address, out var admission) && admission.ExpiresAt > now ? admission.Endpoint : null;
    }

    private static byte[] Reply(byte type, byte[] keys, int length)
    {
        var reply = new byte[length];
        // The reply holds four random bytes, then the type, then the keys from offset 5, with zero
        // padding up to the length.
        RandomNumberGenerator.Fill(reply.AsSpan(0, 4));
        reply[4] = type;
        keys.CopyTo(reply, 5);
        return reply;
    }

    private sealed record Challenge(byte[] Keys, long ExpiresAt);
    private sealed record Admission(IPEndPoint Endpoint, long ExpiresAt);
}
