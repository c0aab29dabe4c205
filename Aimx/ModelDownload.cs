/*
 * Installs the offline model. It reads a JSON manifest from the update site for the file location,
 * byte count and SHA-256, then streams the file into a ".part" file beside the target while
 * hashing it. Only when both size and hash match is the old file deleted and the part moved into
 * place, and the finally removes any leftover part. ModelPath is the path BundledModel checks, and
 * InstallAsync never leaves an unverified file there.
 */
using System.Security.Cryptography;
using System.Text.Json;
using SyleVio.Updates;

namespace Aimx;

/// <summary>
/// Downloads the offline open model named by the site's manifest, checks its size and SHA-256 and
/// only then moves it into place, so a broken download never counts as installed.
/// </summary>
internal static class ModelDownload
{
    internal static string ModelPath => Path.Combine(RoomFiles.DirectoryPath, "Offline AI", "aimx-offline.gguf");

    /// <summary>
    /// Reports whole percentages and returns the installed file's path.
    /// </summary>
    internal static async Task<string> InstallAsync(IProgress<int> progress, CancellationToken token, Uri? site = null, string? path = null)
    {
        site ??= StartupUpdate.Site;
        path ??= ModelPath;
        // No timeout, since the model is large, so cancellation is the only limit. With redirects
        // off, a redirect response counts as a failure.
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan };
        using var manifest = JsonDocument.Parse(await client.GetByteArrayAsync(new Uri(site, "aimx/offline-ai.json"), token).ConfigureAwait(false));
        var file = manifest.RootElement.GetProperty("file").GetString() ?? throw new InvalidDataException("The offline AI manifest names no file.");
        var size = manifest.RootElement.GetProperty("bytes").GetInt64();
        var sha256 = manifest.RootElement.GetProperty("sha256").GetString() ?? "";
        // Headers-only completion streams the body instead of buffering the whole model in memory.
        using var response = await client.GetAsync(new Uri(site, file), HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var part = path + ".part";
        try
        {
            using (var input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
            using (var output = File.Create(part))
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buffer = new byte[81920];
                long received = 0;
                var reported = -1;
                int read;
                while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                {
                    received += read;
                    // Stops as soon as the stream exceeds the announced size, rather than after it
                    // finishes.
                    if (received > size) throw new InvalidDataException("The offline AI download is larger than announced.");
                    hash.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                    // Math.Max avoids dividing by zero when the manifest says 0 bytes. For
                    // 40,000,000 of 80,000,000 bytes this reports 50. Reports happen only when the
                    // whole percentage changes.
                    var percent = (int)(received * 100 / Math.Max(size, 1));
                    if (percent != reported) progress.Report(reported = percent);
                }
                // A short download fails here too. The hex digest is compared ignoring case.
                if (received != size || !Convert.ToHexString(hash.GetHashAndReset()).Equals(sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The offline AI download failed its check.");
            }
            // The existing file is deleted first because File.Move without overwrite fails when
            // the target exists.
            File.Delete(path);
            File.Move(part, path);
        }
        finally { File.Delete(part); }
        return path;
    }
}
