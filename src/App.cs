using Microsoft.Win32;

namespace DesktopStyler;

/// <summary>Settings saved on disk.</summary>
internal class Settings
{
    public string TaskbarMode { get; set; } = "Normal";   // Normal | AutoHide | Custom

    // The custom bar's elements, split into the three zones. Each holds element ids.
    public int BarOpacity { get; set; } = 92;
    public List<string> BarLeft { get; set; } = [];
    public List<string> BarCenter { get; set; } = [];
    public List<string> BarRight { get; set; } = [];
    public List<string> PinnedApps { get; set; } = [];
    public string Wallpaper { get; set; } = "";
    public bool WallpaperEnabled { get; set; }
    public string WallpaperMotion { get; set; } = "none";   // none | drift | gallery
    public string WallpaperOverlay { get; set; } = "dim50";
    public string WallpaperSpeed { get; set; } = "auto";      // slow | auto | fast

    public string ClockStyle { get; set; } = "clock";        // clock | digital | word | text
    public string ClockPosition { get; set; } = "center";    // a 3x3 grid key: top-center, bottom-left ...
    public string ClockSize { get; set; } = "medium";        // small | medium | large
    public bool Clock24h { get; set; }
    public bool ClockDate { get; set; }
    public bool LockSync { get; set; } = false;
    public bool ClockAllScreens { get; set; } = true;
    public bool PauseFullscreen { get; set; } = true;
    public bool PauseOnBattery { get; set; } = true;
    public bool PauseMaximized { get; set; } = false;

    // Playlist: rotate through a folder of wallpapers on a timer.
    public string PlaylistFolder { get; set; } = "";   // blank = the downloaded wallpapers
    /// <summary>
    /// Whole minutes between playlist changes; 0 or less leaves the timer stopped.
    /// </summary>
    public int PlaylistMinutes { get; set; }           // 0 = off
    public bool PlaylistShuffle { get; set; }

    // Screensaver after a stretch of idle time.
    public bool ScreensaverOn { get; set; }
    public int ScreensaverMinutes { get; set; } = 5;
    public bool ScreensaverLock { get; set; } = true;

    public bool Welcomed { get; set; }
    public string PexelsKey { get; set; } = "";
    public string PixabayKey { get; set; } = "";


    public static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DesktopStyler");

    private static string FilePath => Path.Combine(Dir, "settings.json");

    public static Settings Load()
    {
        // A missing or unreadable file gives default settings, with no error raised.
        try { return Parse(File.ReadAllText(FilePath)); }
        catch { return new Settings(); }
    }

    /// <summary>Read settings from json text.</summary>
    public static Settings Parse(string json)
    {
        Settings s;
        // JSON holding only null gives defaults as well, and so does malformed text.
        try { s = System.Text.Json.JsonSerializer.Deserialize<Settings>(json) ?? new Settings(); }
        catch { s = new Settings(); }
        // Old files may hold the removed "Hidden" mode; it maps to "Custom", which hides the
        // system taskbar and draws this app's own bar.
        if (s.TaskbarMode == "Hidden") s.TaskbarMode = "Custom";   // that mode is gone
        return s;
    }

    /// <summary>Split bar elements into zones, dropping ids we don't know (eg after an upgrade)
    /// or any an earlier zone already used.</summary>
    public void SetZones(IEnumerable<string> left, IEnumerable<string> center, IEnumerable<string> right)
    {
        // Ids must name a known Bar element and appear once; the earlier zones win, so an id in
        // both left and right stays only on the left.
        List<string> Clean(IEnumerable<string> ids, IEnumerable<string> taken) =>
            ids.Where(id => Bar.Elements.Any(e => e.Id == id)).Distinct().Except(taken).ToList();
        BarLeft = Clean(left, []);
        BarCenter = Clean(center, BarLeft);
        BarRight = Clean(right, BarLeft.Concat(BarCenter));
    }

