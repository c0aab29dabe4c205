/*
 * Serves a small HTTP page on a loopback port that lets a local user save or reload the settings
 * of every hosted room. The constructor binds the listener and starts the accept loop. Each
 * connection is handled one at a time: the header is read up to the blank line and the request
 * line is parsed. A POST to save or refresh sends a console command to each room in order, logs
 * the results and shows them on the page. DisposeAsync cancels the loop, stops the listener and
 * waits for the loop to finish.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using WinMX.Core;

internal sealed class RoomControls : IAsyncDisposable
{
    private readonly CancellationTokenSource stop;
    private readonly IReadOnlyList<HostedRoom> rooms;
    private readonly Action<string> log;
    private readonly Task worker;
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    /// <summary>
    /// 24 random bytes become 48 lowercase hex characters after the slash, so a request is answered
    /// only if it uses this prefix, which Address carries.
    /// </summary>
    private readonly string path = "/" + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    public RoomControls(IReadOnlyList<HostedRoom> rooms, Action<string> log, CancellationToken cancellation)
    {
        this.rooms = rooms;
        this.log = log;
        listener.Start();
        // Linked so that either the caller's token or DisposeAsync ends the accept loop and any
        // command in progress.
        stop = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        worker = ListenAsync();
    }

    /// <summary>
    /// The listener binds port 0 and the system picks a free port, so the real port is read back
    /// from the endpoint after Start.
    /// </summary>
    public string Address => $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}{path}/";

    private async Task ListenAsync()
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                using var client = await listener.AcceptTcpClientAsync(stop.Token);
                // Connections are served one after another; the next accept waits until this
                // response is written.
                await RespondAsync(client.GetStream());
            }
            catch (Exception exception) when (exception is IOException or SocketException or OperationCanceledException)
            {
                // A failed connection is dropped and the loop goes on; it exits only once stop has
                // been requested.
                if (stop.IsCancellationRequested) break;
            }
        }
    }

    private async Task RespondAsync(Stream stream)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        // The 3-second limit covers only reading the header; the writes below use the plain stop
        // token.
        deadline.CancelAfter(TimeSpan.FromSeconds(3));
        var header = new byte[8192];
        var count = 0;
        // Reading stops at the first CRLFCRLF or when all 8192 bytes are filled, and a full buffer
        // without a blank line is still parsed.
        while (count < header.Length)
        {
            var read = await stream.ReadAsync(header.AsMemory(count), deadline.Token);
            if (read == 0) return;
            count += read;
            if (header.AsSpan(0, count).IndexOf("\r\n\r\n"u8) >= 0) break;
        }
        var end = header.AsSpan(0, count).IndexOf("\r\n"u8);
        // The request line must end within the first 256 bytes, for example "POST <path>/save
        // HTTP/1.1".
        if (end < 0 || end > 256) return;
        var parts = Encoding.ASCII.GetString(header, 0, end).Split(' ');
        if (parts.Length != 3) return;
        var status = "200 OK";
        var feedback = "";
        if (parts[0] == "POST" && (parts[1] == path + "/save" || parts[1] == path + "/refresh"))
        {
            // Refresh is sent to the rooms as the "/load" command.
            var command = parts[1].EndsWith("/save", StringComparison.Ordinal) ? "/save" : "/load";
            var results = new List<string>();
            foreach (var room in rooms)
            {
                var result = await room.ConfigureFromConsoleAsync(command, stop.Token);
                var line = $"Room TCP {room.Port}: {result}";
                log(line);
                results.Add(line);
            }
            feedback = string.Join("\n", results);
        }
        else if (parts[0] != "GET" || parts[1] != path + "/")
        {
            status = "404 Not Found";
        }
        var body = Encoding.UTF8.GetBytes(status == "200 OK" ? Page(feedback) : "Not found.");
        // Content-Length is the UTF-8 byte count of the body, and Connection: close matches the
        // one-request-per-connection loop.
        var response = Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\nCache-Control: no-store\r\nReferrer-Policy: no-referrer\r\nContent-Security-Policy: default-src 'none'; style-src 'unsafe-inline'; form-action 'self'; frame-ancestors 'none'\r\n\r\n");
        await stream.WriteAsync(response, stop.Token);
        await stream.WriteAsync(body, stop.Token);
    }

    /// <summary>
    /// The feedback is HTML-encoded before it goes into the pre element, and both forms post back
    /// under the same random path.
    /// </summary>
    private string Page(string feedback) =>
        $"<!doctype html><html lang=\"en\"><meta charset=\"utf-8\"><title>LORDALIX room controls</title>\n<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n<style>body{{font:1rem system-ui;margin:3rem auto;padding:0 1rem;max-width:38rem}}form{{display:inline-block;margin-right:.6rem}}button{{font:inherit;padding:.55rem .9rem}}pre{{white-space:pre-wrap}}</style>\n<h1>LORDALIX room controls</h1>\n<p>Save writes live room settings to config. Refresh applies settings from config. Guests stay connected.</p>\n<form method=\"post\" action=\"{path}/save\"><button>Save</button></form>\n<form method=\"post\" action=\"{path}/refresh\"><button>Refresh</button></form>\n<pre role=\"status\">{WebUtility.HtmlEncode(feedback)}</pre></html>";

    public async ValueTask DisposeAsync()
    {
        // Cancel first so a pending accept ends, stop the listener, and dispose the token source
        // only after the worker is done.
        await stop.CancelAsync();
        listener.Stop();
        await worker;
        stop.Dispose();
    }
}
