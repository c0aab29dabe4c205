using System.Text.Json;
using System.Text.RegularExpressions;
using SyleVio.Updates;

namespace Aimx;

/// <summary>
/// Interface languages from the online catalog. Packs and the chosen language are saved in the
/// directory, so a new instance restores the last choice. English is built in and always first.
/// </summary>
internal sealed class Languages(string directory, Uri? site = null)
{
    internal sealed record Choice(string Id, string Name, string? Group);
    private static readonly Choice English = new("en", "English", null);
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };
    private readonly Uri site = site ?? StartupUpdate.Site;
    private Dictionary<string, string> texts = new();
    internal IReadOnlyList<Choice> Choices { get; private set; } = [English];
    internal string Current { get; private set; } = "en";

    internal void Restore()
    {
        var saved = Path.Combine(directory, "selected.txt");
        var id = File.Exists(saved) ? File.ReadAllText(saved).Trim() : "en";
        var pack = Path.Combine(directory, id + ".json");
        // A selection whose pack is missing or unreadable falls back to English.
        try { if (id != "en" && IsId(id) && File.Exists(pack)) Apply(id, File.ReadAllBytes(pack)); }
        catch (JsonException) { }
    }

    /// <summary>
    /// Returns the translation of the English text, or the text itself when the pack lacks it.
    /// </summary>
    internal string Text(string english) => texts.TryGetValue(english, out var text) ? text : english;

    internal async Task RefreshCatalogAsync(CancellationToken token = default)
    {
        var catalog = JsonSerializer.Deserialize<Choice[]>(await DownloadAsync("catalog.json", token).ConfigureAwait(false), Options) ?? [];
        if (catalog.Any(choice => choice is null || !IsId(choice.Id) || string.IsNullOrWhiteSpace(choice.Name)))
            throw new InvalidDataException("The language catalog has an invalid entry.");
        Choices = [English, .. catalog.Where(choice => choice.Id != "en")];
    }

    /// <summary>
    /// Downloads the pack first, so a failed download leaves the language and the saved selection
    /// as they were.
    /// </summary>
    internal async Task SelectAsync(string id, CancellationToken token = default)
    {
        if (!IsId(id)) throw new InvalidDataException("Unknown language " + id + ".");
        var pack = id == "en" ? null : await DownloadAsync(id + ".json", token).ConfigureAwait(false);
        Directory.CreateDirectory(directory);
        if (pack is null) texts = new();
        else
        {
            Apply(id, pack);
            File.WriteAllBytes(Path.Combine(directory, id + ".json"), pack);
        }
        Current = id;
        File.WriteAllText(Path.Combine(directory, "selected.txt"), id);
    }

    private void Apply(string id, byte[] pack)
    {
        texts = JsonSerializer.Deserialize<Dictionary<string, string>>(pack) ?? throw new InvalidDataException("Empty language pack.");
        Current = id;
    }

    private async Task<byte[]> DownloadAsync(string file, CancellationToken token)
    {
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(15), MaxResponseContentBufferSize = 1024 * 1024 };
        using var response = await client.GetAsync(new Uri(site, "aimx/languages/" + file), token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
    }

    // Ids name files in the directory, so only language tags such as "nl-NL" are accepted.
    private static bool IsId(string id) => Regex.IsMatch(id, "^[A-Za-z]{2,3}(-[A-Za-z0-9]{2,8})*$");
}
