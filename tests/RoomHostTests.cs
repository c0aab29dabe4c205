/*
 * Checks the room host as a whole: its built-in self test, the parser for its settings file, and a
 * real host process started from such a file. The process test waits for the host to print its
 * room's address, joins as a guest, and claims host rights with the key the host wrote to its
 * directory. It then interrupts the process and expects an exit code of 0.
 */
using System.Diagnostics;
using System.Threading.Channels;
using WinMX.Core;

public class RoomHostTests
{
    [Fact]
    public async Task SelfTestPasses() => await RoomTest.RunAsync();

    [Fact]
    public void SettingsFileReadsSectionsAndNotesAndRefusesBadValues()
    {
        // The text mixes a # note line, trailing notes after values, topic colour codes that also
        // contain #, and a CRLF line ending, all of which must parse.
        const string text = "# LORDALIX\n[Server]\nServer address = auto  # note\nAllow remote guests = 1\r\n" +
                            "[Room 1]\nChannel name = Main\nTCP port = 0\nTopic = #c4#Red #c1#Blue  # note\nBot compatibility = ouka\n" +
                            "[Room 1 Account 1]\nLogin = helper\nRole = Cohost\nKey environment = HELPER_KEY\n";
        var configuration = ConfigFile.Read(text);
        var room = Assert.Single(configuration.Rooms);
        // The value 1 reads as true, and with no cache section PeerCache stays null.
        Assert.Equal(("auto", true, (CacheConfig?)null), (configuration.Address, configuration.AllowRemote, configuration.PeerCache));
        // The trailing note is dropped from the topic while its colour codes stay. The lower-case
        // "ouka" maps to the enum member, and visibility access, which is not given, comes out as
        // Admin.
        Assert.Equal(("#c4#Red #c1#Blue", BotCompatibility.Ouka, RoomAccess.Admin), (room.Topic, room.BotCompatibility, room.VisibilityAccess));
        Assert.Equal(("helper", RoomAccess.Cohost, "HELPER_KEY"), (room.Accounts![0].Login, room.Accounts[0].Role, room.Accounts[0].KeyEnvironment));
        // Each bad line is refused as a whole: a value out of range, an unknown label or section, a repeated label.
        foreach (string bad in new[] { "Capacity = 601", "Colour = red", "[Room 1 Guest]", "TCP port = 1" })
            Assert.Throws<FormatException>(() => ConfigFile.Read(text.Replace("Channel name = Main", "Channel name = Main\n" + bad)));
    }

    [Fact]
    public async Task HostStartsFromSettingsFileAndAdmitsAGuest()
    {
        string directory = Directory.CreateTempSubdirectory("lordalix-test-").FullName;
        // TCP port 0 lets the host pick a free port, so the address has to be read from its
        // output.
        File.WriteAllText(Path.Combine(directory, "Room Host.ini"), "[Server]\nServer address = 127.0.0.1\n[Room 1]\nChannel name = Started Room\nTCP port = 0\n");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // env restores Ctrl+C (SIGINT) for the host even when this runner was started with it ignored.
        var start = new ProcessStartInfo("env") { RedirectStandardOutput = true, RedirectStandardError = true };
        // Runs the assembly holding ConfigFile through dotnet, with the settings file path as its
        // argument.
        foreach (string argument in new[] { "--default-signal=INT", "dotnet", typeof(ConfigFile).Assembly.Location }) start.ArgumentList.Add(argument);
        start.ArgumentList.Add(Path.Combine(directory, "Room Host.ini"));
        using var host = Process.Start(start)!;
        try
        {
            string? line, address = null;
            // The loop ends on the address line or when the output closes; if the output closes
            // first, address stays null and the assertion fails.
            while (address is null && (line = await host.StandardOutput.ReadLineAsync(timeout.Token)) is not null)
                if (line.Contains("Started Room: ")) address = line[(line.IndexOf("Started Room: ") + 14)..];
            Assert.NotNull(address);
            var inbox = Channel.CreateUnbounded<RoomMessage>();
            var guest = new RoomSession(new WinMxChatCipher(false));
            var run = guest.RunAsync(RoomAddress.Endpoint(address), address, "Guest001_00001", message => inbox.Writer.TryWrite(message), timeout.Token);
            while ((await inbox.Reader.ReadAsync(timeout.Token)).Type != 102) { }
            // The host writes its key to Host Key.txt beside the settings file; logging in with
            // that key makes the guest the room host.
            await guest.SendTextAsync("/login " + File.ReadAllText(Path.Combine(directory, "Host Key.txt")).Trim(), timeout.Token);
            while ((await inbox.Reader.ReadAsync(timeout.Token)).Text != "You are the room host.") { }
            // Ctrl+C arrives as SIGINT; the host stops and exits with 0.
            Process.Start("kill", ["-INT", host.Id.ToString()]).WaitForExit();
            await host.WaitForExitAsync(timeout.Token);
            Assert.Equal(0, host.ExitCode);
            // Cancelling ends the guest session; the exceptions it may end with are expected here
            // and ignored.
            await timeout.CancelAsync();
            try { await run; }
            catch (Exception exception) when (exception is OperationCanceledException or EndOfStreamException or IOException) { }
        }
        finally
        {
            // Kills the host if an assertion failed before it exited, so no process outlives the
            // test.
            if (!host.HasExited) host.Kill();
            Directory.Delete(directory, true);
        }
    }
}
