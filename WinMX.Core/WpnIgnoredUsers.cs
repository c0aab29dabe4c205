/*
 * Set builds a new set and swaps it in whole, so Contains, reading it through Volatile, sees
 * either the old or the new list, never one being filled; both normalize names the same way.
 */
namespace WinMX.Core;

/// <summary>
/// Stores local ignore-list names for case-insensitive lookup during packet filtering.
/// </summary>
public sealed class WpnIgnoredUsers
{
    public const int Maximum = 512;
    private HashSet<string> names = new(
        StringComparer.OrdinalIgnoreCase);

    public static string Normalize(string? name) =>
        string.IsNullOrEmpty(name) ? "" : ChatColours.PlainText(name).Trim();

    public void Set(IEnumerable<string> users)
    {
        // Kept names are 1 to 100 characters after normalizing and unique without regard to case;
        // only the first 512 are kept.
        var normalized = users.Select(Normalize).Where(name =>
            name.Length is > 0 and <= 100)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(Maximum);
        Volatile.Write(ref names, new(normalized, StringComparer.OrdinalIgnoreCase));
    }

    public bool Contains(string name) =>
        Volatile.Read(ref names).Contains(Normalize(name));
}
