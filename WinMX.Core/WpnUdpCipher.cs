/*
 * Scrambles and unscrambles UDP packets in place. Encrypt runs a keyed substitution around the
 * packet 17 times. Each step replaces one byte through Forward and XORs it with a Mix entry,
 * picked by that step's Mask byte combined with the byte just before it. Because of this chaining,
 * every byte depends on the bytes processed before it. Decrypt repeats the same steps in the
 * opposite order and undoes each one with Reverse.
 */
namespace WinMX.Core;

internal static class WpnUdpCipher
{
    static readonly byte[] Mask = Convert.FromHexString(
        "A2FC90FB4647EE980A417A3C3562CA05F9030F4095761BB2AC5EC6B3" +
        "F1090881ABEA944A84938B154DDE561F3B33D200E4C2FA7C49CC5DF" +
        "33DE32AA302EC570DBA99DBA8077D6A261C91E56539BFA71227C388D" +
        "3AA96048F87BBC801D4B75CD07F513144E6F5221E5F678DA99ED56B" +
        "AD253472773EEFB00BF22F2345AF1A48B175837B1871FDD6D1689CFE" +
        "66DF74A0E2CE6C360C504F64ED58F41753F873DA1685614ECB2D37D9" +
        "70C4A4D86E97E0322E8AF7F6E1246D1369793FB65921F0E9B9C11138" +
        "785A1443102086DC2B06CDB44C42CFBD543A8CE8C7A51D7E5BA6529F" +
        "FF300ED7B82C9B89B5C94B28639A6FAEBCBEC080295560EB19C582DD" +
        "8EA19DE792");

    static readonly byte[] Mix = Convert.FromHexString(
        "D957CA2DF8D31AA82CD4F96F1E8B3707C163D24540CF326D64813A9B" +
        "E3A3CD7E5BB04FC927F619A4EA3F6B58557D7B0EE152467C95F4152B" +
        "82B9AE5FF2B34EDB5100656C545C1B35600212BAAB0603D1FBF0A736" +
        "8D4B9771B5384D9E1C93CC8F77870C6198905AE583232EBEE49A843D" +
        "0BE0B7FEED39B8D643DD29799248A526A667C6F3700D698EE7A2C3AF" +
        "806A04768CC2DC421F47C774A999621D4C0A417FC8D75D251859BD3C" +
        "DE85AC89A0F1D8111016145E05D5FD75BC2F96E80FDF01A1F7D03488" +
        "CEC0FC8A6608E6E9B2F591AA28B19F207321172AEBDA946E4A56C5B6" +
        "30227A2453C409FA86783E3B339CEC4972AD44EFB4CBE250136831BF" +
        "BB9DFFEE");

    static readonly byte[] Reverse = Convert.FromHexString(
        "5B9CE92B15ABDB4F43CE29C290825788531EC440E8EE1AAE26F264A7" +
        "FDEA2D1D8A27D8869E84F880C910C7770755BE0CC8429A3D9641C53E2E" +
        "D289EB7C232C4E5FD0094D1BA3B034C0700ACC2F71FBCBAA91951F8C" +
        "49C1CA00925CDE94287BB90519BC9F7475D3BD83FCE763B3B5BA5935" +
        "73F9782AC6EFA16D7230FA6E1318F43F8D06E1167617AFD699F7F18E" +
        "32E3D53A08CD66B7870DBFA868587FC3124C546962F5D71C6581E60F" +
        "D1B102E56FB414F02151383798EC0B5D5AE2F33CFF45039756CF8B46" +
        "52E4A2AC366CA479BB31B27A7DD9FEED33607ED46101F6DA20930EDF" +
        "24508F9B6B4704DD9DE0224A44393BA5A648A0B64B5E8567A96A11AD" +
        "DCB825");

    static readonly byte[] Forward = Invert(Reverse);

    /// <summary>
    /// Builds the inverse table: if values[i] is v, then inverted[v] is i, so Forward undoes what
    /// Reverse maps.
    /// </summary>
    static byte[] Invert(byte[] values)
    {
        var inverted = new byte[256];
        for (var index = 0; index < values.Length; index++)
            inverted[values[index]] = (byte)index;
        return inverted;
    }

    internal static void Encrypt(Span<byte> packet)
    {
        // Offsets run from 1 to 17 × length − 1 and wrap around the packet; with 10 bytes, offset
        // 12 updates byte 2 using byte 1 as feedback.
        for (var offset = 1; offset < packet.Length * 17; offset++)
        {
            var target = offset % packet.Length;
            var feedback = packet[(offset - 1) % packet.Length];
            packet[target] = (byte)(Forward[packet[target]] ^
                Mix[Mask[(offset - 1) & 0xFF] ^ feedback]);
        }
    }

    internal static void Decrypt(Span<byte> packet)
    {
        // Packets of five bytes or fewer are left as they are.
        if (packet.Length <= 5) return;
        // Going backward keeps each step's feedback byte in the state Encrypt saw, because the
        // preceding position is restored only after the current one.
        for (var offset = packet.Length * 17 - 1; offset >= 1; offset--)
        {
            var target = offset % packet.Length;
            var feedback = packet[(offset - 1) % packet.Length];
            // XORing with the same Mix value gives back the Forward output, and Reverse then
            // restores the original byte.
            packet[target] = Reverse[Mix[Mask[(offset - 1) & 0xFF] ^ feedback] ^ packet[target]];
        }
    }
}
