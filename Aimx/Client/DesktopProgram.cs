/*
 * Starts the desktop bot. It tags the process for taskbar grouping, then either runs one of
 * several command-line self-tests and exits, or loads the embedded icon, opens the main BotWindow
 * and runs the message loop. The self-tests block on their tasks and return before the normal
 * window is built.
 */
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using SyleVio.Updates;

namespace Aimx.Client;

internal static class DesktopProgram {
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    [STAThread]
    private static void Main(string[] args) {
        // This is set before any window is created so that the taskbar groups the windows under
        // this ID. Only Windows has the call.
        if (OperatingSystem.IsWindows()) SetCurrentProcessExplicitAppUserModelID("SyleVio.AIMX");
        ApplicationConfiguration.Initialize();
        if (args is [ "--self-test" ]) { SelfTest.RunAsync().GetAwaiter().GetResult(); return; }
        if (args is [ "--self-test-languages", { } outputDirectory ]) {
            Directory.CreateDirectory(outputDirectory);
            // A new GUID-named folder under the output directory gives each run a starting point
            // with no saved language selection.
            var testDirectory = Path.Combine(outputDirectory, Guid.NewGuid().ToString("N"));
            var languages = new Languages(testDirectory);
            languages.RefreshCatalogAsync().GetAwaiter().GetResult();
            // Fewer than 20 catalog entries is treated as a failed download.
            if (languages.Choices.Count < 20) throw new InvalidDataException("Incomplete online language catalog.");
            foreach (var (id, expected) in new[] { ("nl-NL", "Taal"), ("de-CH", "Sprache"), ("es-ES", "Idioma"), ("ja-JP", "言語"), ("en", "Language") }) {
                languages.SelectAsync(id).GetAwaiter().GetResult();
                // The window gets a second Languages on the same folder, so the check proves the
                // selection was saved and reloaded, not just held in memory.
                using var window = new BotWindow(new Languages(testDirectory));
                if (window.MainMenuStrip?.Items[0].Text != expected) throw new InvalidDataException("AIMX did not apply " + id + ".");
                using var image = new Bitmap(window.Width, window.Height);
                window.StartPosition = FormStartPosition.Manual;
                // The window is shown far off-screen and kept out of the taskbar so the screenshot
                // needs no visible window; DoEvents and PerformLayout let it lay out before
                // drawing.
                window.Location = new Point(-12000, -12000);
                window.ShowInTaskbar = false;
                window.Show();
                System.Windows.Forms.Application.DoEvents();
                window.PerformLayout();
                window.DrawToBitmap(image, new Rectangle(Point.Empty, window.Size));
                image.Save(Path.Combine(outputDirectory, "aimx-" + id + ".png"));
            }
            Console.WriteLine("PASS downloaded Dutch and Swiss German, loaded the saved selection and returned to English.");
            return;
        }
        if (args is [ "--self-test-install-ai" ]) { _ = ModelDownload.InstallAsync(new Progress<int>(), CancellationToken.None).GetAwaiter().GetResult(); BundledModel.SelfTestAsync().GetAwaiter().GetResult(); return; }
        if (args is [ "--self-test-ai" ]) { BundledModel.SelfTestAsync().GetAwaiter().GetResult(); return; }
        using var iconStream = typeof(DesktopProgram).Assembly.GetManifestResourceStream("AIMX.ico");
        using var icon = new Icon(iconStream!);
        using var botWindow = new BotWindow(null) { Icon = icon };
        // The update check runs once the window has first been shown, without holding up startup.
        botWindow.Shown += async (_, _) => await StartupUpdate.NotifyWindowAsync(botWindow, "aimx", 7, "AIMX", "aimx-bot.html");
        System.Windows.Forms.Application.Run(botWindow);
    }
}
