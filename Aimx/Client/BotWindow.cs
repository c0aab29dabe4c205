/*
 * Provides the desktop window that joins WinMX rooms as a bot, or runs a short self-test against a
 * room hosted on the loopback address. RunAsync loads saved settings and merges them with the
 * typed address, password and search choice. It starts one Program.RunAsync task per distinct room
 * and waits for all of them. A per-room map of settings is published through Volatile writes, and
 * each background connection rereads it through a callback, so Refresh configuration reaches
 * connections that are already running. Background code reports through PostStatus and PostLog,
 * which marshal onto the UI thread, and every shown string passes through the language pack.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using WinMX.Core;

namespace Aimx.Client {
internal sealed class BotWindow : Form {
	private readonly TextBox address = new() { Dock = DockStyle.Fill, PlaceholderText = "Full WinMX room address" };
	private readonly TextBox roomPassword = new() { Dock = DockStyle.Fill, AccessibleName = "Room login password", PlaceholderText = "Password only" };
	private readonly TextBox log = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
	private readonly CheckBox internet = new() { Text = "Allow internet search", AutoSize = true };
	private readonly Button start = new() { Text = "Join room", AutoSize = true }, clear = new() { Text = "Clear address", AutoSize = true }, trial = new() { Text = "Run private demo", AutoSize = true }, stop = new() { Text = "Stop bot", AutoSize = true, Enabled = false }, installAi = new() { Text = "Add offline AI (1.17 GB)", AutoSize = true };
	private readonly CancellationTokenSource closing = new();
	private readonly Label status = new() { AutoSize = true, Text = "Ready" };
	private readonly Languages languages;
	/// <summary>
	/// Holds each control's English source text, so every language switch translates from the
	/// source instead of from text already translated.
	/// </summary>
	private readonly Dictionary<Control, string> translatedControls = new();
	private readonly ToolStripMenuItem languageMenu = new();
	/// <summary>
	/// The catalog is fetched at most once after a successful load, and the loading flag stops a
	/// second fetch while one is still being awaited.
	/// </summary>
	private bool languageCatalogLoaded, loadingLanguageCatalog;
	/// <summary>
	/// Token source of the current run, or null when idle; Stop bot and closing the window cancel
	/// it.
	/// </summary>
	private CancellationTokenSource? running;
	/// <summary>
	/// Maps room address to settings, ignoring case. Each publish replaces the whole map, which
	/// background connections read through Volatile.Read.
	/// </summary>
	private Dictionary<string, Settings> activeSettings = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Address of the room typed in the window, set only when that room is part of the run;
	/// RefreshConfiguration uses it to rebuild that room from the saved settings.
	/// </summary>
	private string? primaryRoom;

	internal BotWindow(Languages? languagePacks = null) {
		languages = languagePacks ?? new Languages(Path.Combine(RoomFiles.DirectoryPath, "Languages"));
		languages.Restore();
		Text = "AIMX Preview 10.2";
		Font = new("Segoe UI", 10F);
		ClientSize = new(690, 390);
		MinimumSize = new(530, 310);
		StartPosition = FormStartPosition.CenterScreen;
		TableLayoutPanel layout = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7, Padding = new(16) };
		layout.RowStyles.Add(new(SizeType.AutoSize));
		layout.RowStyles.Add(new(SizeType.AutoSize));
		layout.RowStyles.Add(new(SizeType.AutoSize));
		layout.RowStyles.Add(new(SizeType.AutoSize));
		layout.RowStyles.Add(new(SizeType.AutoSize));
		layout.RowStyles.Add(new(SizeType.AutoSize));
		layout.RowStyles.Add(new(SizeType.Percent, 100));
		layout.ColumnStyles.Add(new(SizeType.Percent, 100));
		Label addressLabel = new() { Text = "Room address", AutoSize = true, Margin = new(3, 3, 3, 6) };
		layout.Controls.Add(addressLabel, 0, 0);
		TableLayoutPanel addressRow = new() { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
		addressRow.ColumnStyles.Add(new(SizeType.Percent, 100));
		addressRow.ColumnStyles.Add(new(SizeType.AutoSize));
		addressRow.Controls.Add(address, 0, 0);
		addressRow.Controls.Add(clear, 1, 0);
		layout.Controls.Add(addressRow, 0, 1);
		clear.Click += (_, _) => {
			address.Clear();
			address.Focus();
		};
		Label passwordLabel = new() { Text = "Room login password (optional)", AutoSize = true };
		layout.Controls.Add(passwordLabel, 0, 2);
		TableLayoutPanel passwordRow = new() { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
		passwordRow.ColumnStyles.Add(new(SizeType.Percent, 100));
		passwordRow.ColumnStyles.Add(new(SizeType.AutoSize));
		// Starts checked, so the password shows until the user unchecks the box, which masks it.
		CheckBox showPassword = new() { Text = "Show password", Checked = true, AutoSize = true };
		showPassword.CheckedChanged += (_, _) => roomPassword.UseSystemPasswordChar = !showPassword.Checked;
		passwordRow.Controls.Add(roomPassword, 0, 0);
		passwordRow.Controls.Add(showPassword, 1, 0);
		layout.Controls.Add(passwordRow, 0, 3);
		FlowLayoutPanel buttons = new() { AutoSize = true, Dock = DockStyle.Fill, Margin = new(0, 7, 0, 5) };
		Button configuration = new() { Text = "Configuration folder", AutoSize = true };
		configuration.Click += (_, _) => {
			Directory.CreateDirectory(RoomFiles.DirectoryPath);
			// Without a program that opens folders (Mono on a bare X server), the path is shown instead.
			try { Process.Start(new ProcessStartInfo(RoomFiles.DirectoryPath) { UseShellExecute = true }); }
			catch (System.ComponentModel.Win32Exception) { Append(RoomFiles.DirectoryPath); }
		};
		Button refreshConfig = new() { Text = "Refresh configuration", AutoSize = true };
		refreshConfig.Click += (_, _) => RefreshConfiguration();
		installAi.Visible = !BundledModel.Available;
		installAi.Click += async (_, _) => {
			// Progress created here posts its callbacks back to the UI thread; the IsDisposed
			// check covers reports that arrive after the window has closed.
			Progress<int> progress = new(percent => { if (!IsDisposed) status.Text = string.Format("Downloading offline AI: {0}%", percent); });
			try {
				PostStatus("Downloading offline open model...");
				// Runs off the UI thread, and closing the window cancels the download through
				// closing.Token.
				await Task.Run(() => ModelDownload.InstallAsync(progress, closing.Token));
				PostStatus("Offline AI installed. Restart the bot to enable conversations.");
			} catch (OperationCanceledException) {
				PostStatus("Offline AI download stopped.");
			} catch (Exception exception) when (exception is HttpRequestException or IOException or UnauthorizedAccessException or InvalidDataException or TimeoutException) {
				PostStatus("Offline AI unavailable: " + exception.Message);
			}
		};
		buttons.Controls.AddRange(new Control[] { start, trial, stop, internet, configuration, refreshConfig, installAi });
		layout.Controls.Add(buttons, 0, 4);
		layout.Controls.Add(status, 0, 5);
		layout.Controls.Add(log, 0, 6);
		Controls.Add(layout);
		MenuStrip menu = new();
		menu.Items.Add(languageMenu);
		MainMenuStrip = menu;
		Controls.Add(menu);
		PopulateLanguages();
		languageMenu.DropDownOpening += async (_, _) => {
			// Fetches the catalog lazily on the first opening of the menu; a failed fetch leaves
			// the flag false, so the next opening tries again.
			if (languageCatalogLoaded || loadingLanguageCatalog) return;
			loadingLanguageCatalog = true;
			try { await languages.RefreshCatalogAsync(); if (IsDisposed) return; languageCatalogLoaded = true; PopulateLanguages(); }
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or HttpRequestException or OperationCanceledException or InvalidDataException or JsonException) { if (!IsDisposed) Append(languages.Text("Could not refresh the language list.")); }
			finally { loadingLanguageCatalog = false; }
		};
		// Records the English text before ApplyLanguage overwrites it.
		foreach (Control control in new Control[] { addressLabel, passwordLabel, showPassword, internet, start, stop, clear, trial, configuration, refreshConfig }) translatedControls.Add(control, control.Text);
		ApplyLanguage();
		status.Text = languages.Text("Ready");
		start.Click += async (_, _) => await RunAsync(false);
		trial.Click += async (_, _) => await RunAsync(true);
		stop.Click += (_, _) => {
			stop.Enabled = false;
			UpdateStatus("Leaving room...");
			running?.Cancel();
		};
		FormClosing += (_, _) => {
			closing.Cancel();
			running?.Cancel();
		};
		try {
			Settings settings = LoadSettings();
			address.Text = settings.Room;
			internet.Checked = settings.InternetSearch;
			// Extra room files alone are enough to start automatically; the run is marked
			// automatic, so the password box is ignored.
			if (settings.AutoStart || RoomFiles.AdditionalRooms(settings, false).Any()) Shown += async (_, _) => await RunAsync(false, true);
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidDataException) { UpdateStatus(exception.Message); }
		Append(languages.Text("To change rooms, choose Stop bot, replace the address and choose Join room."));
		if (!BundledModel.Available) Append("Choose Add offline AI for conversations. Internet search is optional.");
	}
	private void PopulateLanguages() {
		// Copied to an array first because disposing items changes the collection being walked.
		foreach (ToolStripItem item in languageMenu.DropDownItems.Cast<ToolStripItem>().ToArray()) item.Dispose();
		// The first choice sits at the top level, outside the Europe and Worldwide groups.
		languageMenu.DropDownItems.Add(CreateLanguageItem(languages.Choices[0]));
		foreach (string group in new[] { "Europe", "Worldwide" }) {
			ToolStripMenuItem parent = new(languages.Text(group)) { Tag = group };
			foreach (Languages.Choice choice in languages.Choices.Where(choice => choice.Group == group)) parent.DropDownItems.Add(CreateLanguageItem(choice));
			// Empty group submenus are disposed instead of being shown.
			if (parent.DropDownItems.Count > 0) languageMenu.DropDownItems.Add(parent); else parent.Dispose();
		}
	}
	private ToolStripMenuItem CreateLanguageItem(Languages.Choice choice) {
		ToolStripMenuItem item = new(choice.Name) { Checked = languages.Current == choice.Id };
		item.Click += async (_, _) => await SelectLanguageAsync(choice.Id);
		return item;
	}
	private void ApplyLanguage() {
		foreach (KeyValuePair<Control, string> entry in translatedControls) entry.Key.Text = languages.Text(entry.Value);
		address.PlaceholderText = languages.Text("Full WinMX room address");
		roomPassword.PlaceholderText = languages.Text("Password only");
		roomPassword.AccessibleName = languages.Text("Room login password");
		languageMenu.Text = languages.Text("Language");
		// Only the "ar" and "he-IL" ids switch the window to right-to-left. The address and
		// password boxes are set back to left-to-right.
		bool leftToRight = languages.Current is not "ar" and not "he-IL";
		RightToLeft = leftToRight ? RightToLeft.No : RightToLeft.Yes;
		RightToLeftLayout = !leftToRight;
		address.RightToLeft = roomPassword.RightToLeft = RightToLeft.No;
		// Rebuilt so group names are translated again and the checkmark follows the current
		// language.
		PopulateLanguages();
	}
	private async Task SelectLanguageAsync(string id) {
		// Disabled while a pack loads, so two selections cannot overlap.
		languageMenu.Enabled = false;
		try { await languages.SelectAsync(id); if (IsDisposed) return; ApplyLanguage(); UpdateStatus("Language applied."); }
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or HttpRequestException or OperationCanceledException or InvalidDataException or JsonException) { if (!IsDisposed) UpdateStatus("Could not load the language pack. Try again."); }
		finally { if (!IsDisposed) languageMenu.Enabled = true; }
	}
	private static Settings LoadSettings() {
		string standard = Path.Combine(AppContext.BaseDirectory, "aimx.json");
		// A file named aimx.json beside the executable takes precedence over Advanced Settings.json
		// in the configuration folder.
		if (!File.Exists(standard)) standard = Path.Combine(RoomFiles.DirectoryPath, "Advanced Settings.json");
		return RoomFiles.Load(standard);
	}
	/// <summary>
	/// Only rooms already in the active map are updated. A room found only in the reloaded files is
	/// not started, and a room missing from them keeps its old settings.
	/// </summary>
	private void RefreshConfiguration() {
		try {
			Settings primary = LoadSettings();
			// DistinctBy keeps the first profile for each address, so ToDictionary cannot fail on
			// duplicate rooms that differ only in case.
			Dictionary<string, Settings> reloaded = RoomFiles.AdditionalRooms(primary, true)
				.DistinctBy(profile => profile.Room, StringComparer.OrdinalIgnoreCase)
				.ToDictionary(profile => profile.Room, StringComparer.OrdinalIgnoreCase);
			// A copy of the active map, so the published map is never changed in place while
			// connections read it.
			Dictionary<string, Settings> next = new(Volatile.Read(in activeSettings), StringComparer.OrdinalIgnoreCase);
			foreach (string room in next.Keys.ToArray()) {
				// The typed room keeps its own address, and the saved password source only when it is
				// the saved room, as in RunAsync.
				Settings? profile = room.Equals(primaryRoom, StringComparison.OrdinalIgnoreCase) ? primary with { Room = room, RoomPasswordEnvironment = string.Equals(room, primary.Room, StringComparison.OrdinalIgnoreCase) ? primary.RoomPasswordEnvironment : null } : reloaded.GetValueOrDefault(room);
				if (profile is not null) next[room] = profile;
			}
			// Every profile is validated before the new map is published, so a failure leaves the
			// running rooms on their previous settings.
			Program.ValidateRoomContent(primary);
			foreach (Settings profile in next.Values) Program.ValidateRoomContent(profile);
			Volatile.Write(ref activeSettings, next);
			// The checkbox follows the saved value even though running rooms take the value from
			// their own profiles.
			internet.Checked = primary.InternetSearch;
			UpdateStatus(running is null ? "Configuration checked. Saved settings will be used on the next join." : "Configuration refreshed. Active room connections kept.");
		} catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidDataException) { UpdateStatus("Configuration refresh failed: " + exception.Message); }
	}
	private async Task RunAsync(bool demo, bool automatic = false) {
		using CancellationTokenSource cancellation = new();
		// Each run gets its own source, disposed at the end of this method; finally sets running
		// back to null first.
		running = cancellation;
		SetRunning(true);
		try {
			Settings loaded = LoadSettings();
			if (demo) {
				UpdateStatus("Starting private demo");
				await DemoAsync(loaded, cancellation.Token);
				UpdateStatus("Private demo passed");
				return;
			}
			string room = address.Text.Trim();
			// Automatic starts ignore the box, and an empty box gives null rather than an empty
			// password.
			string? typedPassword = automatic || roomPassword.TextLength == 0 ? null : roomPassword.Text;
			// Cleared at once, so the password does not stay on screen during the run.
			roomPassword.Clear();
			// The saved password source applies only when the typed room equals the saved room.
			// For example, if the saved room is A and B is typed, it becomes null, so A's source
			// is never used for B.
			Settings configured = loaded with { Room = room, InternetSearch = internet.Checked, RoomPasswordEnvironment = string.Equals(room, loaded.Room, StringComparison.OrdinalIgnoreCase) ? loaded.RoomPasswordEnvironment : null };
			// Manual runs join only the typed room. Automatic runs join the additional rooms, plus
			// the typed room when AutoStart is set.
			List<Settings> profiles = automatic ? RoomFiles.AdditionalRooms(configured, false).ToList() : new();
			if (!automatic || configured.AutoStart) {
				primaryRoom = configured.Room;
				// Inserted first, so DistinctBy keeps this profile over a matching entry among the
				// additional rooms.
				profiles.Insert(0, configured);
			}
			Dictionary<string, Settings> loadedRooms = profiles.DistinctBy(profile => profile.Room, StringComparer.OrdinalIgnoreCase).ToDictionary(profile => profile.Room, StringComparer.OrdinalIgnoreCase);
			Volatile.Write(ref activeSettings, loadedRooms);
			await Task.WhenAll(loadedRooms.Values.Select(profile => Task.Run(async () => {
				Action<string> post = message => PostStatus(profile.Room + ": " + languages.Text(message));
				// Reads the latest published map on each call, and falls back to the profile the
				// connection started with once its room is no longer in the map.
				Func<Settings> current = () => Volatile.Read(ref activeSettings).GetValueOrDefault(profile.Room, profile);
				try {
					// The typed password is shared by all tasks, but it is null in automatic runs,
					// and manual runs hold a single room.
					await Program.RunAsync(profile, post, cancellation.Token, password: typedPassword, currentSettings: current, answerWithAi: BundledModel.Available ? BundledModel.AnswerAsync : null, interfaceText: languages.Text);
				}
				catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
				catch (Exception exception) { PostLog(profile.Room + ": " + exception.Message); }
			}, cancellation.Token)));
			UpdateStatus(cancellation.IsCancellationRequested ? "Stopped. Enter another room address to join." : "Room disconnected.");
			// On a normal disconnect the finally block alone re-enables the controls; after Stop
			// the address is also selected for replacement.
			if (cancellation.IsCancellationRequested && !IsDisposed) {
				SetRunning(false);
				address.Focus();
				address.SelectAll();
			}
		}
		catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { UpdateStatus("Stopped"); }
		catch (Exception exception) {
			UpdateStatus("Could not run AIMX");
			Append(exception is System.Net.Sockets.SocketException && !demo ? "Could not connect. Start your room server and check the full room address. Run private demo to test AIMX locally." : exception.Message);
		}
		finally {
			running = null;
			primaryRoom = null;
			// An empty map, so later callbacks fall back to their own start profiles.
			Volatile.Write(ref activeSettings, new(StringComparer.OrdinalIgnoreCase));
			if (!IsDisposed) SetRunning(false);
		}
	}

	/// <summary>
	/// Hosts a private room on the loopback address and runs the bot against it, then connects a
	/// guest. It waits for the greeting, sends TRIGGERS and waits for the reply, all within a
	/// 12-second limit that also follows the caller's token.
	/// </summary>
	private async Task DemoAsync(Settings settings, CancellationToken token) {
		using HostedRoom room = new("AIMX Private Demo", "", false);
		using CancellationTokenSource lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
		lifetime.CancelAfter(TimeSpan.FromSeconds(12));
		CancellationToken ct = lifetime.Token;
		string localAddress = room.AddressFor(IPAddress.Loopback);
		TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
		TaskCompletionSource greeted = new(TaskCreationOptions.RunContinuationsAsynchronously);
		TaskCompletionSource answered = new(TaskCreationOptions.RunContinuationsAsynchronously);
		// Login, AI, internet search and join steps are removed, and a fixed greeting and trigger
		// are set, so the exchange is predictable.
		Settings trialSettings = settings with { Room = localAddress, BotLogin = null, AiModel = null, InternetSearch = false, ShareChecks = false, LoginCommand = null, JoinMessage = null, RoomPasswordEnvironment = null, Greetings = new[] { "Welcome, {name}!" }, Triggers = new Dictionary<string, string> { ["!room"] = "Private demo room." } };
		// The bot's status callback marks it ready when it reports "Joined room".
		Task bot = Task.Run(() => Program.RunAsync(trialSettings, message => { if (message == "Joined room") ready.TrySetResult(); }, ct), ct);
		Task? guest = null;
		try {
			// The outer await takes whichever task ends first. If the bot fails before joining,
			// the inner await rethrows that failure instead of waiting for the timeout.
			await await Task.WhenAny(bot, ready.Task.WaitAsync(ct));
			RoomSession visitor = new(new WinMxChatCipher());
			// Only type 201 messages carrying "[AIMX]" are logged. The greeting check expects the
			// name "DemoGuest", and either "TRIGGERS" or "Commands: " counts as the answer.
			guest = Task.Run(() => visitor.RunAsync(RoomAddress.Endpoint(localAddress), localAddress, "DemoGuest001_00001", message => { if (message.Type == 201 && message.Text.Contains("[AIMX]", StringComparison.Ordinal)) { PostLog(ChatColours.PlainText(message.Text)); if (message.Text.EndsWith("Welcome, DemoGuest!")) greeted.TrySetResult(); if (message.Text.Contains("TRIGGERS", StringComparison.Ordinal) || message.Text.Contains("Commands: ", StringComparison.Ordinal)) answered.TrySetResult(); } }, ct), ct);
			await greeted.Task.WaitAsync(ct);
			Append("DemoGuest: TRIGGERS");
			await visitor.SendTextAsync("TRIGGERS", ct);
			await answered.Task.WaitAsync(ct);
		}
		finally {
			// Cancelling stops both the bot and the guest, even after success, and both are
			// awaited so neither outlives the hosted room disposed on return.
			await lifetime.CancelAsync();
			// Cancellation is swallowed only when this demo's token caused it; other failures
			// still propagate.
			try { await Task.WhenAll(bot, guest ?? Task.CompletedTask); } catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
		}
	}
	/// <summary>
	/// While active, only Stop bot is enabled among these controls; idle reverses this.
	/// </summary>
	private void SetRunning(bool active) { clear.Enabled = internet.Enabled = !active; roomPassword.Enabled = address.Enabled = trial.Enabled = start.Enabled = !active; stop.Enabled = active; installAi.Enabled = !active; }
	/// <summary>
	/// BeginInvoke needs a window handle, so messages posted before the handle exists or after
	/// disposal are dropped.
	/// </summary>
	private void PostStatus(string message) { if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() => UpdateStatus(message))); }
	private void PostLog(string message) { if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() => Append(message))); }
	/// <summary>
	/// The translated text is shown in the status label and also appended to the log.
	/// </summary>
	private void UpdateStatus(string message) { if (IsDisposed) return; status.Text = languages.Text(message); Append(status.Text); }
	private void Append(string message) { if (!IsDisposed) log.AppendText(message + Environment.NewLine); }
}
}
