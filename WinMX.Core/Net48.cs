#if NETFRAMEWORK
// What the Polyfill package lacks for the net48 build of WinMX.Core.

namespace System.Threading
{
    /// <summary>net48 stand-in for .NET 6's PeriodicTimer: each wait lasts one period.</summary>
    internal sealed class PeriodicTimer(TimeSpan period) : IDisposable
    {
        private readonly CancellationTokenSource disposed = new();

        /// <summary>True after one period; false once the timer is disposed.</summary>
        public async Task<bool> WaitForNextTickAsync(CancellationToken token = default)
        {
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(token, disposed.Token);
            try { await Task.Delay(period, wait.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { return false; }
            return true;
        }

        public void Dispose() => disposed.Cancel();
    }
}

namespace WinMX.Core
{
    internal static class Net48
    {
        extension(Environment)
        {
            /// <summary>Milliseconds since an arbitrary start, from the high-resolution clock.</summary>
            public static long TickCount64 =>
                System.Diagnostics.Stopwatch.GetTimestamp() / (System.Diagnostics.Stopwatch.Frequency / 1000);
        }

        extension(System.Net.IPAddress address)
        {
            public bool TryWriteBytes(Span<byte> destination, out int bytesWritten)
            {
                var bytes = address.GetAddressBytes();
                bytesWritten = bytes.Length <= destination.Length ? bytes.Length : 0;
                return bytes.AsSpan().TryCopyTo(destination);
            }
        }

        extension(Task task)
        {
            public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
        }

        extension(System.Text.RegularExpressions.RegexOptions)
        {
            /// <summary>net48 has only the backtracking engine.</summary>
            public static System.Text.RegularExpressions.RegexOptions NonBacktracking => System.Text.RegularExpressions.RegexOptions.None;
        }

        extension(Volatile)
        {
            public static int Read(in int location) { int value = location; Thread.MemoryBarrier(); return value; }
            public static T Read<T>(in T location) where T : class? { T value = location; Thread.MemoryBarrier(); return value; }
        }

        public static string Replace(this string text, string oldValue, string newValue, StringComparison comparison)
        {
            var result = new System.Text.StringBuilder();
            int start = 0;
            for (int found; (found = text.IndexOf(oldValue, start, comparison)) >= 0; start = found + oldValue.Length)
                result.Append(text, start, found - start).Append(newValue);
            return result.Append(text, start, text.Length - start).ToString();
        }

        /// <summary>Cancelling stops the listener, which ends the pending accept.</summary>
        public static async Task<System.Net.Sockets.TcpClient> AcceptTcpClientAsync(this System.Net.Sockets.TcpListener listener, CancellationToken token)
        {
            using var registration = token.Register(listener.Stop);
            try { return await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
            catch (Exception) when (token.IsCancellationRequested) { throw new OperationCanceledException(token); }
        }
    }
}
#endif
