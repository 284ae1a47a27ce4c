using System.Diagnostics;

namespace DesktopStyler;

/// <summary>
/// The custom taskbar: a borderless, topmost bar along the bottom of one display, with the
/// chosen elements in their left, center and right zones and the pinned apps after the left zone.
/// </summary>
internal class Bar : Form
{
    public static readonly (string Id, string Label)[] Elements =
        [("start", "Start"), ("apps", "Open windows"), ("clock", "Clock"), ("volume", "Volume")];

    const int Tall = 40;
    readonly Settings s;
    readonly Display display;
    readonly System.Windows.Forms.Timer tick = new() { Interval = 1000 };
    int wheel;
    string shown = "";

    /// <summary>Double-clicking the bar opens the settings.</summary>
    public Action? OpenSettings { get; set; }

    public Bar(Settings s, Display display)
    {
        this.s = s;
        this.display = display;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = Color.FromArgb(8, 12, 24);
        ForeColor = Color.FromArgb(0xe6, 0xf1, 0xff);
        Font = new Font("Segoe UI", 9.5f);
        Bounds = new Rectangle(display.Bounds.X, display.Bounds.Bottom - Tall, display.Bounds.Width, Tall);
        DoubleClick += (_, _) => OpenSettings?.Invoke();
        // The clock and the window list are checked once a second; the bar is rebuilt only when
        // either changed, so the volume control keeps its focus for the wheel.
        tick.Tick += (_, _) => { if (Snapshot() != shown) Render(); };
        tick.Start();
        Render();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) tick.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>Lays the zones out again from the settings.</summary>
    public void Render()
    {
        Opacity = Math.Clamp(s.BarOpacity, 0, 100) / 100.0;
        shown = Snapshot();
        SuspendLayout();
        foreach (var c in Controls.Cast<Control>().ToList()) c.Dispose();
        var left = s.BarLeft.SelectMany(Make).Concat(s.PinnedApps.Select(Pinned)).ToList();
        var center = s.BarCenter.SelectMany(Make).ToList();
        var right = s.BarRight.SelectMany(Make).ToList();
        int x = 4;
        foreach (var c in left) { c.Location = new Point(x, (Tall - c.Height) / 2); x += c.Width + 4; }
        int leftEnd = x, r = Width - 4;
        foreach (var c in Enumerable.Reverse(right)) { r -= c.Width; c.Location = new Point(r, (Tall - c.Height) / 2); r -= 4; }
        x = CenterStart(Width, leftEnd, r, center.Sum(c => c.Width + 4));
        foreach (var c in center) { c.Location = new Point(x, (Tall - c.Height) / 2); x += c.Width + 4; }
        ResumeLayout();
    }

    IEnumerable<Control> Make(string id)
    {
        switch (id)
        {
            case "start":
                // The Windows key opens the Start menu.
                yield return Item("⊞ Start", () => { Native.keybd_event(0x5B, 0, 0, 0); Native.keybd_event(0x5B, 0, 2, 0); });
                break;
            case "apps":
                foreach (var (h, title) in Windows())
                    yield return Item(title.Length > 24 ? title[..23] + "…" : title, () =>
                    {
                        if (Native.IsIconic(h)) Native.ShowWindow(h, 9 /*SW_RESTORE*/);
                        Native.SetForegroundWindow(h);
                    });
                break;
            case "clock":
                yield return Item(DateTime.Now.ToString("t"), null);
                break;
            case "volume":
                var volume = Item("Volume", null);
                volume.MouseEnter += (_, _) => volume.Focus();
                volume.MouseWheel += (_, e) =>
                {
                    foreach (var up in WheelSteps(ref wheel, e.Delta))
                        Native.keybd_event(up ? (byte)0xAF : (byte)0xAE, 0, 0, 0);   // VK_VOLUME_UP / DOWN
                };
                yield return volume;
                break;
        }
    }

    string Snapshot() => DateTime.Now.ToString("t") + string.Concat(Windows());

    Control Pinned(string path) => Item(Path.GetFileNameWithoutExtension(path),
        () => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }));

    Button Item(string text, Action? click)
    {
        var b = new Button
        {
            Text = text, AutoSize = true, Height = Tall - 8, FlatStyle = FlatStyle.Flat,
            BackColor = BackColor, ForeColor = ForeColor, ContextMenuStrip = ContextMenuStrip,
        };
        b.FlatAppearance.BorderSize = 0;
        if (click != null) b.Click += (_, _) => click();
        Controls.Add(b);
        b.Size = b.PreferredSize;
        return b;
    }

    /// <summary>The titled, visible top-level windows on this bar's display, this app's bars aside.</summary>
    List<(nint, string)> Windows()
    {
        var list = new List<(nint, string)>();
        Native.EnumWindows((h, _) =>
        {
            var title = new System.Text.StringBuilder(256);
            if (Native.IsWindowVisible(h) && Native.GetWindowText(h, title, title.Capacity) > 0
                && Display.Of(h).Name == display.Name)
                list.Add((h, title.ToString()));
            return true;
        }, 0);
        return list;
    }

    /// <summary>
    /// Where the center zone starts: centered on the bar when that clears both side zones,
    /// otherwise pushed clear of them, and against the left zone when it doesn't fit between.
    /// </summary>
    public static int CenterStart(int barWidth, int leftEnd, int rightStart, int centerWidth)
    {
        int x = (barWidth - centerWidth) / 2;
        if (x + centerWidth > rightStart) x = rightStart - centerWidth;
        return Math.Max(x, leftEnd);
    }

    /// <summary>
    /// The volume steps (true = up) for a wheel delta: 120 is one notch, smaller deltas add up in
    /// acc, and a leftover is dropped when the direction flips.
    /// </summary>
    public static List<bool> WheelSteps(ref int acc, int delta)
    {
        acc = Math.Sign(acc) == -Math.Sign(delta) ? delta : acc + delta;
        var steps = new List<bool>();
        for (; Math.Abs(acc) >= 120; acc -= 120 * Math.Sign(acc)) steps.Add(acc > 0);
        return steps;
    }
}
