/*
 * Dispatches on the command line: self-test, screensaver, install and uninstall modes each run and
 * return before the normal app starts. Otherwise it applies test overrides, checks for the
 * WebView2 runtime and may offer a first-run install. It then enforces one instance per session
 * through a named mutex. Two named auto-reset events let a later launch ask the first instance to
 * show its window or quit. Only the first instance runs the App message loop, and the taskbar is
 * unhidden when that loop ends, even if it throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace DesktopStyler;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // The self-test writes PASS or the exception message to selftest.txt and exits with code 1
        // on failure, so a script can check either the file or the exit code.
        if (args.Contains("--selftest"))
        {
            var log = Path.Combine(Settings.Dir, "selftest.txt");
            Directory.CreateDirectory(Settings.Dir);
            try { SelfTest.Run(); File.WriteAllText(log, "PASS"); }
            catch (Exception ex) { File.WriteAllText(log, ex.Message); Environment.Exit(1); }
            return;
        }
        // Checked first because Windows starts a screensaver with a switch such as /s as the first
        // argument.
        if (Screensaver.IsScreensaverArgs(args)) { Screensaver.Run(args); return; }
        if (args.Contains("--install")) { Installer.Install(args.Contains("--quiet")); return; }
        if (args.Contains("--uninstall"))
            { Installer.Uninstall(args.Contains("--quiet"), args.Contains("--purge")); return; }

        // "--test-screens 3" sets TestSplit to 3 and "--test-screens 9" clamps to 4; a missing or
        // non-numeric value leaves it unset.
        var split = Array.IndexOf(args, "--test-screens");
        if (split >= 0 && split + 1 < args.Length && int.TryParse(args[split + 1], out var n))
            Display.TestSplit = Math.Clamp(n, 2, 4);
        var idle = Array.IndexOf(args, "--test-idle");
        // "--test-idle 2" is raised to 5 seconds, and anything above 600 is capped at 600.
        if (idle >= 0 && idle + 1 < args.Length && int.TryParse(args[idle + 1], out var t))
            App.TestIdleSeconds = Math.Clamp(t, 5, 600);

        if (!WebViewReady()) return;

        if (args.Contains("--uitest"))
        {
            // Takes the argument right after --uitest unless it is another switch, so "--uitest
            // --download" falls back to the uitest folder under the settings directory.
            MainForm.UiTestDir = args.SkipWhile(a => a != "--uitest").Skip(1).Take(1)
                .FirstOrDefault(a => !a.StartsWith("--")) ?? Path.Combine(Settings.Dir, "uitest");
            MainForm.UiTestDownload = args.Contains("--download");
        }
        // OfferInstall declines whenever any argument is present, so only a bare launch can show
        // the install prompt.
        if (Installer.OfferInstall(args)) return;
        using var mutex = new Mutex(true, @"Local\DesktopStyler", out bool first);
        using var show = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\DesktopStyler.Show");
        using var quit = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\DesktopStyler.Quit");
        // If this is the first instance there is nothing to stop, and it just exits.
        if (args.Contains("--quit")) { if (!first) quit.Set(); return; }
        // A later plain launch brings the running window forward; a --tray launch exits silently.
        if (!first) { if (!args.Contains("--tray")) show.Set(); return; }

        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        try { Application.Run(new App(showWindow: !args.Contains("--tray"), show, quit)); }
        finally { Taskbar.Unhide(); }
    }

    /// <summary>
    /// Returns true when any WebView2 runtime version can be found; otherwise it offers the
    /// download page and returns false so Main exits.
    /// </summary>
    static bool WebViewReady()
    {
        try { CoreWebView2Environment.GetAvailableBrowserVersionString(); return true; }
        catch (WebView2RuntimeNotFoundException)
        {
            if (MessageBox.Show("Astra Desk needs the Microsoft Edge WebView2 Runtime, which isn't " +
                "installed on this PC.\n\nOpen the download page now?", "Astra Desk",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    "https://developer.microsoft.com/microsoft-edge/webview2/") { UseShellExecute = true });
            return false;
        }
    }
}
