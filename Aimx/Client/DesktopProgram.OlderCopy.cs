using SyleVio.Updates;

namespace Aimx.Client;

internal static class DesktopProgram
{
    [System.Runtime.InteropServices.DllImport("shell32.dll", EntryPoint = "SetCurrentProcessExplicitAppUserModelID", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    [System.STAThread]
    private static void Main(string[] args)
    {
        // Sets the taskbar AppUserModelID. It must be set before the taskbar first indexes the
        // window, which otherwise groups the program as its default executable name.
        SetCurrentProcessExplicitAppUserModelID("SyleVio.AIMX");
        ApplicationConfiguration.Initialize();
        // The self-test runs and exits before the icon or window is created.
        if (args is [ "--self-test" ])
        {
            SelfTest.RunAsync().GetAwaiter().GetResult();
            return;
        }
        // The icon is an embedded resource that must be named exactly AIMX.ico.
        using var stream = typeof(DesktopProgram).Assembly.GetManifestResourceStream("AIMX.ico");
        using var icon = new Icon(stream!);
        using var window = new BotWindow { Icon = icon };
        // The update check starts once the window is first shown rather than delaying its
        // appearance.
        window.Shown += async (_, _) =>
            await StartupUpdate.NotifyWindowAsync(window, "aimx", 7, "AIMX", "aimx-bot.html");
        System.Windows.Forms.Application.Run(window);
    }
}
