/*
 * Holds one file's listing; WirePath joins its folder and name with exactly one backslash.
 */
namespace WinMX.Core;

internal sealed record WpnShareEntry(string Folder, string Name, string Hash, uint Size, string? LocalPath = null)
{
    internal string WirePath => Folder.TrimEnd('\\') + "\\" + Name;
}
