using System.Globalization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DesktopStyler;

/// <summary>The desktop layer: the wallpaper page in one borderless web view per display, behind the icons.</summary>
internal class WallpaperHost
{
    public static readonly string[] Motions = ["none", "drift", "zoom", "sway", "gallery"],
        Overlays = ["none", "dim50", "snow", "rain", "glitch"],
        Speeds = ["slow", "auto", "fast"],
        ClockStyles = ["off", "digital", "neon", "analog", "word"],
        ClockPositions = ["top-left", "top-center", "top-right", "center-left", "center", "center-right", "bottom-left", "bottom-center", "bottom-right"],
        ClockSizes = ["small", "medium", "large"];

    static readonly object logLock = new();

    public static void Log(string text)
    {
        lock (logLock)
            try
            {
                Directory.CreateDirectory(Settings.Dir);
                File.AppendAllText(Path.Combine(Settings.Dir, "log.txt"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ", CultureInfo.InvariantCulture) + text + Environment.NewLine);
            }
            catch { }
    }

    static bool ClockOn(Settings s) => s.ClockStyle != "off" && ClockStyles.Contains(s.ClockStyle);

    /// <summary>The file the desktop layer shows ("" = plain colour), or null when nothing is drawn over Windows.</summary>
    public static string? MediaFor(Settings s) =>
        s.WallpaperEnabled && File.Exists(s.Wallpaper) ? s.Wallpaper : ClockOn(s) ? Tweaks.StillWallpaper() : null;

    public static string? PreviewMedia(Settings s) => MediaFor(s) ?? (File.Exists(s.Wallpaper) ? s.Wallpaper : null);

    public static string Locale() => CultureInfo.CurrentCulture.Name is { Length: > 0 } n ? n : "en-US";

    // Each motion's base duration in seconds and its keyframes.
    static readonly Dictionary<string, (decimal Sec, string Frames)> motions = new()
    {
        ["drift"] = (30, "from{transform:scale(1.12) translate(-3%,-2%)}to{transform:scale(1.12) translate(3%,2%)}"),
        ["zoom"] = (20, "from{transform:scale(1)}to{transform:scale(1.15)}"),
        ["sway"] = (12, "from{transform:scale(1.08) rotate(-1.5deg)}to{transform:scale(1.08) rotate(1.5deg)}"),
        ["gallery"] = (45, "from{transform:scale(1.3) translate(-9%,4%)}to{transform:scale(1.3) translate(9%,-4%)}"),
    };

    // The particle overlays; the page calls D[overlay]() each frame with S = the speed factor.
    const string Particles = """
        const c=document.getElementById('fx'),g=c.getContext('2d'),P=[],m=document.getElementById('m');let burst=0;
        (onresize=()=>{c.width=innerWidth;c.height=innerHeight})();
        for(let i=0;i<160;i++)P.push({x:Math.random(),y:Math.random(),r:Math.random()});
        const D={
        snow(){g.fillStyle='#fffc';for(const p of P){p.y=(p.y+(4e-4+8e-4*p.r)/S)%1;p.x=(p.x+Math.sin(p.y*9+p.r*6)*3e-4+1)%1;g.beginPath();g.arc(p.x*c.width,p.y*c.height,1+2*p.r,0,7);g.fill()}},
        rain(){g.strokeStyle='#b4d0ff88';g.beginPath();for(const p of P){p.y=(p.y+(.012+.01*p.r)/S)%1;const x=p.x*c.width,y=p.y*c.height;g.moveTo(x,y);g.lineTo(x-3,y+12+14*p.r)}g.stroke()},
        glitch(){if(!burst&&Math.random()<.005/S)burst=5+Math.random()*12|0;if(burst){burst--;for(let i=0;i<6;i++){g.fillStyle=['#f0f6','#0ff6','#fff4'][i%3];g.fillRect(0,Math.random()*c.height,c.width,2+Math.random()*30)}}if(m)m.style.translate=burst?(Math.random()*24-12)+'px 0':''}};
        """;

    /// <summary>The wallpaper page. Motion, overlay and speed apply only to the user's own wallpaper (isWallpaper).</summary>
    public static string Html(Settings s, string media, bool isWallpaper)
    {
        var inv = CultureInfo.InvariantCulture;
        decimal speed = s.WallpaperSpeed switch { "slow" => 1.8m, "fast" => .5m, _ => 1m };
        string url = "https://media.local/" + Uri.EscapeDataString(Path.GetFileName(media)), o = isWallpaper ? s.WallpaperOverlay : "";
        var c = SystemColors.Desktop;
        string tag = media == "" ? ""
            : Path.GetExtension(media).ToLowerInvariant() is ".mp4" or ".webm" or ".mov" or ".mkv"
                ? $"<video id=m src=\"{url}\" autoplay muted loop playsinline></video>" : $"<img id=m src=\"{url}\">";
        string fx = isWallpaper && motions.TryGetValue(s.WallpaperMotion, out var mo)
            ? $"#m{{animation:fx {(mo.Sec * speed).ToString("0.##", inv)}s ease-in-out infinite alternate}}@keyframes fx{{{mo.Frames}}}" : "";
        string overlay = o == "dim50" ? "<div style=\"position:fixed;inset:0;background:rgba(0,0,0,.5)\"></div>"
            : o is "snow" or "rain" or "glitch"
                ? $"<canvas id=fx></canvas><script>const S={speed.ToString(inv)};{Particles}(function f(){{requestAnimationFrame(f);if(window.paused)return;g.clearRect(0,0,c.width,c.height);D['{o}']()}})()</script>"
                : "";
        return $$"""
            <!doctype html><html><head><meta charset=utf-8><style>
            html,body{margin:0;height:100%;overflow:hidden;background:{{(media == "" ? $"rgb({c.R},{c.G},{c.B})" : "#000")}}}
            #m,#fx{position:fixed;inset:0;width:100%;height:100%;object-fit:cover;pointer-events:none}
            .paused *{animation-play-state:paused!important}
            {{fx}}
            </style></head><body>{{tag}}{{overlay}}{{Clock(s)}}<script>
            window.setPaused=p=>{window.paused=p;document.body.classList.toggle('paused',p);const v=document.querySelector('video');if(v)p?v.pause():v.play()}
            </script></body></html>
            """;
    }

    static string Clock(Settings s)
    {
        if (!ClockOn(s)) return "";
        string pos = ClockPositions.Contains(s.ClockPosition) ? s.ClockPosition : "center", loc = Locale();
        string[] vh = pos == "center" ? [pos, pos] : pos.Split('-');
        static string Flex(string a) => a is "top" or "left" ? "flex-start" : a == "center" ? a : "flex-end";
        decimal size = s.ClockSize switch { "small" => .7m, "large" => 1.45m, _ => 1m };
        string face = s.ClockStyle != "analog" ? ""
            : "<svg viewBox=\"-50 -50 100 100\" width=14em height=14em stroke=currentColor stroke-linecap=round><circle r=47 fill=#0005 stroke-width=1.5 />"
              + string.Concat(Enumerable.Range(0, 12).Select(i => $"<line y1=-40 y2=-45 stroke-width=2 transform=rotate({i * 30}) />"))
              + "<line id=hh y2=-24 stroke-width=4 /><line id=mh y2=-36 stroke-width=2.5 /><line id=sh y2=-40 stroke=#f55 /></svg>";
        return $$"""
            <style>#clock{display:none;position:fixed;inset:6%;align-items:{{Flex(vh[0])}};justify-content:{{Flex(vh[1])}};text-align:{{vh[1]}};font-size:calc(.834vw*{{size.ToString(CultureInfo.InvariantCulture)}});font-family:'Segoe UI',sans-serif;font-weight:200;color:#fff;text-shadow:0 .05em .3em #0008;pointer-events:none}
            #t{font-size:6em;line-height:1.1}#d{font-size:1.6em}.word #t{font-size:4em;max-width:11em}.analog #t{display:none}
            #clock.neon{text-shadow:0 0 .1em #fff,0 0 .35em #f0f,0 0 .8em #f0f,0 0 1.6em #80f}.neon svg{filter:drop-shadow(0 0 .4em #f0f)}</style>
            <div id=clock class="{{s.ClockStyle}} {{pos}}"><div>{{face}}<div id=t></div><div id=d></div></div></div><script>
            const H24={{(s.Clock24h ? "true" : "false")}};
            if(location.search.includes('main')){const $=i=>document.getElementById(i),N='twelve one two three four five six seven eight nine ten eleven'.split(' '),M=['','five','ten','quarter','twenty','twenty-five','half'];
            $('clock').style.display='flex';
            const tick=()=>{const d=new Date(),m=d.getMinutes(),sec=d.getSeconds();let h=d.getHours(),r=Math.round(m/5)*5;
            if($('hh')){$('hh').setAttribute('transform','rotate('+(h%12*30+m/2)+')');$('mh').setAttribute('transform','rotate('+(m*6+sec/10)+')');$('sh').setAttribute('transform','rotate('+sec*6+')')}
            if(r>30)h++;
            $('t').textContent='{{s.ClockStyle}}'=='word'?(r%60?(r>30?M[12-r/5]+' to ':M[r/5]+' past ')+N[h%12]:N[h%12]+" o'clock"):d.toLocaleTimeString('{{loc}}',{hour:'numeric',minute:'2-digit',hour12:!H24});
            $('d').textContent={{(s.ClockDate ? "true" : "false")}}?d.toLocaleDateString('{{loc}}',{weekday:'long',month:'long',day:'numeric'}):''};
            tick();setInterval(tick,1000)}
            </script>
            """;
    }

    readonly List<(Form Form, WebView2 Web, bool Primary)> windows = [];
    bool paused;

    /// <summary>Shows media (a file, or "" for the desktop colour) on every display; the clock on the primary or on all.</summary>
    public void Show(string media, bool clockAllScreens)
    {
        Stop();
        nint worker = WorkerW();
        foreach (var d in Display.All())
        {
            var web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.Black };
            var form = new Form
            {
                FormBorderStyle = FormBorderStyle.None, ShowInTaskbar = false, StartPosition = FormStartPosition.Manual,
                Bounds = d.Bounds, BackColor = Color.Black
            };
            form.Controls.Add(web);
            windows.Add((form, web, d.Primary));
            string url = "https://app.local/wallpaper.html" + (d.Primary || clockAllScreens ? "?main" : "");
            form.Load += async (_, _) =>
            {
                try
                {
                    await web.EnsureCoreWebView2Async(await Web.Env());
                    web.CoreWebView2.SetVirtualHostNameToFolderMapping("app.local", Settings.Dir, CoreWebView2HostResourceAccessKind.Allow);
                    if (media != "")
                        web.CoreWebView2.SetVirtualHostNameToFolderMapping("media.local", Path.GetDirectoryName(media)!, CoreWebView2HostResourceAccessKind.Allow);
                    web.CoreWebView2.NavigationCompleted += (_, _) => Send(web);
                    web.CoreWebView2.Navigate(url);
                }
                catch (Exception ex) { Log("wallpaper failed: " + ex.Message); }
            };
            form.Show();
            if (worker == 0) { form.SendToBack(); continue; }
            // Inside the WorkerW, which spans the virtual screen, positions are relative to its corner.
            var v = SystemInformation.VirtualScreen;
            Native.SetParent(form.Handle, worker);
            Native.MoveWindow(form.Handle, d.Bounds.X - v.X, d.Bounds.Y - v.Y, d.Bounds.Width, d.Bounds.Height, true);
        }
    }

    /// <summary>The WorkerW behind the desktop icons, which Progman spawns on message 0x052C; 0 when there is none.</summary>
    static nint WorkerW()
    {
        nint worker = 0;
        Native.SendMessageTimeout(Native.FindWindow("Progman", null), 0x052C, 0, null, 0, 1000, out _);
        Native.EnumWindows((h, _) =>
        {
            if (Native.FindWindowEx(h, 0, "SHELLDLL_DefView", null) != 0) worker = Native.FindWindowEx(0, h, "WorkerW", null);
            return true;
        }, 0);
        return worker;
    }

    public void Stop()
    {
        foreach (var w in windows) w.Form.Close();
        windows.Clear();
    }

    public void SetPaused(bool value)
    {
        if (value == paused) return;
        paused = value;
        foreach (var w in windows) Send(w.Web);
    }

    void Send(WebView2 web) =>
        web.CoreWebView2?.ExecuteScriptAsync($"window.setPaused&&setPaused({(paused ? "true" : "false")})");

    /// <summary>Captures the primary display's wallpaper to lockscreen.jpg; null when no wallpaper is up.</summary>
    public async Task<string?> CaptureForLockScreen()
    {
        var web = windows.FirstOrDefault(w => w.Primary).Web;
        if (web?.CoreWebView2 == null) return null;
        string path = Path.Combine(Settings.Dir, "lockscreen.jpg");
        using (var f = File.Create(path))
            await web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Jpeg, f);
        return path;
    }
}