    public void Save()
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(FilePath, System.Text.Json.JsonSerializer.Serialize(this,
            new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
    }
}

/// <summary>
/// The app: tray icon, settings window, bar, wallpaper - all on one shared
/// settings model so a change anywhere shows everywhere.
/// </summary>
internal class App : ApplicationContext
{
    private readonly System.Windows.Forms.NotifyIcon tray;
    public readonly Settings S = Settings.Load();
    private readonly WallpaperHost wall = new();
    private readonly List<Bar> bars = [];
    private readonly Hotkeys hotkeys;
    private MainForm? form;
    private bool actedThisIdle;

    public event Action? Changed;

    public IReadOnlyList<(string Group, string Label, bool On)> Shortcuts => hotkeys.List;

    public App(bool showWindow, EventWaitHandle showSignal, EventWaitHandle quitSignal)
    {
        lockTimer.Tick += (_, _) => SyncLockScreen();
        pauseTimer.Tick += (_, _) => CheckPause();
        playlistTimer.Tick += (_, _) => NextWallpaper();

        // Signals from later launches: show the window, or quit. The window handle
        // lives on this thread, so the calls are marshalled onto it.
        var ui = new System.Windows.Forms.Control();
        // Reading Handle forces the window handle to be created on this thread, so BeginInvoke
        // from thread-pool callbacks has a target to marshal onto.
        _ = ui.Handle;
        ThreadPool.RegisterWaitForSingleObject(showSignal, (_, _) => ui.BeginInvoke(ShowForm), null, -1, false);
        // The quit wait is registered to fire once only, while the show wait stays armed for every
        // later launch.
        ThreadPool.RegisterWaitForSingleObject(quitSignal, (_, _) => ui.BeginInvoke(Quit), null, -1, true);

        // make sure the Start menu shortcut exists, so this works without the installer
        try { Tweaks.EnsureStartMenuShortcut(); } catch { }

        // "start with Windows" on - register it now
        if (Tweaks.StartsWithWindows) Tweaks.SetStartWithWindows(true);

        tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = AppIcon.Get(System.Windows.Forms.SystemInformation.SmallIconSize),
            Text = "Astra Desk",
            Visible = true,
            ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip()
        };
        var m = tray.ContextMenuStrip.Items;
        m.Add("Astra Desk settings", null, (_, _) => ShowForm());
        m.Add("Next wallpaper", null, (_, _) => NextWallpaper());
        m.Add("Pause / resume wallpaper", null, (_, _) => TogglePause());
        m.Add(new System.Windows.Forms.ToolStripSeparator());
        m.Add("Tile windows: columns", null, (_, _) => Tiler.Apply("Columns"));
        m.Add("Tile windows: grid", null, (_, _) => Tiler.Apply("Grid"));
        m.Add("Tile windows: main + side", null, (_, _) => Tiler.Apply("Main"));
        m.Add("Show/hide desktop icons", null, (_, _) => Tweaks.SetDesktopIcons(!Tweaks.DesktopIconsVisible));
        m.Add("Custom bar on/off", null, (_, _) => ToggleBar());
        m.Add(new System.Windows.Forms.ToolStripSeparator());
        m.Add("Quit Astra Desk", null, (_, _) => Quit());

        tray.DoubleClick += (_, _) => ShowForm();

        hotkeys = new Hotkeys([
            (System.Windows.Forms.Keys.W, "Next wallpaper", NextWallpaper),
            (System.Windows.Forms.Keys.P, "Pause / resume wallpaper", TogglePause),
            (System.Windows.Forms.Keys.D, "Show / hide desktop icons", () => Tweaks.SetDesktopIcons(!Tweaks.DesktopIconsVisible)),
            (System.Windows.Forms.Keys.B, "Custom bar on / off", ToggleBar),
            (System.Windows.Forms.Keys.T, "Tile windows (grid)", () => Tiler.Apply("Grid")),
            (System.Windows.Forms.Keys.S, "Open Astra Desk", ShowForm),
        ]);

