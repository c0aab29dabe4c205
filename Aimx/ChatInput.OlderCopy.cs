/*
 * Keeps a case-insensitive set of room user names from room frames, and turns chat frames into a
 * sender and text pair. Observe has to see the roster frames before Read can name a relayed
 * speaker, because Read returns nothing for relayed speakers it cannot find in that set. A type
 * 201 frame falls back to its own stripped speaker name.
 */
using WinMX.Core;

namespace Aimx;

internal sealed class ChatInput
{
    /// <summary>
    /// The previous user is always dropped first. Type 115 removes the current user, and types 110
    /// to 114, 116 and 117 add it, so a rename frame carrying both users swaps the entry.
    /// </summary>
    internal void Observe(RoomMessage frame)
    {
        if (frame.PreviousUser is { } old)
            _ = roster.Remove(old.Name);
        if (frame.User is not { } user)
            return;
        if (frame.Type == 115)
            _ = roster.Remove(user.Name);
        else if (frame.Type is >= 110 and <= 114 or 116 or 117)
            _ = roster.Add(user.Name);
    }

    internal (string Sender, string Text)? Read(RoomMessage frame)
    {
        if (frame is { Type: 201, Speaker: { } speaker }
            && frame.Text.Length >= speaker.Length + 2)
        {
            // The message begins after the speaker name plus two more characters, and the length
            // check above keeps that slice in range.
            return (Resolve(Plain(speaker)) ?? Plain(speaker), Plain(frame.Text[(speaker.Length + 2)..]).Trim());
        }
        if (frame.Type is not (210 or 211))
            return null;
        // A server-relayed line keeps its colour markup inside the speaker's brackets, so both the
        // token and the name the group resolution compares have to be stripped before either is
        // compared or the room order replied to.
        var plain = Plain(frame.Text).TrimStart();
        if (!plain.StartsWith('<'))
            return null;
        var close = plain.IndexOf('>');
        // A bracket closing at index 1 holds no name and is rejected, as is a line with nothing
        // after '>'. For example, "<a>hi" passes with close 2.
        if (close < 2 || close + 1 >= plain.Length)
            return null;
        var speakerName = plain[1..close].Trim();
        var sender = Resolve(speakerName);
        return sender is null ? null : (sender, plain[(close + 1)..].Trim());
    }

    private string? Resolve(string name)
    {
        if (roster.TryGetValue(name, out var exact))
            return exact;
        // When no exact name matches, colour-stripped screen names are compared instead. Two or
        // more matches count as ambiguous and give null, just like no match.
        using var matches = roster.Where(user => ChatUsername.ScreenName(Plain(user)).Equals(name, StringComparison.OrdinalIgnoreCase)).GetEnumerator();
        if (!matches.MoveNext())
            return null;
        var first = matches.Current;
        return matches.MoveNext() ? null : first;
    }

    private static string Plain(string text) => string.Concat(ChatColours.Parse(text).Select(run => run.Text));

    private readonly HashSet<string> roster = new(StringComparer.OrdinalIgnoreCase);
}
