using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using WinMX.Core;

internal static class Program
{
	private static async Task<int> Main(string[] args)
	{
		var stopping = new CancellationTokenSource();
		try
		{
			var directory = AppContext.BaseDirectory;
			var configPath = args.Length > 0 ? Path.GetFullPath(args[0]) : Path.Combine(directory, "Room Host.json");
			// Relative files such as the host key resolve beside the settings file, not the
			// executable.
			directory = Path.GetDirectoryName(configPath) ?? directory;
			var configuration = JsonUtilities.Load<Configuration>(configPath);

			var address = await ResolveAddress(configuration.Address, configuration.AllowRemote);

			Console.CancelKeyPress += (_, e) =>
			{
				// Keeps the process alive so shutdown runs through the token.
				e.Cancel = true;
				stopping.Cancel();
			};

			return 0;
		}
		catch (OperationCanceledException)
		{
			return 0;
		}
		catch (Exception exception)
		{
			Console.Error.WriteLine(exception.Message);
			return 1;
		}
	}

	internal static void Log(string message) =>
		Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] RMXS | {message}");

	/// <summary>
	/// Accepts printable ASCII without spaces: 16 to 100 characters in remote mode, 1 to 100
	/// locally.
	/// </summary>
	internal static bool ValidCredential(string key, bool remote) =>
		key.Length >= (remote ? 16 : 1) && key.Length <= 100 && key.All(c => c is > (char)32 and <= (char)126);

	internal static RoomAccount[] Accounts(AccountConfig[]? configured, bool remote)
	{
		var accounts = new List<RoomAccount>();
		// Logins that differ only in case count as duplicates.
		var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var account in configured ?? [])
		{
			if (string.IsNullOrEmpty(account.Login) || account.Login.Length > 32 ||
				account.Login.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '-' or '_')) || !seen.Add(account.Login))
				throw new FormatException("Each room account needs a unique login and a key environment variable.");
			var key = string.IsNullOrWhiteSpace(account.KeyEnvironment)
				? account.Password
				: Environment.GetEnvironmentVariable(account.KeyEnvironment);
			// Accounts with neither a password nor a key variable are skipped silently. If a key
			// variable is named but unset, the key is null and loading fails.
			if (!string.IsNullOrEmpty(key) || !string.IsNullOrWhiteSpace(account.KeyEnvironment))
			{
				if (key is null || !ValidCredential(key, remote))
					throw new FormatException($"Set a valid password for account {account.Login}. Remote passwords need at least 16 characters.");
				accounts.Add(new RoomAccount(account.Login, key, account.Role, account.Bot));
			}
		}
		return accounts.ToArray();
	}

	private static async Task<IPAddress> ResolveAddress(string configured, bool remote)
	{
		if (string.IsNullOrWhiteSpace(configured))
			throw new FormatException("Set Server address to auto, an IPv4 address or a DNS name.");

		if (!IPAddress.TryParse(configured, out var literal))
		{
			var candidates = await Dns.GetHostAddressesAsync(configured, AddressFamily.InterNetwork);
			// A DNS name must resolve to exactly one IPv4 address. Several candidates are rejected
			// rather than one being picked.
			if (candidates.Length != 1 || candidates[0].AddressFamily != AddressFamily.InterNetwork ||
				candidates[0].Equals(IPAddress.Any) || remote == IPAddress.IsLoopback(candidates[0]))
				throw new FormatException("Use a loopback IPv4 address for local testing or one reachable IPv4 address in remote mode.");
			return candidates[0];
		}

		// The remote flag and loopback must differ, so local mode accepts only loopback and remote
		// mode rejects it.
		if (literal.AddressFamily != AddressFamily.InterNetwork || literal.Equals(IPAddress.Any) ||
			remote == IPAddress.IsLoopback(literal))
			throw new FormatException("Use a loopback IPv4 address for local testing or one reachable IPv4 address in remote mode.");
		return literal;
	}
	internal static string MigrationKey(string directory)
	{
		var path = Path.Combine(directory, "Host Key.txt");
		if (File.Exists(path))
			return File.ReadAllText(path).Trim();
		// 24 random bytes give a 48-character hex key.
		var value = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
		// CreateNew makes this throw, not overwrite, if the file appears after the existence
		// check.
		var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None };
		if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
		using var stream = new StreamWriter(new FileStream(path, options));
		stream.WriteLine(value);
		return value;
	}
}
internal record Configuration(string Address, bool AllowRemote, RoomConfig[] Rooms, CacheConfig? PeerCache = null, string? HostPassword = null);
internal record RoomConfig(
	string Name,
	ushort Port,
	int Capacity = 600,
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
