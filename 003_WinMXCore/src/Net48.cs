#if NETFRAMEWORK
// What the Polyfill package lacks for the net48 build of WinMX.Core.
global using Polyfills;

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

        extension(System.Net.Sockets.TcpListener listener)
        {
            /// <summary>Cancelling stops the listener, which ends the pending accept.</summary>
            public async Task<System.Net.Sockets.TcpClient> AcceptTcpClientAsync(CancellationToken token)
            {
                using (token.Register(listener.Stop))
                    return await listener.AcceptTcpClientAsync().ConfigureAwait(false);
            }
        }
    }
}
#endif
