/*
 * Turns a list of local files into share entries ready to publish. Each readable file is opened,
 * hashed and placed in an upload folder named after its parent directory, with a numbered suffix
 * when that name is taken. Each entry keeps its local path, so a later scan can take the result
 * back as previous and keep the same folders.
 */
namespace WinMX.Core;

internal static class WpnShareCatalog
{
    /// <summary>
    /// Files over int.MaxValue bytes, with characters outside 32 to 255, or that fail to open are
    /// skipped without notice. Entries already published (previous) keep their upload folders, so
    /// appended files reuse them and new folders avoid their names.
    /// </summary>
    internal static List<WpnShareEntry> Scan(IReadOnlyList<SharedFile> files, CancellationToken token,
        IReadOnlyList<WpnShareEntry>? previous = null)
    {
        var entries = new List<WpnShareEntry>();
        // Holds every upload folder name taken so far; the comparison ignores case, so "Music" and
        // "music" clash.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Maps a local source directory to its upload folder, so all files from one directory land
        // in the same folder.
        var uploadFolderBySource = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in previous ?? [])
        {
            // Takes the text after the last backslash, so "C:\Shared files\Music (2)" gives "Music
            // (2)"; with no backslash LastIndexOf returns -1 and the whole string is kept.
            var published = entry.Folder[(entry.Folder.LastIndexOf('\\') + 1)..];
            names.Add(published);
            // TryAdd keeps the first mapping when several previous entries come from the same
            // directory.
            if (entry.LocalPath is { } local) uploadFolderBySource.TryAdd(Path.GetDirectoryName(local) ?? "", published);
        }
        foreach (var file in files)
        {
            token.ThrowIfCancellationRequested();
            var name = Path.GetFileName(file.Path);
            // Last component of the parent directory; a file at a drive root gives an empty name,
            // hence the fallback below.
            var folder = Path.GetFileName(Path.GetDirectoryName(file.Path));
            if (string.IsNullOrWhiteSpace(folder))
                folder = "Shared files";
            // Checks the listed size first; the length of the opened stream is checked again
            // below.
            if (file.Size > int.MaxValue || name.Any(character => character < 32 || character > 255) ||
                folder.Any(character => character < 32 || character > 255))
                continue;
            try
            {
                using var stream = File.Open(file.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
                if (stream.Length > int.MaxValue)
                    continue;
                var source = Path.GetDirectoryName(file.Path) ?? "";
                if (!uploadFolderBySource.TryGetValue(source, out var uploadFolder))
                {
                    uploadFolder = folder;
                    var suffix = 2;
                    // Tries "Music", then "Music (2)", "Music (3)" and so on, because HashSet.Add
                    // returns false while the name is already taken.
                    while (!names.Add(uploadFolder))
                    {
                        uploadFolder = folder + " (" + suffix + ')';
                        suffix++;
                    }

                    uploadFolderBySource.Add(source, uploadFolder);
                }

                // The cast to uint cannot overflow, because the stream length was already checked
                // against int.MaxValue.
                entries.Add(new WpnShareEntry("C:\\Shared files\\" + uploadFolder, name,
                    WpnFileHash.Compute(stream), (uint)stream.Length, file.Path));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }

        return entries;
    }
}
