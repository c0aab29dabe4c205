/*
 * Appends timestamped lines to a diagnostics log in a Logs folder next to the config file, and
 * keeps two older copies. Start must run first, because Write does nothing until the path is set.
 * A lock serializes the writes.
 */
using System.Text;

internal static class ServerDiagnostics
{
    private const long MaximumBytes = 2L * 1024L * 1024L;
    private static readonly object Gate = new();
    private static string? path;
    private static bool warningReported;

    internal static void Start(string configPath) =>
        path = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(configPath))!, "Logs", "LORDALIX-diagnostics.log");

    internal static void Write(string message)
    {
        var file = path;
        if (file is null) return;
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                // CR and LF become spaces, so each message stays on one line.
                var line = $"{DateTimeOffset.UtcNow:O} {message.Replace('\r', ' ').Replace('\n', ' ')}{Environment.NewLine}";
                // The file rotates when adding this line would pass 2 MiB: .1 moves to .2, then
                // the live file moves to .1.
                if (File.Exists(file) && new FileInfo(file).Length + Encoding.UTF8.GetByteCount(line) > MaximumBytes)
                {
                    if (File.Exists(file + ".1")) File.Move(file + ".1", file + ".2", overwrite: true);
                    File.Move(file, file + ".1", overwrite: true);
                }
                var options = new FileStreamOptions { Mode = FileMode.Append, Access = FileAccess.Write, Share = FileShare.Read };
                // Off Windows, a newly created log file gets owner read and write only.
                if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
                using var writer = new StreamWriter(new FileStream(file, options));
                writer.Write(line);
                warningReported = false;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The warning is printed once per run of failures, and a successful write re-arms
                // it.
                if (!warningReported) Console.Error.WriteLine("LORDALIX could not write its diagnostics log.");
                warningReported = true;
            }
        }
    }
}
