using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace SyleVio.Updates;

internal static class StartupUpdate
{
    // SYLEVIO_SITE points the update manifest, language packs and offline AI downloads at another
    // copy of the site, such as the stand-in in stubs/.
    internal static readonly Uri Site = new(Environment.GetEnvironmentVariable("SYLEVIO_SITE") ?? "https://www.sylevio.example/");
    /// <summary>
    /// Redirects are not followed. A body over 16 KiB makes the request throw, and FindAsync then
    /// returns null.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false })
    { Timeout = TimeSpan.FromSeconds(4), MaxResponseContentBufferSize = 16 * 1024 };

    [DllImport("kernel32.dll")] private static extern nint GetConsoleWindow();
    [DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint owner, string text, string caption, uint type);

    /// <summary>
    /// Returns the offered version text, or null on a non-200 reply or any of the caught errors.
    /// </summary>
    internal static async Task<string?> FindAsync(string application, int installedBuild)
    {
        try
        {
            using var response = await Client.GetAsync(new Uri(Site, "application-updates.json")).ConfigureAwait(false);
            return response.StatusCode == HttpStatusCode.OK ? ReadNewerRelease(await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false), application, installedBuild) : null;
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or IOException or JsonException) { return null; }
    }

    internal static string? ReadNewerRelease(byte[] contents, string application, int installedBuild)
    {
        using var document = JsonDocument.Parse(contents);
        // Needs an object root, an entry named by application, an integer build strictly greater
        // than installedBuild, and a string version. With installedBuild 41, build 42 returns the
        // version; build 41 returns null.
        if (document.RootElement.ValueKind == JsonValueKind.Object &&
            document.RootElement.TryGetProperty(application, out var release) && release.ValueKind == JsonValueKind.Object &&
            release.TryGetProperty("build", out var build) && build.ValueKind == JsonValueKind.Number &&
            build.TryGetInt32(out var offered) && offered > installedBuild &&
            release.TryGetProperty("version", out var version) && version.ValueKind == JsonValueKind.String)
        {
            var text = version.GetString();
            // The version must be 1 to 80 characters with no CR, LF or NUL, because it is printed
            // to the console and shown in the dialog.
            if (text is not null && text.Length is > 0 and <= 80 && text.IndexOfAny(['\r', '\n', '\0']) < 0) return text;
        }
        return null;
    }

    internal static void OpenDownload(string page)
    {
        // Shell execution opens the page URL in the default handler.
        try { Process.Start(new ProcessStartInfo(new Uri(Site, page).AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        { Console.Error.WriteLine(new Uri(Site, page).AbsoluteUri); }
    }

    internal static async Task NotifyConsoleAsync(string application, int installedBuild, string name, string page)
    {
        var offered = await FindAsync(application, installedBuild).ConfigureAwait(false);
        if (offered is null) return;
        Console.WriteLine($"{name} {offered} is available. Download: {new Uri(Site, page).AbsoluteUri}");
        // The dialog appears only on Windows with an interactive, visible console and
        // non-redirected input. The flags ask Yes/No with a question icon and No as the default; 6
        // is the Yes result.
        if (OperatingSystem.IsWindows() && Environment.UserInteractive &&
            !Console.IsInputRedirected && GetConsoleWindow() != nint.Zero &&
            MessageBoxW(nint.Zero, $"{name} {offered} is available. Open the download page?",
                        "Update available", 0x0004u | 0x0020u | 0x00000100u) == 6)
            OpenDownload(page);
    }
#if NETFRAMEWORK

    /// <summary>
    /// Resumes on the window's thread, asks in a dialog with No as the default and opens the
    /// download page on Yes.
    /// </summary>
    internal static async Task NotifyWindowAsync(System.Windows.Forms.IWin32Window owner, string application, int installedBuild, string name, string page)
    {
        var offered = await FindAsync(application, installedBuild);
        if (offered is not null && System.Windows.Forms.MessageBox.Show(owner, $"{name} {offered} is available. Open the download page?", "Update available",
                System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question, System.Windows.Forms.MessageBoxDefaultButton.Button2) == System.Windows.Forms.DialogResult.Yes)
            OpenDownload(page);
    }
#endif
}
