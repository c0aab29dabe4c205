using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace WinMX.Core;

/// <summary>
/// A user on the peer network: the name, and the IPv4 address (u32 of the network-order bytes)
/// and UDP port of the primary the user is signed in to.
/// </summary>
public sealed record WpnRecipient(string Name, uint PrimaryAddress, ushort PrimaryPort)
{
    /// <summary>The wire handle of the primary: 8 hex digits of the address, then 4 of the port.</summary>
    public string Handle => FormattableString.Invariant($"{PrimaryAddress:X8}{PrimaryPort:X4}");

    /// <summary>
    /// Builds a recipient from a name and a handle. Builders write the handle first, so readers
    /// pass the second wire string as the name and the first as the handle.
    /// </summary>
    public static bool TryParse(string name, string handle, [NotNullWhen(true)] out WpnRecipient? recipient)
    {
        recipient = null;
        if (string.IsNullOrEmpty(name) || handle.Length != 12 ||
            !uint.TryParse(handle[..8], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var address) ||
            !ushort.TryParse(handle[8..], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var port))
            return false;
        recipient = new(name, address, port);
        return true;
    }
}

/// <summary>
/// A whois, browse or search reply. Type is the reply frame type; for a file (7100) Text is the
/// wire path, Number the size and FileHash the 40-digit identifier.
/// </summary>
public sealed record WpnLookup(WpnRecipient Recipient, ushort Type, string Text, uint Number = 0, string? FileHash = null);

/// <summary>
/// A received private message. MessageId and WireHandle are echoed in the acknowledgement; a
/// message that came over UDP has neither.
/// </summary>
public sealed record WpnPrivateMessage(WpnRecipient Sender, string Text, byte[] MessageId, string WireHandle);

/// <summary>A local file offered for sharing.</summary>
public sealed record SharedFile(string Path, long Size);
