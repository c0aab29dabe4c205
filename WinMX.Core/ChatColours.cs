using System.Text;

namespace WinMX.Core;

/// <summary>
/// A run of text in one colour. Colour is 0xRRGGBB, or null for the default colour.
/// </summary>
public sealed record ChatColourRun(string Text, int? Colour);

/// <summary>
/// Colour codes come in two forms: the markup "#cN#" that people type and rooms store, and the
/// wire form '\u0003' followed by (char)N. N is 1–255; anything else stays literal text. The code
/// N picks a colour by its bits, RRRGGGBB: 224 is pure red, 28 pure green, 3 pure blue.
/// </summary>
public static class ChatColours
{
    /// <summary>
    /// The text without any colour codes.
    /// </summary>
    public static string PlainText(string text) => string.Concat(Parse(text).Select(run => run.Text));

    /// <summary>
    /// Turns each "#cN#" into its wire code. Wire codes already present are kept, so a second call
    /// changes nothing.
    /// </summary>
    public static string ToWire(string text)
    {
        var wire = new StringBuilder(text.Length);
        for (int index = 0; index < text.Length;)
        {
            if (text[index] == '\u0003' && index + 1 < text.Length)
            {
                wire.Append(text, index, 2);
                index += 2;
            }
            else if (TryMarkup(text, index, out int code, out int length))
            {
                wire.Append('\u0003').Append((char)code);
                index += length;
            }
            else wire.Append(text[index++]);
        }
        return wire.ToString();
    }

    /// <summary>
    /// Splits the text at every colour code, in either form. Text before the first code takes
    /// defaultColour; empty runs are left out and runs are never merged.
    /// </summary>
    public static IReadOnlyList<ChatColourRun> Parse(string text, int? defaultColour = null)
    {
        var runs = new List<ChatColourRun>();
        var current = new StringBuilder();
        int? colour = defaultColour;
        for (int index = 0; index < text.Length;)
        {
            int code, length;
            if (text[index] == '\u0003' && index + 1 == text.Length) { index++; continue; }
            if (text[index] == '\u0003' && text[index + 1] is >= '\u0001' and <= '\u00FF') { code = text[index + 1]; length = 2; }
            else if (!TryMarkup(text, index, out code, out length)) { current.Append(text[index++]); continue; }
            if (current.Length > 0) runs.Add(new(current.ToString(), colour));
            current.Clear();
            colour = Rgb(code);
            index += length;
        }
        if (current.Length > 0) runs.Add(new(current.ToString(), colour));
        return runs;
    }

    private static int Rgb(int code) =>
        ((code >> 5) & 7) * 255 / 7 << 16 | ((code >> 2) & 7) * 255 / 7 << 8 | (code & 3) * 85;

    /// <summary>
    /// "#c" or "#C", one to three digits for 1–255, then '#'.
    /// </summary>
    private static bool TryMarkup(string text, int index, out int code, out int length)
    {
        code = 0;
        length = 0;
        if (index + 3 >= text.Length || text[index] != '#' || text[index + 1] is not ('c' or 'C')) return false;
        int end = index + 2;
        while (end < text.Length && end - index < 5 && text[end] is >= '0' and <= '9') code = code * 10 + text[end++] - '0';
        if (end == index + 2 || end >= text.Length || text[end] != '#' || code is < 1 or > 255) return false;
        length = end + 1 - index;
        return true;
    }
}
