/*
 * Hosts the settings page in a WebView2 control and connects it to the app's live settings. The
 * page posts JSON messages. Each one is marshalled to the UI thread and dispatched by its "cmd"
 * field in OnMessage, which edits app.S, calls the matching app or tweak routine, and then sends a
 * full state snapshot back through PushState and Post. Slow actions (workshop search and download,
 * lock screen update) return early and post their own replies when they finish. The window hides
 * instead of closing when the user closes it, and it refreshes the page on activation and on
 * app.Changed. When UiTestDir is set, the first completed navigation starts a scripted run that
 * saves screenshots and a report and then quits the app.
 */
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DesktopStyler;

/// <summary>
/// Closing by the user only hides this window, so one instance and its loaded page are reused for
/// the app's lifetime.
/// </summary>
internal class MainForm : Form
{
    // Pinned app icons repeat in every message, so each file's base64 is computed once.
    private static readonly Dictionary<string, string?> iconCache = [];
    /// <summary>
    /// Web defaults give camelCase property names, so nested objects such as the workshop results
    /// also reach the page camelCased.
    /// </summary>
    private static readonly JsonSerializerOptions camel = new(JsonSerializerDefaults.Web);

    readonly App app;
    readonly WebView2 web = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Init reads this during construction, so it must be set before the form is created; when it
    /// is non-null the first finished navigation starts RunUiTest.
    /// </summary>
    public static string? UiTestDir;
    /// <summary>
    /// When true, RunUiTest also appends the lines returned by SiteBrowser.TestDownload to the
    /// report.
    /// </summary>
    public static bool UiTestDownload;

