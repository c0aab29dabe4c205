/*
 * Runs a set of chat rooms described by an INI file until Ctrl+C, and optionally lists them
 * through a peer cache. Main parses the file, resolves the published address and host key, builds
 * one HostedRoom per online room, then starts room controls and, in remote mode with a cache, the
 * ListRoomsAsync loop. Main and that loop share the RoomListing and the room list. On shutdown the
 * token is cancelled and the loop is awaited before the rooms are disposed, so the loop never
 * touches a disposed room.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using SyleVio.Updates;
using WinMX.Core;

internal static class Program
{
	private static async Task<int> Main(string[] args)
	{
		var stopping = new CancellationTokenSource();
		try
		{
			// When the only argument is --self-test, the room test runs and no configuration is
			// read.
			if (args is ["--self-test"])
			{
				await RoomTest.RunAsync();
				return 0;
			}
			var directory = AppContext.BaseDirectory;
			var configPath = args.Length > 0 ? Path.GetFullPath(args[0]) : Path.Combine(directory, "Room Host.ini");
			// Ban lists, chat logs and the host key are stored beside the configuration file, not
			// necessarily beside the executable.
			directory = Path.GetDirectoryName(configPath) ?? directory;
			ServerDiagnostics.Start(configPath);
			// The raw text is kept so LiveConfigFile can work from the file as it was loaded.
			var original = File.ReadAllText(configPath);
			var configuration = ConfigFile.Read(original);

			var address = await ResolveAddress(configuration.Address, configuration.AllowRemote);
			// A null address only arises from auto in remote mode, and only the peer cache can
			// supply the real one.
			if (address is null && configuration.PeerCache is null)
				throw new FormatException("Server address = auto in remote mode needs a Peer Cache to learn the public address.");

			Console.CancelKeyPress += (_, e) =>
			{
				// Setting Cancel keeps the process alive, so the token ends the infinite delay and
				// the finally block still runs its cleanup.
				e.Cancel = true;
				stopping.Cancel();
			};

			var remote = configuration.AllowRemote;
			// A configured Host password takes precedence over the key file.
			var hostKey = configuration.HostPassword ?? ReadOrCreateHostKey(directory);
			if (!ValidCredential(hostKey, remote))
				throw new FormatException("Set a valid Host password. Remote passwords need at least 16 characters.");
			// Listing is enabled only in remote mode with a peer cache, and the public-room limit
			// defaults to 1 without a cache.
			var listing = new RoomListing(remote && configuration.PeerCache is not null, configuration.PeerCache?.PublicRoomLimit ?? 1);
			var live = new LiveConfigFile(configPath, original, configuration, Accounts, listing, remote);
			var rooms = new List<HostedRoom>();
			Task peers = Task.CompletedTask;
			try
			{
				foreach (var settings in configuration.Rooms.Where(settings => settings.Online))
				{
					// A nonzero RequirePassword passes the room password, and blocked words apply
					// only when BlockWords is set.
					var room = new HostedRoom(settings.Name, "", remote, settings.Port, Path.Combine(directory, $"Room {settings.Port} bans.txt"),
						message => ServerDiagnostics.Write($"Room TCP {settings.Port}: {message}"), settings.Capacity, hostKey,
						Accounts(settings.Accounts, remote), settings.RequirePassword != 0 ? settings.Password : null, settings.Topic, settings.Motto,
						settings.VisibilityAccess, settings.RedirectAccess, listing.SetVisibility, settings.DisabledCommands,
						settings.BlockWords ? settings.BlockedWords : null, Path.Combine(directory, $"Room {settings.Port} blocked users.txt"),
						Path.Combine(directory, "Chat Logs"), settings.LogChat, settings.ConnectionsPerIp, settings.BotCompatibility)
					{ Configure = live.ForRoom(settings), PublishedAddress = address };
					rooms.Add(room);
					if (settings.Listed) Log($"{settings.Name}: {listing.SetVisibility(room, true)}");
					if (address is not null) Log($"{settings.Name}: {room.AddressFor(address)}");
				}
				ServerDiagnostics.Write($"Started {rooms.Count} room(s).");
				await using var controls = new RoomControls(rooms, Log, stopping.Token);
				Log("Room controls: " + controls.Address);
				if (remote && configuration.PeerCache is { } cache) peers = ListRoomsAsync(cache, listing, rooms, address is null, stopping.Token);
				// The update notice is started and not awaited.
				_ = StartupUpdate.NotifyConsoleAsync("lordalix", 1, "LORDALIX", "lordalix.html");
				Log("Press Ctrl+C to stop.");
				// This delay ends only by cancellation, which the filtered catch turns into exit
				// code 0.
				await Task.Delay(Timeout.Infinite, stopping.Token);
			}
			finally
			{
				// Cancelling before awaiting peers makes ListRoomsAsync leave its loop, so the
				// rooms are disposed only after it has stopped.
				await stopping.CancelAsync();
				await peers;
				foreach (var room in rooms) room.Dispose();
				ServerDiagnostics.Write("Stopped.");
			}
			return 0;
		}
		catch (OperationCanceledException) when (stopping.IsCancellationRequested)
		{
			return 0;
		}
		catch (Exception exception)
		{
			ServerDiagnostics.Write(exception.ToString());
			Console.Error.WriteLine(exception.Message);
			return 1;
		}
	}

	/// <summary>
	/// Signs in to the peer cache as a primary and lists the chosen rooms while the link lasts,
	/// signing in again 30 seconds after a loss. With Server address = auto, the address the
	/// cache saw becomes the rooms' published address.
	/// </summary>
	private static async Task ListRoomsAsync(CacheConfig cache, RoomListing listing, IReadOnlyList<HostedRoom> rooms, bool discover, CancellationToken token)
	{
		while (!token.IsCancellationRequested)
		{
			try
			{
				using var primary = await WpnPrimaryConnection.ConnectAsync(cache.Host, cache.Port, cache.TcpPort, cache.UdpPort, cache.MaxPeers, token);
				if (discover)
					foreach (var room in rooms)
					{
						// Every reconnect overwrites the published address, so a changed public
						// address reaches all rooms.
						room.PublishedAddress = primary.ObservedAddress;
						Log("Room address: " + room.AddressFor(primary.ObservedAddress));
					}
				listing.Attach(primary);
				Log($"Signed in to the peer cache {cache.Host}:{cache.Port}.");
				try { await primary.ListenAsync(primary.CreateIdentity("LORDALIX"), token); }
				finally { listing.Detach(); }
				Log("The peer network link closed.");
			}
			catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
			catch (Exception exception)
			{
				ServerDiagnostics.Write("Peer cache: " + exception);
				Log("Peer cache: " + exception.Message);
			}
			// The 30-second wait also follows a clean close, and a cancelled wait lets the while
			// condition end the loop.
			try { await Task.Delay(TimeSpan.FromSeconds(30), token); }
			catch (OperationCanceledException) { }
		}
	}

	internal static void Log(string message) =>
		Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] RMXS | {message}");

	/// <summary>
	/// Characters must be printable ASCII from 33 to 126, so spaces are rejected. For example, a
	/// 10-character key passes locally but fails in remote mode, where at least 16 are needed, and
	/// every key is capped at 100.
	/// </summary>
	internal static bool ValidCredential(string key, bool remote) =>
		key.Length >= (remote ? 16 : 1) && key.Length <= 100 && key.All(c => c is > (char)32 and <= (char)126);

	/// <summary>
	/// Logins are 1 to 32 ASCII letters, digits, hyphens or underscores, unique ignoring case, so
	/// "Bob" followed by "bob" throws.
	/// </summary>
	internal static RoomAccount[] Accounts(AccountConfig[]? configured, bool remote)
	{
		var accounts = new List<RoomAccount>();
		var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var account in configured ?? [])
		{
			if (string.IsNullOrEmpty(account.Login) || account.Login.Length > 32 ||
				account.Login.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '-' or '_')) || !seen.Add(account.Login))
				throw new FormatException("Each room account needs a unique login and a key environment variable.");
			// A named environment variable supplies the key; otherwise the inline Password is
			// used.
			var key = string.IsNullOrWhiteSpace(account.KeyEnvironment)
				? account.Password
				: Environment.GetEnvironmentVariable(account.KeyEnvironment);
			// An account with neither a password nor a variable name is skipped silently, but a
			// named variable that is unset gives a null key and throws.
			if (!string.IsNullOrEmpty(key) || !string.IsNullOrWhiteSpace(account.KeyEnvironment))
			{
				if (key is null || !ValidCredential(key, remote))
					throw new FormatException($"Set a valid password for account {account.Login}. Remote passwords need at least 16 characters.");
				accounts.Add(new RoomAccount(account.Login, key, account.Role, account.Bot));
			}
		}
		return accounts.ToArray();
	}

	/// <summary>
	/// auto is loopback locally; in remote mode it is null until the peer cache reports the
	/// address it saw.
	/// </summary>
	private static async Task<IPAddress?> ResolveAddress(string configured, bool remote)
	{
		if (string.IsNullOrWhiteSpace(configured))
			throw new FormatException("Set Server address to auto, an IPv4 address or a DNS name.");
		if (configured.Equals("auto", StringComparison.OrdinalIgnoreCase))
			return remote ? null : IPAddress.Loopback;

		if (!IPAddress.TryParse(configured, out var literal))
		{
			// A DNS name must resolve to exactly one IPv4 address; an ambiguous name is rejected
			// rather than picked from.
			var candidates = await Dns.GetHostAddressesAsync(configured, AddressFamily.InterNetwork);
			if (candidates.Length != 1 || candidates[0].AddressFamily != AddressFamily.InterNetwork ||
				candidates[0].Equals(IPAddress.Any) || remote == IPAddress.IsLoopback(candidates[0]))
				throw new FormatException("Use a loopback IPv4 address for local testing or one reachable IPv4 address in remote mode.");
			return candidates[0];
		}

		if (literal.AddressFamily != AddressFamily.InterNetwork || literal.Equals(IPAddress.Any) ||
			remote == IPAddress.IsLoopback(literal))
			throw new FormatException("Use a loopback IPv4 address for local testing or one reachable IPv4 address in remote mode.");
		return literal;
	}
	/// <summary>
	/// A stored key is returned trimmed; otherwise 24 random bytes become a 48-character hex key,
	/// which meets the 16-character remote minimum.
	/// </summary>
	internal static string ReadOrCreateHostKey(string directory)
	{
		var path = Path.Combine(directory, "Host Key.txt");
		if (File.Exists(path))
			return File.ReadAllText(path).Trim();
		var value = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
		// CreateNew throws if the file appears between the existence check and this write, so an
		// existing key is never overwritten.
		var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None };
		// On Unix the new file is readable and writable by its owner only.
		if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
		using var writer = new StreamWriter(new FileStream(path, options));
		writer.WriteLine(value);
		return value;
	}
}
/// <summary>
/// A null PeerCache disables listing and address discovery, and a null HostPassword falls back to
/// the key file.
/// </summary>
internal record Configuration(string Address, bool AllowRemote, RoomConfig[] Rooms, CacheConfig? PeerCache = null, string? HostPassword = null);
/// <summary>
/// Rooms default to online, unlisted, with up to 5 connections per IP; Password is used only when
/// RequirePassword is nonzero.
/// </summary>
internal record RoomConfig(
	string Name,
	ushort Port,
	int Capacity = HostedRoom.MaximumParticipants,
	bool Listed = false,
	AccountConfig[]? Accounts = null,
	string? Password = null,
	string? Topic = null,
	string? Motto = null,
	bool Online = true,
	RoomAccess VisibilityAccess = RoomAccess.Everyone,
	RoomAccess RedirectAccess = RoomAccess.Everyone,
	string[]? DisabledCommands = null,
	int RequirePassword = 0,
	bool BlockWords = false,
	string[]? BlockedWords = null,
	bool LogChat = false,
	int ConnectionsPerIp = 5,
	BotCompatibility BotCompatibility = BotCompatibility.None);