        ApplyTaskbar();
        ApplyWallpaper();
        ApplyPlaylist();
        try { Screensaver.Apply(S); } catch (Exception ex) { WallpaperHost.Log("screensaver setup failed: " + ex.Message); }
        pauseTimer.Start();
        SystemEvents.DisplaySettingsChanged += (_, _) => { ApplyTaskbar(); ApplyWallpaper(); };
        SystemEvents.PowerModeChanged += (_, _) => CheckPause();
        if (showWindow) ShowForm();
    }

    private void ShowForm()
    {
        // The window is created on first use and then reused, so later opens keep its state.
        form ??= new MainForm(this);
        form.Show();
        form.Activate();
    }

    public void Quit() => ExitThread();

    private readonly System.Windows.Forms.Timer pauseTimer = new() { Interval = 2000 };
    private readonly System.Windows.Forms.Timer playlistTimer = new();
    private readonly Random random = new();
    private void ToggleBar()
    {
        S.TaskbarMode = S.TaskbarMode == "Custom" ? "Normal" : "Custom";
        ApplyTaskbar();
        Changed?.Invoke();
    }
    public void ApplyTaskbar()
    {
        // Old bars are closed before new ones are made, so a display change never leaves a
        // duplicate bar behind.
        foreach (var b in bars) b.Close();
        bars.Clear();
        // Custom mode hides the system taskbar and shows one Bar per display in its place; the
        // other modes are passed through as they are.
        Taskbar.Apply(S.TaskbarMode == "Custom" ? "Hidden" : S.TaskbarMode);
        if (S.TaskbarMode == "Custom")
            foreach (var scr in Display.All())
            {
                var b = new Bar(S, scr) { ContextMenuStrip = tray.ContextMenuStrip, OpenSettings = ShowForm };
                b.Show();
                bars.Add(b);
            }
        // Saved after each apply, so the taskbar mode chosen from the tray or a hotkey is kept
        // across restarts.
        S.Save();
    }

    public void RefreshBar()
    {
        foreach (var b in bars) b.Render();
        S.Save();
    }

    /// <summary>Why the wallpaper should pause right now, or null to keep playing.</summary>
    public static string? PauseReasonFor(Settings s, int quns, bool onBattery, bool maximized, bool manual, bool away = false)
    {
        if (manual) return "paused by you";
        // A notification state of 1 is treated as locked or screensaver; states 2 to 4 count as
        // full-screen only when PauseFullscreen is set.
        if (quns == 1) return "the screen is locked or a screensaver is running";
        if (away) return "you're away, so Windows can start the screensaver or turn off the screen";
        if (s.PauseFullscreen && quns is 2 or 3 or 4) return "a full-screen app or game is running";
        if (s.PauseOnBattery && onBattery) return "the PC is on battery";
        if (s.PauseMaximized && maximized) return "a maximized window covers the desktop";
        return null;
    }

    /// <summary>Idle seconds before the screensaver starts, overriding the setting when above zero.</summary>
    public static int TestIdleSeconds;

    /// <summary>True while the wallpaper is stopped because the user hit pause - shown in the UI.</summary>
    public bool ManualPause { get; private set; }
    public string? PauseReason { get; private set; }

