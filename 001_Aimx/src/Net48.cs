#if NETFRAMEWORK
// What the .NET Framework 4.8 build of the window lacks and the Polyfill package does not add.
global using System.Drawing;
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
}
#endif
