/*
 * Hosts a WebView2 browser window with a toolbar of back, forward, reload and site buttons above
 * the page and a status line below it. The constructor starts Init without awaiting it; Init waits
 * for the shared environment from Web.Env, wires the pop-up, navigation and download handlers, and
 * then navigates. Every download passes through OnDownload, which cancels non-media names, saves
 * media into Workshop.Folder under a unique name, reports progress, and passes the finished path
 * to the onWallpaper callback. TestDownload drives the same flow with injected script and fixed
 * delays, using the callback to complete a TaskCompletionSource.
 */
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DesktopStyler;

/// <summary>
/// An in-app web browser for the live-wallpaper websites: browse (and follow the site's related links), then press the
/// site's normal Download button, which installs the video over the live wallpaper without leaving this window.
/// </summary>
internal class SiteBrowser : Form
{
    /// <summary>
    /// Go and Init index this by key, so an unknown key throws KeyNotFoundException; the host of
    /// each Url is what pop-up filtering compares against.
    /// </summary>
    public static readonly Dictionary<string, (string Name, string Url)> Sites = new()
    {
        ["moewalls"] = ("MoeWalls", "https://moewalls.com/"),
        ["motionbgs"] = ("MotionBgs", "https://motionbgs.com/"),
    };

    /// <summary>
    /// Receives the full path of a finished download, taken from the operation once its state is
    /// Completed.
    /// </summary>
    private readonly Action<string> onWallpaper;
    private readonly WebView2 web = new() { Dock = DockStyle.Fill };
    private readonly Label status = new()
    {
        Dock = DockStyle.Bottom,
        Height = 30,
        Padding = new Padding(12, 7, 12, 0),
        ForeColor = Color.FromArgb(0x22, 0xe4, 0xff),
        BackColor = Color.FromArgb(0x08, 0x0c, 0x18),
        Font = new Font("Cascadia Mono", 9),
    };

    public SiteBrowser(string site, Action<string> onWallpaper)
    {
        this.onWallpaper = onWallpaper;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1300, 880);
        Icon = AppIcon.Get(new Size(32, 32));
        // The chained assignment gives the form and the control's default background the same
        // color, so no other color shows before a page paints.
        BackColor = web.DefaultBackgroundColor = Color.FromArgb(0x05, 0x07, 0x0d);

        FlowLayoutPanel bar = new() { Dock = DockStyle.Top, Height = 44, Padding = new Padding(8, 6, 8, 0), BackColor = Color.FromArgb(0x08, 0x0c, 0x18) };
        Button(bar, "◀  Back", () => { if (web.CanGoBack) web.GoBack(); });
        Button(bar, "Forward  ▶", () => { if (web.CanGoForward) web.GoForward(); });
        Button(bar, "⟳  Reload", () => web.Reload());
        // Each entry is deconstructed into its key and display name; the URL is ignored here
        // because Go looks it up again.
        foreach (var (key, (name, _)) in Sites) Button(bar, name, () => Go(key));