    public void CheckPause()
    {
        Native.SHQueryUserNotificationState(out int state);
        bool onBattery = Native.OnBattery();
        nint fg = Native.GetForegroundWindow();
        Native.GetWindowThreadProcessId(fg, out uint fgPid);
        // Only a maximized window of another process on the primary screen counts; this app's own
        // windows and a null foreground handle never pause the wallpaper.
        bool max = fg != 0 && fgPid != (uint)Environment.ProcessId && Native.IsZoomed(fg)
                   && System.Windows.Forms.Screen.FromHandle(fg).Primary;

        uint idle = IdleTimeouts.IdleSeconds();
        int shotAfter = !S.ScreensaverOn ? 0
            : TestIdleSeconds > 0 ? TestIdleSeconds : Math.Clamp(S.ScreensaverMinutes, 1, 120) * 60;
        int offAfter = IdleTimeouts.ScreenOffSeconds(onBattery);
        int pauseAfter = IdleTimeouts.PauseAfter(shotAfter, offAfter);
        bool away = pauseAfter > 0 && idle >= pauseAfter;
        // Under three idle seconds counts as the user being back, which re-arms the one-shot
        // screensaver or screen-off action for the next idle stretch.
        if (idle < 3) actedThisIdle = false;   // they're back - arm the next cycle

        string? act = IdleTimeouts.Action(idle, shotAfter, offAfter, Screensaver.IsRunning(), actedThisIdle);
        if (act != null)
        {
            // Set before acting so the next 2-second tick doesn't start the screensaver or turn
            // the screen off a second time in the same idle stretch.
            actedThisIdle = true;
            WallpaperHost.Log($"idle {idle}s: {(act == "screensaver" ? "starting the screensaver" : "turning the screen off")}");
            if (act == "screensaver") Screensaver.Start();
            else IdleTimeouts.TurnScreenOff();
        }

        var reason = PauseReasonFor(S, state, onBattery, max, ManualPause, away);
        // Always pushed to the host on every tick; only a change of reason is logged and raised,
        // so listeners aren't called every 2 seconds.
        wall.SetPaused(reason != null);
        if (reason == PauseReason) return;
        PauseReason = reason;
        WallpaperHost.Log("wallpaper " + (reason == null ? "playing" : "paused: " + reason));
        Changed?.Invoke();
    }

    public void TogglePause()
    {
        ManualPause = !ManualPause;
        CheckPause();
    }

    /// <summary>Where the playlist's wallpapers come from - your folder, or the downloaded wallpapers' one.</summary>
    public string PlaylistFolder =>
        string.IsNullOrWhiteSpace(S.PlaylistFolder) ? Workshop.Folder : S.PlaylistFolder;