    /// <summary>
    /// Event handlers are wired before Init starts; Init is not awaited, so the constructor returns
    /// while the page is still loading, and the handlers check CoreWebView2 for null.
    /// </summary>
    public MainForm(App app)
    {
        this.app = app;
        Text = "Astra Desk";
        StartPosition = FormStartPosition.CenterScreen;
        Icon = AppIcon.Get(new Size(32, 32));
        ClientSize = new Size(1040, 760);
        MinimumSize = new Size(800, 540);
        // The form and the web view's default background get the same dark color, so the area
        // shown before the page paints matches it.
        BackColor = web.DefaultBackgroundColor = Color.FromArgb(5, 7, 13);
        Controls.Add(web);

        // DarkTitleBar needs a window handle, which only exists once HandleCreated fires.
        HandleCreated += (_, _) => Native.DarkTitleBar(Handle, true);
        // Each time the window gains focus, the page is refreshed, since values read live in
        // PushState (tweaks, screens, playlist files) may have changed while it was in the
        // background.
        Activated += (_, _) => { if (web.CoreWebView2 != null) PushState(); };
        // Only failures are reported; a null error means the sync worked and nothing is posted.
        app.LockScreenUpdated += err => { if (err != null) Post(new { toast = "Lock screen sync: " + err, error = true }); };
        // Skipped while hidden; the Activated handler brings the page up to date when the window
        // is shown again.
        app.Changed += () => { if (Visible && web.CoreWebView2 != null) PushState(); };
        FormClosing += (_, e) =>
        {
            // Only closes started by the user are turned into Hide; other close reasons, such as
            // application exit or system shutdown, let the form close.
            if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); }
        };

        Init();
    }

    /// <summary>
    /// async void with its own catch, so a failure to start WebView2 or copy the page ends in a
    /// message box instead of an unobserved exception.
    /// </summary>
    async void Init()
    {
        try
        {
            await web.EnsureCoreWebView2Async(await Web.Env());
            var cw = web.CoreWebView2;
            cw.Settings.AreDefaultContextMenusEnabled = false;
            cw.Settings.IsZoomControlEnabled = false;
            cw.Settings.AreDevToolsEnabled = false;
            var ui = Path.Combine(Settings.Dir, "ui");
            Directory.CreateDirectory(ui);
            // The embedded page is written out again on every start, overwriting the previous
            // copy; the null-forgiving operator means a missing resource fails here and lands in
            // the catch.
            using (var s = typeof(MainForm).Assembly.GetManifestResourceStream("ui.html")!)
            using (var f = File.Create(Path.Combine(ui, "ui.html")))
                s.CopyTo(f);
            cw.SetVirtualHostNameToFolderMapping("ui.local", ui, CoreWebView2HostResourceAccessKind.Allow);
            // Registered before Navigate, so it runs in every document including the first; it
            // gathers uncaught script errors into window.__errs, which RunUiTest reads at the end.
            await cw.AddScriptToExecuteOnDocumentCreatedAsync(
                "window.__errs=[];addEventListener('error',e=>__errs.push(e.message))");
            Directory.CreateDirectory(Settings.Dir);
            // PushState builds rendererUrl on this host, so wallpaper.html is served from the
            // settings folder.
            cw.SetVirtualHostNameToFolderMapping("app.local", Settings.Dir, CoreWebView2HostResourceAccessKind.Allow);
            // The JSON is read while the event runs, and OnMessage is queued with BeginInvoke, so
            // it runs later on the UI thread after this handler has returned.
            cw.WebMessageReceived += (_, e) => { var json = e.WebMessageAsJson; BeginInvoke(() => OnMessage(json)); };
            if (UiTestDir != null)
            {
                // The handler is declared as null first so the lambda can refer to itself and
                // unsubscribe, which limits the test to the first completed navigation.
                EventHandler<CoreWebView2NavigationCompletedEventArgs>? onLoaded = null;
                onLoaded = (_, _) => { cw.NavigationCompleted -= onLoaded; RunUiTest(); };
                cw.NavigationCompleted += onLoaded;
            }
            cw.Navigate("https://ui.local/ui.html");
        }
        catch (Exception ex) { MessageBox.Show("Could not load the settings page: " + ex.Message, "Astra Desk"); }
    }

    /// <summary>
    /// Each message is a JSON object with a "cmd" and that command's fields. An unknown cmd matches
    /// no case and just gets a fresh state push.
    /// </summary>
    void OnMessage(string json)
    {
        // Null becomes "" and surrounding spaces are trimmed, so an empty key is accepted.
        // Anything over 200 characters or with inner whitespace throws; " abc " gives "abc", while
        // "ab c" throws.
        static string CleanKey(string? key)
        {
            var s = (key ?? "").Trim();
            if (s.Length > 200 || s.Any(char.IsWhiteSpace))
                throw new ArgumentException("That doesn't look like an API key.");
            return s;
        }

        // The value must equal one entry of allowed exactly; null or a differently cased value
        // throws "Unknown option".
        static string Pick(string? value, string[] allowed)
        {
            if (!allowed.Contains(value)) throw new ArgumentException("Unknown option " + value);
            return value!;
        }

        // The document is disposed when OnMessage returns, so the async commands below get plain
        // strings and ints pulled out first rather than JSON elements.
        using var doc = JsonDocument.Parse(json);
        var msg = doc.RootElement;
        // GetProperty throws when a field is missing and the Get calls throw on a wrong JSON type;
        // both are caught below and come back to the page as error.
        bool On() => msg.GetProperty("on").GetBoolean();
        string? Str(string key) => msg.GetProperty(key).GetString();
        List<string?> Ids(string key) => msg.GetProperty(key).EnumerateArray().Select(e => e.GetString()).ToList();

        // s is the app's live settings object, so every assignment below takes effect in place
        // before any Save call.
        var s = app.S;
        string? error = null;
        try
        {
            switch (Str("cmd"))
            {
                case "taskbar":
                    var m = Str("mode");
                    // Only these three modes pass; anything else throws before TaskbarMode
                    // changes.
                    if (m != "Normal" && m != "AutoHide" && m != "Custom") throw new ArgumentException("Unknown mode " + m);
                    s.TaskbarMode = m;
                    app.ApplyTaskbar();
                    break;

                case "native":
                    Tweaks.SetTaskbarItem(Str("id"), msg.GetProperty("value").GetInt32());
                    break;

                case "tray":
                    Tweaks.SetTrayIcon(Str("id"), On());
                    break;

                case "barOpacity":
                    // Out-of-range values are clamped rather than rejected; 150 is stored as 100
                    // and -5 as 0.
                    s.BarOpacity = Math.Clamp(msg.GetProperty("value").GetInt32(), 0, 100);
                    app.RefreshBar();
                    break;

                case "zones":
                    // Ids keeps JSON null entries as null strings in the lists handed to SetZones.
                    s.SetZones(Ids("left"), Ids("center"), Ids("right"));
                    app.RefreshBar();
                    break;

                case "pinRemove":
                    // A bad index throws ArgumentOutOfRangeException, so the list stays unchanged
                    // and the message is shown as error.
                    s.PinnedApps.RemoveAt(msg.GetProperty("index").GetInt32());
                    app.RefreshBar();
                    break;

                case "pinAdd":
                    // Cancelling the dialog changes nothing, but the state is still pushed after
                    // the switch.
                    using (var dlg = new OpenFileDialog
                    {
                        DereferenceLinks = false, // keep shortcuts in the custom taskbar
                        Multiselect = true,
                        Title = "Pin apps to the custom bar",
                        Filter = "Apps & shortcuts|*.exe;*.lnk;*.url;*.bat|All files|*.*",
                        InitialDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs"),
                    })
                        if (dlg.ShowDialog(this) == DialogResult.OK)
                        {
                            // Paths are appended as chosen, with no check against existing pins,
                            // so the same file can be pinned twice.
                            s.PinnedApps.AddRange(dlg.FileNames);
                            app.RefreshBar();
                        }
                    break;

                case "wallChoose":
                    using (var dlg = new OpenFileDialog
                    {
                        Title = "Choose a wallpaper",
                        Filter = "Videos, GIFs & images|*.mp4;*.webm;*.gif;*.png;*.jpg;*.jpeg;*.webp;*.bmp",
                    })
                        if (dlg.ShowDialog(this) == DialogResult.OK)
                        {
                            // Choosing a file also switches the wallpaper on, so one pick is
                            // enough to see it.
                            s.Wallpaper = dlg.FileName;
                            s.WallpaperEnabled = true;
                            app.ApplyWallpaper();
                        }
                    break;

                case "wall":
                    s.WallpaperEnabled = On();
                    app.ApplyWallpaper();
                    break;

                case "keys":
                    // Each key is optional; if CleanKey throws, Save is skipped for this message
                    // and the error is reported.
                    if (msg.TryGetProperty("pexels", out var pz)) s.PexelsKey = CleanKey(pz.GetString());
                    if (msg.TryGetProperty("pixabay", out var pb)) s.PixabayKey = CleanKey(pb.GetString());
                    s.Save();
                    break;

                case "wsSearch":
                    // return instead of break: no state push happens now, because WorkshopSearch
                    // posts its own wsPage reply when the search finishes.
                    WorkshopSearch(Str("q") ?? "", msg.GetProperty("page").GetInt32(), Str("source") ?? "all");
                    return;

                case "wsGet":
                    WorkshopGet(Str("key")!);
                    return;

                case "open":
                    // OpenLink throws for any URL outside its allow list, which reaches the page
                    // as error.
                    OpenLink(Str("url")!);
                    break;

                case "browse":
                    Browse(Str("site")!);
                    break;

                case "quit":
                    // return skips PushState because the app is shutting down.
                    app.Quit();
                    return;

                case "lockNow":
                    // return skips the state push; LockNow posts a toast when the update finishes.
                    LockNow();
                    return;

                case "lockSync":
                    s.LockSync = On();
                    s.Save();
                    // Turning sync on updates the lock screen at once; turning it off only saves
                    // the flag.
                    if (s.LockSync) LockNow();
                    break;

                case "perf":
                    if (msg.TryGetProperty("fullscreen", out var pfs)) s.PauseFullscreen = pfs.GetBoolean();
                    if (msg.TryGetProperty("battery", out var pbat)) s.PauseOnBattery = pbat.GetBoolean();
                    if (msg.TryGetProperty("maximized", out var pmax)) s.PauseMaximized = pmax.GetBoolean();
                    s.Save();
                    // CheckPause runs after the new rules are stored, so the pause state reflects
                    // them at once.
                    app.CheckPause();
                    break;

                case "pause":
                    app.TogglePause();
                    break;

                case "next":
                    app.NextWallpaper();
                    break;

                case "playlist":
                    if (msg.TryGetProperty("minutes", out var pmin))
                    {
                        var n = pmin.GetInt32();
                        // Only 0, 5, 15, 30 or 60 pass; 10 throws and the previous interval stays.
                        if (n is not (0 or 5 or 15 or 30 or 60)) throw new ArgumentException("Unknown interval");
                        s.PlaylistMinutes = n;
                    }
                    if (msg.TryGetProperty("shuffle", out var psh)) s.PlaylistShuffle = psh.GetBoolean();
                    s.Save();
                    app.ApplyPlaylist();
                    break;

                case "playlistFolder":
                    // The presence of "reset" alone clears the folder, whatever its value.
                    // Otherwise the dialog opens at app.PlaylistFolder, and cancelling leaves the
                    // folder as it was, though Save still runs.
                    if (msg.TryGetProperty("reset", out _))
                        s.PlaylistFolder = "";
                    else
                        using (var dlg = new FolderBrowserDialog
                        {
                            Description = "Folder of wallpapers to rotate through",
                            SelectedPath = app.PlaylistFolder, UseDescriptionForTitle = true,
                        })
                            if (dlg.ShowDialog(this) == DialogResult.OK) s.PlaylistFolder = dlg.SelectedPath;
                    s.Save();
                    break;

                case "clockAll":
                    s.ClockAllScreens = On();
                    app.ApplyWallpaper();
                    break;

                case "saver":
                    if (msg.TryGetProperty("on", out var psOn)) s.ScreensaverOn = psOn.GetBoolean();
                    // Minutes are clamped to 1..120, so 0 is stored as 1 and 500 as 120.
                    if (msg.TryGetProperty("minutes", out var psM)) s.ScreensaverMinutes = Math.Clamp(psM.GetInt32(), 1, 120);
                    if (msg.TryGetProperty("lock", out var psLk)) s.ScreensaverLock = psLk.GetBoolean();
                    s.Save();
                    // Screensaver.Apply gets the saved settings after Save, so it sees every field
                    // changed here.
                    Screensaver.Apply(s);
                    break;

                case "saverPreview":
                    Screensaver.Preview();
                    break;

                case "welcomed":
                    s.Welcomed = true;
                    s.Save();
                    break;

                case "wallFx":
                    // Each effect value must appear in the matching WallpaperHost list; an unknown
                    // one throws and stops the remaining fields from being read.
                    if (msg.TryGetProperty("motion", out var fm)) s.WallpaperMotion = Pick(fm.GetString(), WallpaperHost.Motions);
                    if (msg.TryGetProperty("overlay", out var fo)) s.WallpaperOverlay = Pick(fo.GetString(), WallpaperHost.Overlays);
                    if (msg.TryGetProperty("speed", out var fsp)) s.WallpaperSpeed = Pick(fsp.GetString(), WallpaperHost.Speeds);
                    app.ApplyWallpaper();
                    break;

                case "clock":
                    if (msg.TryGetProperty("style", out var cs)) s.ClockStyle = Pick(cs.GetString(), WallpaperHost.ClockStyles);
                    if (msg.TryGetProperty("position", out var cp)) s.ClockPosition = Pick(cp.GetString(), WallpaperHost.ClockPositions);
                    if (msg.TryGetProperty("size", out var csz)) s.ClockSize = Pick(csz.GetString(), WallpaperHost.ClockSizes);
                    if (msg.TryGetProperty("h24", out var ch)) s.Clock24h = ch.GetBoolean();
                    if (msg.TryGetProperty("date", out var cd)) s.ClockDate = cd.GetBoolean();
                    app.ApplyWallpaper();
                    break;

                case "tile":
                    Tiler.Apply(Str("mode"));
                    break;

                case "display":
                    // The ms-settings URI is opened through the shell, which shows the Windows
                    // display settings page.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:display") { UseShellExecute = true });
                    break;

                case "icons":
                    Tweaks.SetDesktopIcons(On());
                    break;

                case "dark":
                    Tweaks.DarkMode(On());
                    break;

                case "startup":
                    Tweaks.SetStartWithWindows(On());
                    break;
            }
        }
        catch (Exception ex) { error = ex.Message; }
        // Reached after every break and after any caught exception, so each handled command, even
        // a failed or unknown one, gets a full state snapshot back.
        PushState(error);
    }

    // error is the message from the action that just ran, if any. It rides along
    // with the state push so the UI reports and refreshes in one round trip.
    void PushState(string? error = null)
    {
        // The snapshot is rebuilt from scratch on every push, and several values (tweaks, screens,
        // playlist files) are read live instead of from settings.
        var s = app.S;
        var media = WallpaperHost.PreviewMedia(s);
        if (!string.IsNullOrEmpty(media))
        {
            // A virtual host mapped to a different folder must be cleared first.
            web.CoreWebView2.ClearVirtualHostNameToFolderMapping("media.local");
            web.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "media.local", Path.GetDirectoryName(media)!, CoreWebView2HostResourceAccessKind.Allow);
        }
        var mediaUrl = media == null ? null
            : "https://media.local/" + Uri.EscapeDataString(Path.GetFileName(media));
        // The preview shows the wallpaper's real renderer. The query changes with
        // the settings so the preview reloads on any change.
        var sel = string.Join("|", media, s.WallpaperEnabled, s.WallpaperMotion, s.WallpaperOverlay, s.WallpaperSpeed,
            s.ClockStyle, s.ClockPosition, s.ClockSize, s.Clock24h, s.ClockDate);
        // Pinned icons come from the static cache. rendererUrl carries the hash of sel as v, so it
        // changes whenever one of the joined settings changes. error is always included and is
        // null after a successful action. The API keys themselves are never sent, only whether
        // each one is set.
        Post(new
        {
            taskbar = s.TaskbarMode,
            opacity = s.BarOpacity,
            left = s.BarLeft, center = s.BarCenter, right = s.BarRight,
            wallpaperEnabled = s.WallpaperEnabled,
            elements = Bar.Elements.Select(e => new { id = e.Id, label = e.Label }),
            pinned = s.PinnedApps.Select(p => new { name = Path.GetFileNameWithoutExtension(p), icon = IconData(p) }),
            takeover = Tweaks.ReadTaskbarItems(),
            trays = Tweaks.TrayIcons(),
            wallpaperName = Path.GetFileName(s.Wallpaper),
            wallpaperMedia = mediaUrl,
            motion = s.WallpaperMotion,
            overlay = s.WallpaperOverlay,
            speed = s.WallpaperSpeed,
            rendererUrl = media == null ? null : "https://app.local/wallpaper.html?v=" + sel.GetHashCode() + "&main",
            clockStyle = s.ClockStyle,
            clockPosition = s.ClockPosition,
            clockSize = s.ClockSize,
            clock24h = s.Clock24h,
            clockDate = s.ClockDate,
            lockSync = s.LockSync,
            clockAll = s.ClockAllScreens,
            pauseFullscreen = s.PauseFullscreen,
            pauseOnBattery = s.PauseOnBattery,
            pauseMaximized = s.PauseMaximized,
            pauseReason = app.PauseReason,
            manualPause = app.ManualPause,
            playlistFolder = app.PlaylistFolder,
            playlistCount = app.PlaylistFiles().Count,
            playlistMinutes = s.PlaylistMinutes,
            playlistShuffle = s.PlaylistShuffle,
            saverOn = s.ScreensaverOn,
            saverMinutes = s.ScreensaverMinutes,
            saverLock = s.ScreensaverLock,
            welcomed = s.Welcomed,
            shortcuts = app.Shortcuts.Select(k => new { group = k.Group, label = k.Label, on = k.On }),
            version = Installer.Version, installed = Installer.IsInstalled,
            screens = Display.All().Count,
            desktopIcons = Tweaks.DesktopIconsVisible,
            dark = Tweaks.IsDark,
            startsWithWindows = Tweaks.StartsWithWindows,
            error,
            pexelsKey = !string.IsNullOrEmpty(s.PexelsKey),
            pixabayKey = !string.IsNullOrEmpty(s.PixabayKey),
        });
    }

    /// <summary>
    /// Before Init has created CoreWebView2, the null-conditional call drops the message without
    /// error.
    /// </summary>
    void Post(object message)
    {
        web.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(message, camel));
    }

    // The page gets the results back as wsPage.
    async void WorkshopSearch(string q, int page, string source)
    {
        try
        {
            // The search is asked for at least page 1, but the reply echoes the page as received,
            // so a request for page 0 fetches page 1 and is answered as page 0.
            var (results, warnings) = await Workshop.Search(app.S, q.Trim(), Math.Max(1, page), source);
            // On failure the same wsPage shape comes back with no results and the exception text
            // as the only warning, so the page handles both cases the same way.
            Post(new { wsPage = new { q, page, results, warnings } });
        }
        catch (Exception ex) { Post(new { wsPage = new { q, page, results = Array.Empty<object>(), warnings = new[] { ex.Message } } }); }
    }

    // Progress and the finished result go back to the page.
    async void WorkshopGet(string key)
    {
        try
        {
            // Each progress report from Download is forwarded as wsProgress. UseWallpaper runs
            // only after a successful download, and the final wsResult with done follows it.
            UseWallpaper(await Workshop.Download(key, pct => Post(new { wsProgress = new { key, pct } })));
            Post(new { wsResult = new { key, pct = 100, done = true } });
        }
        catch (Exception ex) { Post(new { wsResult = new { key, error = ex.Message } }); }
    }

    /// <summary>
    /// Also handed to SiteBrowser as its callback, so files fetched in the browser window are
    /// applied and reflected in the page the same way.
    /// </summary>
    void UseWallpaper(string file)
    {
        app.SetWallpaper(file);
        PushState();
    }

    // Drives the HTML UI headlessly and captures it - only runs when UiTestDir is set.
    async void RunUiTest()
    {
        // Every wait in this run is a fixed delay rather than a readiness check, and the results
        // are written to report.txt even if a step throws.
        var cw = web.CoreWebView2;
        var report = new List<string>();
        try
        {
            Directory.CreateDirectory(UiTestDir!);
            await Task.Delay(1500); // initial render

            // ExecuteScriptAsync returns the result JSON-encoded, so booleans appear as true/false
            // and strings arrive quoted in the report.
            Task<string> js(string code) => cw.ExecuteScriptAsync(code);
            async Task shot(string name)
            {
                using var f = File.Create(Path.Combine(UiTestDir!, name + ".png"));
                await cw.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, f);
            }

            await shot("00-start");
            // The overlay's visibility is recorded first, then it is hidden so it does not cover
            // the section screenshots.
            report.Add("welcome overlay shown: " + await js("!document.getElementById('welcome').hidden"));
            await js("document.getElementById('welcome').hidden=true");

            int n = 1;
            // For each section: click its nav link, wait, record whether it has the "on" class,
            // capture the top, scroll to the bottom, capture again and scroll back. n advances
            // after the bottom shot, giving 01-taskbar-top, 01-taskbar-bottom, 02-custombar-top
            // and so on.
            foreach (var sec in new[] { "taskbar", "custombar", "workshop", "wallpaper", "layout", "desktop" })
            {
                await js($"document.querySelector('nav [data-go=\"{sec}\"]').click()");
                await Task.Delay(sec == "workshop" ? 9000 : 900); // the workshop loads from the network
                report.Add(sec + ": shown=" + await js($"document.getElementById('{sec}').classList.contains('on')"));
                await shot($"{n:00}-{sec}-top");

                await js("document.querySelector('main').scrollTop=1e6");
                await Task.Delay(500);
                await shot($"{n++:00}-{sec}-bottom");
                await js("document.querySelector('main').scrollTop=0");
            }

            report.Add("workshop results: " + await js("document.querySelectorAll('#wsGrid .wcard').length"));
            report.Add("workshop status: " + await js("document.getElementById('wsStatus').textContent"));
            report.Add("shortcuts listed: " + await js("document.querySelectorAll('#keyList li').length"));
            report.Add("custom bar zone chips: " + await js("document.querySelectorAll('.zone .chip').length"));

            // Drag-and-drop and the slider are exercised with synthetic DOM events,
            // exactly what the browser would fire during a real drag.
            var s = app.S;
            // Copies of the zones and opacity are taken before the page changes them, so they can
            // be put back afterwards.
            var left = s.BarLeft.ToList(); var center = s.BarCenter.ToList(); var right = s.BarRight.ToList();
            var opacity = s.BarOpacity;
            await js("document.querySelector('nav [data-go=\"custombar\"]').click()");
            await Task.Delay(600);
            // The drag is simulated with one shared DataTransfer across dragstart, dragover, drop
            // and dragend; dragover places the pointer 4 pixels inside the zone's bottom-right
            // corner.
            await js("""
                (()=>{const chip=document.querySelector('.chip[data-id="clock"]'),zone=document.getElementById('zLeft'),dt=new DataTransfer();
                 chip.dispatchEvent(new DragEvent('dragstart',{bubbles:true,dataTransfer:dt}));
                 const r=zone.getBoundingClientRect();
                 zone.dispatchEvent(new DragEvent('dragover',{bubbles:true,cancelable:true,dataTransfer:dt,clientX:r.right-4,clientY:r.bottom-4}));
                 zone.dispatchEvent(new DragEvent('drop',{bubbles:true,cancelable:true,dataTransfer:dt}));
                 chip.dispatchEvent(new DragEvent('dragend',{bubbles:true,dataTransfer:dt}));})()
                """);
            await Task.Delay(1200);
            // This reads app.S, not the page, so it passes only if the page posted the change and
            // OnMessage applied it within the 1200 ms wait.
            report.Add($"drag 'Clock' into the Left zone: saved={s.BarLeft.Contains("clock")} (left zone now: {string.Join(",", s.BarLeft)})");

            // Change through the settings page so its own state agrees.
            await js("(()=>{const o=document.getElementById('opacity');o.value=77;o.dispatchEvent(new Event('input',{bubbles:true}));})()");
            // The input event makes the page send its usual message, so the value reaches app.S
            // the same way a real slider drag would.
            await Task.Delay(1200);
            report.Add($"transparency slider to 77%: saved={s.BarOpacity == 77}");

            // The saved values are restored directly, then RefreshBar and PushState bring the bar
            // and the page back in line with them.
            s.SetZones(left, center, right);
            s.BarOpacity = opacity;
            app.RefreshBar();
            PushState();
            report.Add($"layout and opacity restored: {s.BarLeft.SequenceEqual(left) && s.BarOpacity == opacity}");

            // With invalid keys the stock sources' errors surface as warnings
            // beside the results that did arrive.
            var (items, warns) = await Workshop.Search(new Settings { PexelsKey = "invalid-test-key", PixabayKey = "invalid-test-key" }, "anime", 1, "all");
            // A fresh Settings object carries the bad keys, so the user's own keys in app.S are
            // never touched; the count covers only results whose source is "Wallhaven".
            report.Add($"stock sources with invalid keys: {string.Join(" | ", warns)}; wallhaven results still shown: {items.Count(i => i.Source == "Wallhaven")}");

            if (UiTestDownload)
                report.AddRange(await SiteBrowser.TestDownload());

            report.Add("script errors: " + await js("JSON.stringify(window.__errs)"));
        }
        catch (Exception ex) { report.Add("TEST CRASHED: " + ex); }
        // Runs after success and after a crash alike, then quits the app, so a test run always
        // ends on its own.
        File.WriteAllLines(Path.Combine(UiTestDir!, "report.txt"), report);
        app.Quit();
    }

    // The page gets a toast either way.
    async void LockNow()
    {
        // The success and failure toasts are both posted from here, since OnMessage returns
        // without a state push for this command.
        try { await app.UpdateLockScreen(); Post(new { toast = "✓ Lock screen updated. Press Win + L to see it." }); }
        catch (Exception ex) { Post(new { toast = "Lock screen: " + ex.Message, error = true }); }
    }

    /// <summary>
    /// One browser window is kept and reused until it is disposed.
    /// </summary>
    SiteBrowser? browser;

    /// <summary>
    /// The site must be a key of SiteBrowser.Sites; null is checked as "" and throws. An open
    /// window is sent to the new site, otherwise a new one is created with UseWallpaper as its
    /// callback, and either way it is shown and brought to the front.
    /// </summary>
    void Browse(string site)
    {
        if (!SiteBrowser.Sites.ContainsKey(site ?? "")) throw new ArgumentException("Unknown site " + site);
        if (browser != null && !browser.IsDisposed) browser.Go(site!);
        else browser = new SiteBrowser(site!, UseWallpaper);
        browser.Show();
        browser.Activate();
    }

    // Only our sites, and only ordinary web links. Random program:// or file://
    // URLs that a page tries to open are refused.
    static void OpenLink(string url)
    {
        var hosts = new[] { "pexels.com", "pixabay.com", "wallhaven.cc", "moewalls.com", "motionbgs.com" };
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != "https" ||
            !hosts.Any(d => SiteBrowser.OnSite(uri.Host, d)))
            throw new ArgumentException("Blocked link: " + url);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }

    // The file's icon, as a PNG the page can show next to a pinned app.
    // When there is no usable icon, null just means the page falls back to a letter.
    static string? IconData(string path)
    {
        // The first call for a path extracts and encodes its icon; a missing file or a null icon
        // throws inside the try and is cached as null, so later calls return at once.
        if (iconCache.TryGetValue(path, out var cached)) return cached;
        string? data = null;
        try
        {
            using var icon = Icon.ExtractAssociatedIcon(path);
            using var bmp = icon!.ToBitmap();
            using var ms = new MemoryStream();
            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            data = "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
        }
        catch { }
        return iconCache[path] = data;
    }
}
