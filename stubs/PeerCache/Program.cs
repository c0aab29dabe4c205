// Stand-in for the WinMX peer cache, the outside server primaries sign in to and secondaries
// ask for primaries. Usage: dotnet PeerCache.dll [port]   (default 7940, all interfaces).
using System.Net;
using PeerCache;

var port = args.Length > 0 ? int.Parse(args[0], System.Globalization.CultureInfo.InvariantCulture) : 7940;
using var server = new PeerCacheServer(IPAddress.Any, port, Console.WriteLine);
using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
Console.WriteLine($"Peer cache stand-in listening on port {server.Port}.");
try { await Task.Delay(Timeout.Infinite, stop.Token); }
catch (OperationCanceledException) { }