        // The Fill control is added first so that, with WinForms docking in reverse order, the
        // status label and top bar take their edges before the view fills the rest.
        Controls.Add(web);
        Controls.Add(bar);
        Controls.Add(status);
        // Waits for HandleCreated because the window handle the title-bar call needs does not
        // exist yet inside the constructor.
        HandleCreated += (_, _) => Native.DarkTitleBar(Handle, true);
        Status("Find a wallpaper and click the site's Download button: it installs on your desktop automatically.");
        // Init is async void, so the constructor returns before the view is ready and any failure
        // appears only in the status line.
        Init(site);
    }

    /// <summary>
    /// Handlers can fire after the form is closed, so status text is written only while the form is
    /// not disposed.
    /// </summary>
    private void Status(string text) { if (!IsDisposed) status.Text = text; }

    /// <summary>
    /// Debug: fetches the first wallpaper page on moewalls and clicks its Download button, to check the whole flow.
    /// Returns a log of what happened.
    /// </summary>
    public static async Task<List<string>> TestDownload()
    {
        var log = new List<string>();
        var done = new TaskCompletionSource<string>();
        // TrySetResult keeps only the first completed download and ignores any later ones.
        SiteBrowser b = new("moewalls", file => done.TrySetResult(file));
        b.Show();
        try
        {
            // Polls at most 60 times at 500 ms, about 30 s; if the view is still null, the next
            // script call throws and the catch logs it.
            for (int i = 0; i < 60 && b.web.CoreWebView2 == null; i++) await Task.Delay(500);
            await Task.Delay(8000); // let the home page load and its JS finish
            // ExecuteScriptAsync returns the result as JSON, so a script string comes back quoted;
            // deserializing unwraps it, and null becomes "".
            async Task<string> Js(string code) => JsonSerializer.Deserialize<string>(await b.web.CoreWebView2.ExecuteScriptAsync(code)) ?? "";

            // Picks the first link whose href contains the path and ends with the suffix; the
            // `||{}` fallback makes a missing link yield '' instead of a script error.
            string first = await Js("(document.querySelector('a[href*=\"moewalls.com/anime/\"][href$=\"-live-wallpaper/\"]')||{}).href||''");
            log.Add("moewalls: first wallpaper page = " + (first == "" ? "(none found)" : first));
            if (first == "") return log;
            b.web.CoreWebView2.Navigate(first);
            await Task.Delay(9000);
            // Tries the element by id, then the first link or button whose id, class or text
            // matches "download" in any case; it clicks it and returns up to 40 characters
            // identifying it.
            string clicked = await Js(@"(()=>{const el=document.getElementById('moe-download')||[...document.querySelectorAll('a,button')].find(e=>/download/i.test(e.id+' '+e.className+' '+e.textContent));if(!el)return '';el.click();return (el.id||el.className||el.textContent).toString().trim().slice(0,40);})()");
            log.Add("moewalls: download button = " + (clicked == "" ? "(none found)" : clicked));
            await Task.Delay(6000);
            if (MainForm.UiTestDir != null)
            {
                using FileStream shot = File.Create(System.IO.Path.Combine(MainForm.UiTestDir, "moewalls-after-click.png"));
                await b.web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, shot);
            }
            // WhenAny returns whichever task ends first: the download callback or the 120 000 ms
            // timer.
            if (await Task.WhenAny(done.Task, Task.Delay(120000)) == done.Task)
            {
                string file = done.Task.Result;
                // Divides by 1048576 for megabytes; for example 15 728 640 bytes prints 15.0 MB.
                log.Add($"moewalls: installed {System.IO.Path.GetFileName(file)} ({new FileInfo(file).Length / 1048576.0:0.0} MB), media file = {IsMediaFile(file)}");
                File.Delete(file); // the test must not leave a download behind
            }
            else log.Add("moewalls: no download within 2 minutes; status line: " + b.status.Text);
        }
        catch (Exception ex) { log.Add("moewalls: test failed: " + ex.Message); }
        finally { b.Close(); }
        return log;
    }

    public void Go(string site)
    {
        // Before Init has finished, CoreWebView2 is null, so a click only changes the title and
        // does not navigate.
        Text = "Astra Desk · " + Sites[site].Name;
        if (web.CoreWebView2 != null) web.CoreWebView2.Navigate(Sites[site].Url);
    }

    private async void Init(string site)
    {
        Text = "Astra Desk · " + Sites[site].Name;
        try
        {
            await web.EnsureCoreWebView2Async(await Web.Env());
            CoreWebView2 cw = web.CoreWebView2;
            cw.NewWindowRequested += (_, e) =>
            {
                e.Handled = true; // pop-ups never open a second, native window
                // A pop-up is kept when its host equals a site host or is a subdomain of it, e.g.
                // cdn.example.com against example.com; anything else is dropped.
                bool isSite = Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? u) && Sites.Values.Any(s => OnSite(u.Host, new Uri(s.Url).Host));
                WallpaperHost.Log("site browser: new window " + (isSite ? "opened here" : "blocked") + ": " + e.Uri);
                if (isSite) cw.Navigate(e.Uri); else Status("Blocked a pop-up.");
            };
            cw.NavigationStarting += (_, e) => WallpaperHost.Log("site browser: navigate " + e.Uri);
            cw.DownloadStarting += OnDownload;
            cw.Navigate(Sites[site].Url);
        }
        catch (Exception ex) { Status("Could not open the site: " + ex.Message); }
    }

    /// <summary>
    /// Runs for every download the page starts, before any bytes are saved, so it can still cancel
    /// or redirect the file.
    /// </summary>
    private void OnDownload(object? sender, CoreWebView2DownloadStartingEventArgs e)
    {
        // Only the file name of the proposed path is kept; the folder is replaced by
        // Workshop.Folder.
        string name = System.IO.Path.GetFileName(e.ResultFilePath);
        WallpaperHost.Log("site browser: download " + name + " from " + e.DownloadOperation.Uri);
        if (!IsMediaFile(name))
        {
            e.Cancel = true;
            Status("Blocked \"" + name + "\": only videos and images can become wallpapers.");
            return;
        }
        Directory.CreateDirectory(Workshop.Folder);
        string file = System.IO.Path.Combine(Workshop.Folder, name);
        // Adds a counter until the name is free, e.g. clip.mp4 exists, so try clip (2).mp4, then
        // clip (3).mp4.
        for (int n = 2; File.Exists(file); n++)
            file = System.IO.Path.Combine(Workshop.Folder, $"{System.IO.Path.GetFileNameWithoutExtension(name)} ({n}){System.IO.Path.GetExtension(name)}");
        e.ResultFilePath = file;
        e.Handled = true; // no save dialog, no Downloads-bar pop-up
        CoreWebView2DownloadOperation op = e.DownloadOperation;
        op.BytesReceivedChanged += (_, _) =>
        {
            // The total is null when the server sends no length; it then becomes 0 and megabytes
            // are shown instead. For example 52 428 800 of 104 857 600 bytes shows 50%.
            long total = Convert.ToInt64(op.TotalBytesToReceive.GetValueOrDefault());
            Status("Downloading " + name + "… " + (total > 0 ? $"{op.BytesReceived * 100 / total}%" : $"{op.BytesReceived / 1048576} MB"));
        };
        op.StateChanged += (_, _) =>
        {
            if (op.State == CoreWebView2DownloadState.Completed)
            {
                Status("✓ " + name + " is now your wallpaper. Press Win + D to see it.");
                onWallpaper(op.ResultFilePath);
            }
            else if (op.State == CoreWebView2DownloadState.Interrupted)
                Status($"Download failed ({op.InterruptReason}). Try again.");
        };
    }

    /// <summary>Host exactly the site's, or one of its subdomains: keeps the whole browser window trusted to the site.</summary>
    public static bool OnSite(string host, string domain) => host == domain || host.EndsWith("." + domain);

    /// <summary>Only media downloads count as wallpapers; anything else (ads, executables) is refused.</summary>
    public static bool IsMediaFile(string name) =>
        System.IO.Path.GetExtension(name ?? "").ToLowerInvariant() is ".mp4" or ".webm" or ".mov" or ".mkv" or ".gif" or ".png" or ".jpg" or ".jpeg" or ".webp";

    /// <summary>
    /// Builds one flat toolbar button, appends it to the bar in call order, and runs the action on
    /// click.
    /// </summary>
    private static Button Button(FlowLayoutPanel bar, string text, Action click)
    {
        Button b = new() { Text = text, AutoSize = true, Height = 30, FlatStyle = FlatStyle.Flat, ForeColor = Color.FromArgb(0xe6, 0xf1, 0xff), BackColor = Color.FromArgb(0x10, 0x18, 0x2a), Margin = new Padding(0, 0, 6, 0), Font = new Font("Segoe UI", 9.5f) };
        b.FlatAppearance.BorderColor = Color.FromArgb(0x28, 0x50, 0x6e);
        b.Click += (_, _) => click();
        bar.Controls.Add(b);
        return b;
    }
}

/// <summary>
/// Holds the one WebView2 environment that every view in the process shares.
/// </summary>
internal static class Web
{
    /// <summary>
    /// The first call stores the creation task and later calls reuse it; the user data folder is
    /// "webview" under Settings.Dir, and a null browser folder selects the installed runtime.
    /// </summary>
    private static Task<CoreWebView2Environment>? env;
    /// <summary>One shared environment for the settings window, the wallpaper, the screensaver and the site browser (started on first use).</summary>
    public static Task<CoreWebView2Environment> Env() => env ??=
        CoreWebView2Environment.CreateAsync(null, System.IO.Path.Combine(Settings.Dir, "webview"));
}
