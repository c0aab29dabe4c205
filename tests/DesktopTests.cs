/*
 * Exercises the desktop language packs and the offline model download against a tiny HTTP server
 * on loopback. Each test gets its own temporary directory, which the Languages and ModelDownload
 * calls write into and Dispose deletes. Every server a test starts runs until the shared 30-second
 * token is cancelled, either by its timer or by Dispose. Language tests check what a second
 * Languages instance restores from that directory; download tests check the installed file and the
 * progress reports.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Aimx.Tests;

public sealed class DesktopTests : IDisposable
{
    /// <summary>
    /// A fresh name per test instance keeps the saved selections and downloads of one test from
    /// leaking into another.
    /// </summary>
    private readonly string directory = Path.Combine(Path.GetTempPath(), "aimx-desktop-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Bounds every test and every server loop: when it fires, or when Dispose cancels it, the
    /// listeners stop and their pending reads throw.
    /// </summary>
    private readonly CancellationTokenSource stop = new(TimeSpan.FromSeconds(30));
    /// <summary>
    /// The catalog lists two languages; the choices built from it put the built-in "en" ahead of
    /// them, then follow catalog order.
    /// </summary>
    private static readonly byte[] Catalog = Encoding.UTF8.GetBytes("""[{"id":"nl-NL","name":"Nederlands","group":"Europe"},{"id":"fr-FR","name":"Français","group":"Europe"}]""");
    /// <summary>
    /// The Dutch pack translates only "Language", so any other key falls back to itself, as "Ready"
    /// shows in the restore test.
    /// </summary>
    private static readonly byte[] Dutch = Encoding.UTF8.GetBytes("""{"Language":"Taal"}""");

    public void Dispose()
    {
        stop.Cancel();
        if (Directory.Exists(directory)) Directory.Delete(directory, true);
    }

    [Fact]
    public async Task LanguageSelectionIsSavedAndRestored()
    {
        var site = Serve(new() { ["aimx/languages/catalog.json"] = Catalog, ["aimx/languages/nl-NL.json"] = Dutch });
        var languages = new Languages(directory, site);
        await languages.RefreshCatalogAsync();
        Assert.Equal(["en", "nl-NL", "fr-FR"], languages.Choices.Select(choice => choice.Id));
        await languages.SelectAsync("nl-NL");
        var restored = new Languages(directory, site);
        restored.Restore();
        Assert.Equal(("nl-NL", "Taal", "Ready"), (restored.Current, restored.Text("Language"), restored.Text("Ready")));
    }

    [Fact]
    public async Task PackThatFailsToDownloadKeepsTheSelection()
    {
        // The site has no catalog and no French pack, so nl-NL can be selected without
        // RefreshCatalogAsync, and fr-FR gets a 404.
        var site = Serve(new() { ["aimx/languages/nl-NL.json"] = Dutch });
        var languages = new Languages(directory, site);
        await languages.SelectAsync("nl-NL");
        await Assert.ThrowsAsync<HttpRequestException>(() => languages.SelectAsync("fr-FR"));
        var restored = new Languages(directory, site);
        restored.Restore();
        // After the failed switch, the live instance still holds both the Dutch selection and its
        // loaded text.
        Assert.Equal(("nl-NL", "Taal"), (languages.Current, languages.Text("Language")));
        Assert.Equal("nl-NL", restored.Current);
    }

    [Fact]
    public async Task ModelDownloadInstallsTheCheckedFile()
    {
        var model = new byte[200_000];
        var path = Path.Combine(directory, "model.gguf");
        var reports = new Reports();
        // The expected and served bytes are identical, so InstallAsync returns the target path.
        Assert.Equal(path, await ModelDownload.InstallAsync(reports, stop.Token, ServeModel(model, model), path));
        Assert.Equal(model, File.ReadAllBytes(path));
        Assert.Equal(100, reports.Last());
    }

    [Fact]
    public async Task ModelDownloadRefusesABadFile()
    {
        var path = Path.Combine(directory, "model.gguf");
        // Both files are 1000 bytes and differ only in the first byte, so the size check passes
        // and only the SHA-256 check can refuse the file. Afterwards no file, final or partial, is
        // left in the directory.
        await Assert.ThrowsAsync<InvalidDataException>(() => ModelDownload.InstallAsync(new Reports(), stop.Token, ServeModel(new byte[1000], [1, .. new byte[999]]), path));
        Assert.Empty(Directory.GetFiles(directory));
    }

    /// <summary>
    /// Collects every progress value in arrival order, so a test can read the last one.
    /// </summary>
    private sealed class Reports : List<int>, IProgress<int>
    {
        public void Report(int value) => Add(value);
    }

    // The manifest describes the expected file; the site serves the actual one.
    private Uri ServeModel(byte[] expected, byte[] actual) => Serve(new()
    {
        ["aimx/offline-ai.json"] = Encoding.UTF8.GetBytes($$"""{"file":"aimx/model.gguf","bytes":{{expected.Length}},"sha256":"{{Convert.ToHexString(SHA256.HashData(expected))}}"}"""),
        ["aimx/model.gguf"] = actual,
    });

    // A loopback web site answering one request per connection; unknown paths get 404.
    private Uri Serve(Dictionary<string, byte[]> files)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Stopping the listener on cancellation ends the pending accept, which ends the serving
        // task.
        stop.Token.Register(listener.Stop);
        _ = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                using var client = await listener.AcceptTcpClientAsync(stop.Token);
                using var stream = client.GetStream();
                using var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, true);
                // Takes the second word of the request line. For example, "GET /aimx/model.gguf
                // HTTP/1.1" gives "aimx/model.gguf", the form of the keys in files.
                var path = (await reader.ReadLineAsync(stop.Token))!.Split(' ')[1].TrimStart('/');
                // Skips the header lines, up to the blank line that ends them.
                while (!string.IsNullOrEmpty(await reader.ReadLineAsync(stop.Token))) { }
                var body = files.GetValueOrDefault(path);
                // Content-Length tells the client where the body ends, and Connection: close tells
                // it not to reuse the connection, since this loop serves one request per accept.
                await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {(body is null ? "404 Not Found" : "200 OK")}\r\nContent-Length: {body?.Length ?? 0}\r\nConnection: close\r\n\r\n"), stop.Token);
                await stream.WriteAsync(body ?? [], stop.Token);
            }
        });
        // Port 0 let the OS choose a free port; the base URI carries that port, and the paths in
        // files are resolved relative to it.
        return new Uri("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/");
    }
}
