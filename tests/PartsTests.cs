/*
 * Drives the program's classes directly in the test process: a bar built from a Settings object,
 * the tiler moving three xlogo windows, a tray-icon switch on a registry key the test creates, the
 * embedded settings page against MainForm.cs's case labels, and workshop search and download
 * against a local WorkshopServer. Processes, registry keys and environment variables the tests
 * create are undone in finally blocks.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Xunit;

namespace DesktopStyler.Tests;

/// <summary>The program's parts in this process, on the test run's X display through the native stand-in.</summary>
public class PartsTests
{
    [Fact]
    public void Bar_places_its_zones_and_opacity_from_the_settings()
    {
        // BarOpacity is a percentage: 50 here becomes an Opacity of 0.5, and 80 later becomes 0.8.
        var s = new Settings { BarOpacity = 50, BarLeft = ["start"], BarCenter = ["clock"], BarRight = ["volume"], PinnedApps = ["/usr/bin/xlogo"] };
        using var bar = new Bar(s, Display.All()[0]);
        bar.Show();
        var c = bar.Controls.Cast<Control>().ToList();
        // Pinned apps show their file name after the left zone's items: after Start here, and
        // after Volume once clock and volume make up the left zone.
        Assert.Equal(["⊞ Start", "xlogo", DateTime.Now.ToString("t"), "Volume"], c.Select(b => b.Text));
        // Both edge zones keep a 4-pixel margin from the bar's ends.
        Assert.Equal(4, c[0].Left);
        Assert.Equal(bar.Width - 4, c[3].Right);
        // For example, a 1920-wide bar and a 60-wide clock at x 930 give 930 + 30 - 960 = 0,
        // inside the 4-pixel tolerance.
        Assert.InRange(c[2].Left + c[2].Width / 2 - bar.Width / 2, -4, 4);   // centered
        Assert.Equal(0.5, bar.Opacity, 2);
        Assert.Equal(Display.All()[0].Bounds.Bottom, bar.Bottom);

        s.BarOpacity = 80;
        s.SetZones(["clock", "volume"], [], []);
        bar.Render();
        Assert.Equal(0.8, bar.Opacity, 2);
        Assert.Equal([DateTime.Now.ToString("t"), "Volume", "xlogo"], bar.Controls.Cast<Control>().Select(b => b.Text));
    }

    [Fact]
    public void Tiler_moves_other_programs_windows_into_each_layout()
    {
        var logos = Enumerable.Range(0, 3).Select(_ => Process.Start("xlogo")).ToList();
        try
        {
            // Finds visible top-level windows titled exactly xlogo; returning true keeps the
            // enumeration going.
            List<Rectangle> Logos()
            {
                var found = new List<Rectangle>();
                Native.EnumWindows((h, _) =>
                {
                    var title = new System.Text.StringBuilder(64);
                    if (Native.IsWindowVisible(h) && Native.GetWindowText(h, title, 64) > 0 && title.ToString() == "xlogo")
                    {
                        Native.GetWindowRect(h, out var r);
                        found.Add(Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom));
                    }
                    return true;
                }, 0);
                return found;
            }
            Sandbox.WaitUntil(() => Logos().Count == 3, 10, "three xlogo windows");
            var area = Display.All()[0].WorkingArea;
            foreach (var mode in new[] { "Columns", "Grid", "Main" })
            {
                Tiler.Apply(mode);
                // Both sides are sorted by position since enumeration order need not follow layout
                // order; the rectangles must then match exactly.
                Assert.Equal(Tiler.Layout(mode, area, 3).OrderBy(r => (r.X, r.Y)), Logos().OrderBy(r => (r.X, r.Y)));
            }
            Assert.Throws<ArgumentException>(() => Tiler.Apply("Spiral"));
        }
        finally { foreach (var p in logos) p.Kill(); }
    }

    [Fact]
    public void Tray_icon_switch_writes_its_own_registry_entry()
    {
        const string key = @"Control Panel\NotifyIconSettings\8842210712";
        // The entry exists before the switch runs; the expected name Sync is ExecutablePath's file
        // name without its folder or extension.
        using (var k = Registry.CurrentUser.CreateSubKey(key)) k.SetValue("ExecutablePath", @"{6D809377}\Vendor\Sync.exe");
        try
        {
            Tweaks.SetTrayIcon("8842210712", true);
            Assert.Contains(new Tweaks.TrayIcon("8842210712", "Sync", true), Tweaks.TrayIcons());
            Assert.Throws<ArgumentException>(() => Tweaks.SetTrayIcon("4711", true));
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(key); }
    }

    [Fact]
    public void Settings_page_is_embedded_and_sends_only_commands_the_window_handles()
    {
        using var page = typeof(MainForm).Assembly.GetManifestResourceStream("ui.html");
        var html = new StreamReader(page!).ReadToEnd();
        // Every case label in MainForm.cs counts and the list is not deduplicated, so a label
        // repeated in two switches also fails the comparison.
        var handled = Regex.Matches(File.ReadAllText(Path.Combine(Sandbox.Repo, "src", "MainForm.cs")), "case \"(\\w+)\":")
            .Cast<Match>().Select(m => m.Groups[1].Value).ToList();
        var sent = Regex.Matches(html, "send\\(\"(\\w+)\"").Cast<Match>().Select(m => m.Groups[1].Value).Distinct().ToList();
        Assert.Equal(handled.OrderBy(c => c), sent.OrderBy(c => c));
    }

    [Fact]
    public async Task Workshop_mixes_the_sources_skips_missing_keys_and_downloads_once()
    {
        using var server = new WorkshopServer();
        Environment.SetEnvironmentVariable("DESKTOPSTYLER_WORKSHOP_URL", server.Url);
        try
        {
            var (items, errors) = await Workshop.Search(new Settings { PexelsKey = "k1", PixabayKey = "k2" }, "night", 1, "all");
            Assert.Empty(errors);
            // With both keys set, results are interleaved one per source: Wallhaven, then Pexels,
            // then Pixabay.
            Assert.Equal(["Wallhaven", "Pexels", "Pixabay"], items.Take(3).Select(i => i.Source));

            (items, errors) = await Workshop.Search(new Settings { PexelsKey = "k1" }, "sky", 1, "all");
            Assert.Empty(errors);
            Assert.DoesNotContain(items, i => i.Source == "Pixabay");
            Assert.Contains(items, i => i.Source == "Pexels");

            (items, errors) = await Workshop.Search(new Settings { PexelsKey = "invalid-key" }, "", 1, "all");
            // A refused key yields one "Source: message" error while the other sources' results
            // still arrive.
            Assert.Equal(["Pexels: API key rejected. Check it in Connect sources."], errors);
            Assert.Contains(items, i => i.Source == "Wallhaven");

            var pick = items.First(i => i.Source == "Wallhaven");
            var steps = new List<int>();
            var file = await Workshop.Download(pick.Key, steps.Add);
            try
            {
                // The file is named after the item's key with ':' replaced by '-', plus the
                // extension of its download address, inside Workshop.Folder.
                Assert.Equal(Path.Combine(Workshop.Folder, pick.Key.Replace(':', '-') + Workshop.FileExt(pick.Download)), file);
                Assert.Equal(100, steps.Last());
                server.Dispose();   // a second download must not need the server
                // The second call returns the same path with the server gone, so the existing file
                // is reused rather than fetched again.
                Assert.Equal(file, await Workshop.Download(pick.Key, steps.Add));
            }
            finally { File.Delete(file); }
        }
        finally { Environment.SetEnvironmentVariable("DESKTOPSTYLER_WORKSHOP_URL", null); }
    }
}
