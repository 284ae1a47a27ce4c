/*
 * Runs the Windows screensaver protocol inside the same executable and writes the per-user
 * screensaver settings. Run treats /p as a no-op, opens the normal app for /c, and for /s renders
 * the page into screensaver.html, covering every display with a topmost WebView2 window until
 * input arrives. Apply points SCRNSAVE.EXE at a .scr twin of the executable, which RefreshScr
 * keeps in step. A named mutex marks a running saver, so a second /s exits and IsRunning can
 * detect it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace DesktopStyler;

static class Screensaver
{
    const string DesktopKey = @"HKEY_CURRENT_USER\Control Panel\Desktop";
    const string RunningName = @"Local\DesktopStyler.Screensaver";

    // The .scr is a hard link to the running .exe where possible, otherwise a copy.
    public static string ScrPath => Path.ChangeExtension(Environment.ProcessPath!, ".scr");

    /// <summary>
    /// Matches a first argument such as "/s", "/P" or "/c:1234"; "/s5" does not match, because
    /// digits are allowed only after a colon.
    /// </summary>
    public static bool IsScreensaverArgs(string[] args) =>
        args.Length > 0 && System.Text.RegularExpressions.Regex.IsMatch(args[0], @"^/[scpSCP](:\d*)?$");

    public static void Run(string[] args)
    {
        // The regex guarantees a second character, which selects the mode.
        var mode = char.ToLowerInvariant(args[0][1]);
        if (mode == 'p') return;
        // For configure, the .exe next to this path is started, so the settings window opens as
        // the normal app.
        if (mode == 'c') { Process.Start(new ProcessStartInfo(Path.ChangeExtension(
            Environment.ProcessPath!, ".exe")) { UseShellExecute = true }); return; }

        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        var s = Settings.Load();
        // When PreviewMedia gives null, the still wallpaper is used; the third argument tells Html
        // whether the media is the configured wallpaper.
        var media = WallpaperHost.PreviewMedia(s) ?? Tweaks.StillWallpaper();
        Directory.CreateDirectory(Settings.Dir);
        // Each SaverForm loads this file through app.local, which maps to Settings.Dir, so it is
        // written before any window is created.
        File.WriteAllText(Path.Combine(Settings.Dir, "screensaver.html"),
            WallpaperHost.Html(s, media, media == s.Wallpaper));

        using var mutex = new Mutex(true, RunningName, out bool first);
        if (!first) return;

        // The clock appears on the primary display, or on every display when ClockAllScreens is
        // set.
        var forms = Display.All().Select(sc => new SaverForm(sc, media,
            sc.Primary || s.ClockAllScreens)).ToList();
        // forms[0] is shown by Application.Run, so only the others are shown here.
        foreach (var f in forms.Skip(1)) f.Show();
        var start = Environment.TickCount64;
        uint baseline = LastInput();
        bool endedByInput = false;
        bool screenOff = false;
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            // For the first 1.5 seconds the baseline follows the latest input, so a mouse move or
            // key release during launch doesn't end the saver; after that, any new input tick
            // exits.
            if (Environment.TickCount64 - start < 1500)
            {
                baseline = LastInput();
                return;
            }
            if (LastInput() != baseline) { endedByInput = true; Application.Exit(); return; }
            // The screen-off delay depends on whether the PC runs on battery; zero or less
            // disables it, and screenOff makes the call happen once per run.
            var after = IdleTimeouts.ScreenOffSeconds(Native.OnBattery());
            if (!screenOff && after > 0 && IdleTimeouts.IdleSeconds() >= after)
            { screenOff = true; IdleTimeouts.TurnScreenOff(); }
        };
        timer.Start();
        Cursor.Hide();
        Application.Run(forms[0]);
        // The lock happens only when input ended the saver; a SaverForm load failure also exits
        // the loop but leaves endedByInput false.
        if (endedByInput && s.ScreensaverLock) Native.LockWorkStation();
    }

    public static bool IsRunning()
    {
        // Only probes the mutex name and disposes the handle at once, without taking ownership.
        if (!Mutex.TryOpenExisting(RunningName, out var m)) return false;
        m.Dispose();
        return true;
    }

    /// <summary>
    /// Either file takes the screensaver path in Main because /s is its first argument.
    /// </summary>
    public static void Start() => Process.Start(new ProcessStartInfo(
        File.Exists(ScrPath) ? ScrPath : Environment.ProcessPath!, "/s") { UseShellExecute = false });

    static uint LastInput()
    {
        // GetLastInputInfo needs cbSize set to the structure's size; dwTime is a tick count that
        // is only compared for equality.
        var info = new Native.LASTINPUTINFO { cbSize = 8 };
        Native.GetLastInputInfo(ref info);
        return info.dwTime;
    }

    public static void Apply(Settings s)
    {
        // A missing value reads as "" and never matches, so turning the option off leaves another
        // program's screensaver in place.
        bool installedByUs = string.Equals(Registry.GetValue(DesktopKey, "SCRNSAVE.EXE", "") as string,
            ScrPath, StringComparison.OrdinalIgnoreCase);
        if (s.ScreensaverOn)
        {
            RefreshScr();
            // Zero or a negative value becomes 1 minute (60 s); 200 becomes 120 minutes (7200 s).
            int timeout = Math.Clamp(s.ScreensaverMinutes, 1, 120) * 60;
            Registry.SetValue(DesktopKey, "SCRNSAVE.EXE", ScrPath);
            Registry.SetValue(DesktopKey, "ScreenSaveTimeOut", timeout.ToString());
            Registry.SetValue(DesktopKey, "ScreenSaverIsSecure", s.ScreensaverLock ? "1" : "0");
            Registry.SetValue(DesktopKey, "ScreenSaveActive", "1");
            // The registry values persist the choice, while these calls apply it to the current
            // session.
            Native.SystemParametersInfo(15 /*SPI_SETSCREENSAVETIMEOUT*/, (uint)timeout, null, 2);
            Native.SystemParametersInfo(119 /*SPI_SETSCREENSAVESECURE*/, s.ScreensaverLock ? 1u : 0u, null, 2);
            Native.SystemParametersInfo(17 /*SPI_SETSCREENSAVEACTIVE*/, 1, null, 2);
        }
        else if (installedByUs)
        {
            using (var k = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", true))
                k?.DeleteValue("SCRNSAVE.EXE", false);
            Registry.SetValue(DesktopKey, "ScreenSaveActive", "0");
            Native.SystemParametersInfo(17, 0, null, 2);
        }
    }

    /// <summary>
    /// Skips the work when the .scr already matches the executable's last-write time and length,
    /// which a hard link always does. Otherwise it recreates the link, falling back to a copy. If
    /// the old .scr can't be deleted, it is left as it is.
    /// </summary>
    static void RefreshScr()
    {
        var exe = Environment.ProcessPath!;
        var scr = ScrPath;
        if (File.Exists(scr) && File.GetLastWriteTimeUtc(scr) == File.GetLastWriteTimeUtc(exe)
            && new FileInfo(scr).Length == new FileInfo(exe).Length) return;
        try { File.Delete(scr); } catch { return; }
        if (!Native.CreateHardLink(scr, exe, 0)) File.Copy(exe, scr, overwrite: true);
    }

    public static void Preview() => Process.Start(new ProcessStartInfo(
        Environment.ProcessPath!, "/s") { UseShellExecute = false });

    /// <summary>
    /// A borderless, topmost black window sized to one display, hosting a web view that shows the
    /// screensaver page.
    /// </summary>
    class SaverForm : Form
    {
        public SaverForm(Display screen, string media, bool clock)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = screen.Bounds;
            TopMost = true;
            ShowInTaskbar = false;
            BackColor = System.Drawing.Color.Black;
            var wv = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = System.Drawing.Color.Black };
            Controls.Add(wv);
            Load += async (_, _) =>
            {
                try
                {
                    // Web setup runs in Load, after the window handle exists.
                    await wv.EnsureCoreWebView2Async(await Web.Env());
                    wv.CoreWebView2.SetVirtualHostNameToFolderMapping("app.local",
                        Settings.Dir, CoreWebView2HostResourceAccessKind.Allow);
                    // media.local exposes only the media file's folder, and the mapping is skipped
                    // when there is no media.
                    if (!string.IsNullOrEmpty(media))
                        wv.CoreWebView2.SetVirtualHostNameToFolderMapping("media.local",
                            Path.GetDirectoryName(media)!, CoreWebView2HostResourceAccessKind.Allow);
                    // The "?main" query marks the windows that should show the clock.
                    wv.CoreWebView2.Navigate("https://app.local/screensaver.html" + (clock ? "?main" : ""));
                }
                catch (Exception ex) { WallpaperHost.Log("screensaver failed: " + ex.Message); Application.Exit(); }
            };
        }
    }
}
