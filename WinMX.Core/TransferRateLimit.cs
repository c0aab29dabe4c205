using System.Diagnostics;

namespace WinMX.Core;

/// <summary>
/// Paces transfers to BytesPerSecond (0 or less means unlimited). The value may change while a
/// transfer runs; every byte waited for is spread over time from the moment the link was last idle.
/// </summary>
public sealed class TransferRateLimit
{
    private readonly object gate = new();
    private int bytesPerSecond;
    private long nextFree = Stopwatch.GetTimestamp();

    public int BytesPerSecond
    {
        get => Volatile.Read(ref bytesPerSecond);
        set => Volatile.Write(ref bytesPerSecond, value);
    }

    /// <summary>
    /// A limited transfer reads at most a tenth of a second's bytes at once, so the pacing stays
    /// smooth; 10000 B/s with a 65536-byte buffer gives 1000.
    /// </summary>
    public int ChunkSize(int bufferLength) =>
        BytesPerSecond is > 0 and var rate ? Math.Clamp(rate / 10, 1, bufferLength) : bufferLength;

    /// <summary>Waits until the given bytes fit the rate after everything already sent.</summary>
    public Task WaitAsync(int bytes, CancellationToken token)
    {
        var rate = BytesPerSecond;
        if (rate <= 0 || bytes <= 0) return Task.CompletedTask;
        long wait;
        lock (gate)
        {
            var now = Stopwatch.GetTimestamp();
            // Idle time earns no credit: a burst after a pause is paced like any other.
            if (nextFree < now) nextFree = now;
            nextFree += (long)((double)bytes * Stopwatch.Frequency / rate);
            wait = nextFree - now;
        }
        return Task.Delay(TimeSpan.FromSeconds((double)wait / Stopwatch.Frequency), token);
    }
}