    /// <summary>All the wallpapers in the playlist folder, alphabetical.</summary>
    public List<string> PlaylistFiles()
    {
        if (!Directory.Exists(PlaylistFolder)) return [];
        return Directory.EnumerateFiles(PlaylistFolder).Where(SiteBrowser.IsMediaFile)
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Which wallpaper comes next. Up the list, or random
    /// when shuffle is on, never the same one twice running.</summary>
    public static string? NextInPlaylist(IReadOnlyList<string> files, string current, bool shuffle, Random rnd)
    {
        if (files.Count == 0) return null;
        // The current file is compared without case, so a path differing only in case is not
        // picked again.
        var others = files.Where(f => !string.Equals(f, current, StringComparison.OrdinalIgnoreCase)).ToList();
        // With a single file, that file is returned even though it is the current one.
        if (others.Count == 0) return files[0];   // only one file - nothing else to pick
        if (shuffle) return others[rnd.Next(others.Count)];
        // When the current wallpaper isn't in the list, the index is -1, so the first file comes
        // next.
        int idx = files.ToList().FindIndex(f => string.Equals(f, current, StringComparison.OrdinalIgnoreCase));
        // Wraps to the start, e.g. with 3 files and the current at index 2, (2 + 1) % 3 picks
        // index 0.
        return files[(idx + 1) % files.Count];
    }

    public void ApplyPlaylist()
    {
        // Stopping first restarts the countdown, and leaves the timer off when the minutes are 0
        // or below.
        playlistTimer.Stop();
        if (S.PlaylistMinutes > 0)
        {
            // Minutes become milliseconds, e.g. 15 gives 900000.
            playlistTimer.Interval = S.PlaylistMinutes * 60 * 1000;
            playlistTimer.Start();
        }
    }

    /// <summary>Move to the next wallpaper. Runs from the timer and the tray menu.</summary>
    public void NextWallpaper()
    {
        var file = NextInPlaylist(PlaylistFiles(), S.Wallpaper, S.PlaylistShuffle, random);
        if (file != null) SetWallpaper(file);
    }

    /// <summary>Set the wallpaper and apply it. A still image with no motion set
    /// gets the drift motion.</summary>
    public void SetWallpaper(string file)
    {
        S.Wallpaper = file;
        S.WallpaperEnabled = true;
        bool still = Path.GetExtension(file).ToLowerInvariant() is ".jpg" or ".jpeg" or ".png" or ".webp";
        // A still image would stay static with no motion, so drift is switched on; a motion the
        // user already picked is kept.
        if (still && S.WallpaperMotion == "none") S.WallpaperMotion = "drift";
        ApplyWallpaper();
        Changed?.Invoke();
    }

    public void ApplyWallpaper()
    {
        WallpaperHost.Log($"apply wallpaper enabled={S.WallpaperEnabled} exists={System.IO.File.Exists(S.Wallpaper)}");
        string? media = WallpaperHost.MediaFor(S);
        // Write the preview page next to the settings when there is something to preview.
        string? preview = WallpaperHost.PreviewMedia(S);
        if (preview != null)
        {
            System.IO.Directory.CreateDirectory(Settings.Dir);
            System.IO.File.WriteAllText(
                System.IO.Path.Combine(Settings.Dir, "wallpaper.html"),
                WallpaperHost.Html(S, preview, preview == S.Wallpaper));
        }
        if (media != null) wall.Show(media, S.ClockAllScreens);
        else wall.Stop();
        S.Save();
        if (S.LockSync)
        {
            lockTimer.Stop();
            // Stop then Start restarts the 4-second delay, so quick repeated changes lead to a
            // single lock screen capture.
            lockTimer.Start();   // re-capture once things settle
        }
        // A newly shown wallpaper has to pick up the current pause state straight away, without
        // waiting for the next tick.
        CheckPause();
    }

    public event Action<string?>? LockScreenUpdated;

    /// <summary>Put the current wallpaper on the lock screen. Throws on failure.</summary>
    public async Task UpdateLockScreen()
    {
        string? image = await wall.CaptureForLockScreen();
        // No capture - fall back to the still image behind the wallpaper.
        if (image == null)
        {
            string? backdrop = WallpaperHost.PreviewMedia(S);
            // Only JPEG and PNG are accepted as a fallback lock screen image; a video or WebP
            // wallpaper with no capture throws.
            if (string.IsNullOrEmpty(backdrop) || Path.GetExtension(backdrop).ToLowerInvariant() is not (".jpg" or ".jpeg" or ".png"))
                throw new InvalidOperationException("Turn the wallpaper on first, so its current look can be captured.");
            image = backdrop;
        }
        var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(image);
        await Windows.System.UserProfile.LockScreen.SetImageFileAsync(file);
    }

    private readonly System.Windows.Forms.Timer lockTimer = new() { Interval = 4000 };

    /// <summary>
    /// Async void from a timer tick, so every failure is caught here and reported through
    /// LockScreenUpdated with its message; null means success.
    /// </summary>
    private async void SyncLockScreen()
    {
        // One-shot: the timer is stopped before the capture so it fires only once for each
        // restart.
        lockTimer.Stop();
        try { await UpdateLockScreen(); WallpaperHost.Log("lock screen updated"); LockScreenUpdated?.Invoke(null); }
        catch (Exception ex) { WallpaperHost.Log("lock screen sync failed: " + ex.Message); LockScreenUpdated?.Invoke(ex.Message); }
    }

    protected override void ExitThreadCore()
    {
        // Timers and hotkeys are stopped first, so no tick or key press acts on parts already torn
        // down.
        pauseTimer.Stop();
        playlistTimer.Stop();
        lockTimer.Stop();
        hotkeys.Dispose();
        tray.Visible = false;
        wall.Stop();
        foreach (var b in bars) b.Close();
        // Don't leave a custom bar behind - put the taskbar back.
        if (S.TaskbarMode == "Custom") Taskbar.Apply("Normal");
        base.ExitThreadCore();
    }
}
