namespace WinMX.Core;

/// <summary>
/// Appends public chat and actions to one UTF-8 file a day, "Room {port} {yyyy-MM-dd}.txt", directly
/// in the given folder. Write errors are reported once through <c>error</c> and never thrown.
/// Callers serialise access.
/// </summary>
public sealed class RoomChatLog(string directory, int port, Action<string>? error = null) : IDisposable
{
    private StreamWriter? writer;
    private string? path;
    private bool reported;

    public void Write(string user, string text, bool action)
    {
        var now = DateTime.Now;
        string file = Path.Combine(directory, $"Room {port} {now:yyyy-MM-dd}.txt");
        string line = (action ? $"* {user} {text}" : $"<{user}> {text}").Replace('\r', ' ').Replace('\n', ' ');
        try
        {
            if (path != file)
            {
                writer?.Dispose();
                writer = null;
                Directory.CreateDirectory(directory);
                writer = new StreamWriter(file, true) { AutoFlush = true };
                path = file;
            }
            writer!.WriteLine($"[{now:HH:mm:ss}] {line}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            if (!reported) error?.Invoke("Room chat log could not be written: " + ex.Message);
            reported = true;
        }
    }

    public void Dispose() => writer?.Dispose();
}
