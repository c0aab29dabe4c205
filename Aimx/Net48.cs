#if NETFRAMEWORK
// What the .NET Framework 4.8 build of the window lacks and the Polyfill package does not add.
global using System.Net.Http;
global using System.Windows.Forms;
using System.Runtime.CompilerServices;

/// <summary>
/// Stands in for the generated WinForms start-up settings of newer .NET.
/// </summary>
internal static class ApplicationConfiguration
{
    internal static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

internal static class Net48Controls
{
    private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

    /// <summary>
    /// Keeps the placeholder text with the box; .NET Framework text boxes have no placeholder to show it.
    /// </summary>
    extension(TextBox box)
    {
        internal string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var text) ? text : "";
            set { Placeholders.Remove(box); Placeholders.Add(box, value); }
        }
    }
}

internal static class Net48Runtime
{
    extension(Volatile)
    {
        /// <summary>
        /// The read-only reference form newer .NET has; the fence gives the read acquire order.
        /// </summary>
        internal static T Read<T>(ref readonly T location) where T : class?
        {
            var value = location;
            Interlocked.MemoryBarrier();
            return value;
        }
    }

    extension(nint)
    {
        internal static nint Zero => IntPtr.Zero;
    }

    // The console bot's files (Program, SelfTest) need these too.
    internal static async Task<System.Net.Sockets.TcpClient> AcceptTcpClientAsync(this System.Net.Sockets.TcpListener listener, CancellationToken token)
    {
        using (token.Register(listener.Stop))
        {
            try { return await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
            catch (Exception error) when (token.IsCancellationRequested && error is ObjectDisposedException or System.Net.Sockets.SocketException or InvalidOperationException)
            { throw new OperationCanceledException(token); }
        }
    }

    internal static string Replace(this string text, string oldValue, string? newValue, StringComparison comparison)
    {
        var result = new System.Text.StringBuilder();
        int start = 0;
        for (int found; (found = text.IndexOf(oldValue, start, comparison)) >= 0; start = found + oldValue.Length)
            result.Append(text, start, found - start).Append(newValue);
        return result.Append(text, start, text.Length - start).ToString();
    }

    internal static IEnumerable<TResult> Select<TResult>(this System.Text.RegularExpressions.MatchCollection matches, Func<System.Text.RegularExpressions.Match, TResult> selector) =>
        matches.Cast<System.Text.RegularExpressions.Match>().Select(selector);
}

namespace System.Runtime.CompilerServices
{
    /// <summary>Array ranges (array[a..b]) compile to this on newer .NET.</summary>
    internal static class RuntimeHelpers
    {
        internal static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            return array.AsSpan(offset, length).ToArray();
        }
    }
}

namespace System.IO.Enumeration
{
    internal static class FileSystemName
    {
        /// <summary>'*' matches any run of characters and '?' any one character.</summary>
        internal static bool MatchesSimpleExpression(ReadOnlySpan<char> expression, ReadOnlySpan<char> name, bool ignoreCase = true)
        {
            if (expression.Length == 0) return name.Length == 0;
            if (expression[0] == '*')
            {
                for (int skip = 0; skip <= name.Length; skip++)
                    if (MatchesSimpleExpression(expression[1..], name[skip..], ignoreCase)) return true;
                return false;
            }
            return name.Length > 0 && (expression[0] == '?' || (ignoreCase ? char.ToUpperInvariant(expression[0]) == char.ToUpperInvariant(name[0]) : expression[0] == name[0]))
                && MatchesSimpleExpression(expression[1..], name[1..], ignoreCase);
        }
    }
}
#endif
