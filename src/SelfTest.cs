/*
 * Runs built-in checks over the app's helpers and a few live Windows features, and stops at the
 * first one that fails. Run first calls Tiler's own self-test. It then feeds fixed inputs to
 * settings parsing, bar layout, wallpaper page building, media-site JSON parsers, pause and idle
 * rules, playlist order, argument detection and display lookup, and asserts each result through
 * Check. Check turns a false condition into an exception named after the expectation, and Throws
 * turns an expected exception into true. Two steps change shared state, the thread culture and
 * Display.TestSplit, and set it back before later checks depend on it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using WF = System.Windows.Forms;

namespace DesktopStyler
{
    static class SelfTest
    {
        /// <summary>
        /// Checks run in source order, and the first failure throws out of Run, so later
        /// expectations are not evaluated once one breaks.
        /// </summary>
        public static void Run()
        {
            // If this throws, none of the checks below run.
            Tiler.SelfTest();

            var zones = new Settings();
            // The expected zones show the rule: an id stays only in the first zone and position
            // where it appears. Left keeps clock and start, dropping "bogus" and the second clock.
            // Center loses start to the left zone, and right loses apps and start, leaving only
            // volume.
            zones.SetZones(["clock", "bogus", "clock", "start"], ["start", "apps"], ["apps", "volume", "start"]);
            Check(zones.BarLeft.SequenceEqual(["clock", "start"]), "zones: drops unknown ids and duplicates");
            Check(zones.BarCenter.SequenceEqual(["apps"]), "zones: center skips ids already on the left");
            Check(zones.BarRight.SequenceEqual(["volume"]), "zones: right skips ids used elsewhere");

            var defaults = new Settings();
            // Concatenates all three default zones so that every default id must match some entry
            // in Bar.Elements.
            Check(defaults.BarLeft.Concat(defaults.BarCenter).Concat(defaults.BarRight)
                    .All(id => Bar.Elements.Any(e => e.Id == id)), "defaults: every element id exists");

            Check(Settings.Parse("{\"TaskbarMode\":\"Hidden\"}").TaskbarMode == "Custom", "settings: old Hidden mode migrates to Custom");
            Check(Settings.Parse("not json").TaskbarMode == "Normal", "settings: corrupt file falls back to defaults");
            Check(Settings.Parse("{\"BarOpacity\":0}").BarOpacity == 0, "settings: 0% opacity survives a reload");

            // 400 is (1000 - 200) / 2, the centered start when the left zone ends at 10 and the
            // right zone begins at 990, since neither limit is reached.
            Check(Bar.CenterStart(1000, 10, 990, 200) == 400, "bar: center zone is centered");
            // Centered would be 400, but the left zone ends at 500, so the expected start is
            // pushed right to 500.
            Check(Bar.CenterStart(1000, 500, 990, 200) == 500, "bar: center never overlaps a wide left zone");
            // Centered would be 400, but the right zone begins at 450, so the start is pulled back
            // to 450 - 200 = 250.
            Check(Bar.CenterStart(1000, 10, 450, 200) == 250, "bar: center never overlaps a wide right zone");
            // A 900-wide center cannot fit between 300 and 600, so the expected start is the left
            // zone's end rather than any centered value.
            Check(Bar.CenterStart(1000, 300, 600, 900) == 300, "bar: overflowing center hugs the left zone");

            // The current culture is saved so that the French culture, which writes decimals with
            // a comma, applies only to this one Html call.
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
            string clip = WallpaperHost.Html(Style("sway", "snow", "slow", "off"), "C:\\w\\my clip.webm", true);
            // Restored before the checks so that everything after this line formats numbers under
            // the thread's own culture again.
            Thread.CurrentThread.CurrentCulture = culture;
            // The duration must come out with a period as the decimal separator even though Html
            // ran under fr-FR, so the comma form "21,6" must be absent.
            Check(clip.Contains("animation:fx 21.6s") && !clip.Contains("21,6"), "wallpaper: motion duration is valid CSS in any language");
            // The space in the file name must appear percent-encoded as %20 in the page.
            Check(clip.Contains("my%20clip.webm") && clip.Contains("<video"), "wallpaper: video file is referenced and escaped");
            Check(clip.Contains("['snow']") && clip.Contains("const S=1.8"), "wallpaper: overlay and speed are applied");

            string still = WallpaperHost.Html(Style("none", "none", "normal", "off"), "C:\\w\\a.png", true);
            Check(!still.Contains("animation:fx") && !still.Contains("<canvas") && still.Contains("<img"), "wallpaper: no animation when none is chosen");
            string unknown = WallpaperHost.Html(Style("bogus", "bogus", "bogus", "bogus"), "C:\\w\\a.png", true);
            Check(!unknown.Contains("<canvas") && !unknown.Contains("animation:fx") && !unknown.Contains("id=clock"), "wallpaper: unknown options add no animation, overlay or clock");
            // With the last argument false and a .jpg path, no canvas may be emitted even though a
            // snow overlay is set.
            Check(!WallpaperHost.Html(Style("zoom", "snow", "normal", "off"), "C:\\w\\a.jpg", false).Contains("<canvas"), "wallpaper: still Windows wallpaper behind the clock is not animated");
            string glitch = WallpaperHost.Html(Style("none", "glitch", "fast", "off"), "C:\\w\\a.mp4", true);
            // The "__" check expects no placeholder text of that form to remain in the generated
            // page.
            Check(glitch.Contains("<canvas id=fx>") && glitch.Contains("const S=0.5") && glitch.Contains("burst") && !glitch.Contains("__"), "wallpaper: glitch overlay with speed applied");

            // The position "nowhere" is not a valid value, so the expected markup falls back to
            // the "center" class. The empty path means there is no media file.
            string clock = WallpaperHost.Html(new Settings { ClockStyle = "neon", ClockPosition = "nowhere", ClockSize = "large", Clock24h = false }, "", false);
            Check(clock.Contains("class=\"neon center\"") && clock.Contains("calc(.834vw*1.45)") && clock.Contains("const H24=false"), "clock: style, safe position, size and 12h mode");
            Check(!clock.Contains("<img") && !clock.Contains("<video") && (clock.Contains("background:rgb(") || clock.Contains("background:#000")), "clock: solid-color desktop has no media");
            Check(!WallpaperHost.Html(new Settings(), "C:\\w\\a.png", true).Contains("id=clock"), "clock: off by default");
            // MediaFor must return null when both wallpaper and clock are off, even though a
            // wallpaper path is set.
            Check(WallpaperHost.MediaFor(new Settings { WallpaperEnabled = false, ClockStyle = "off", Wallpaper = "C:\\nope.mp4" }) == null, "clock: nothing drawn over Windows when wallpaper and clock are off");
            Check(WallpaperHost.MediaFor(new Settings { ClockStyle = "analog" }) != null, "clock: turning it on alone puts the desktop layer up");

            // The second video offers only webm, so it is expected to be dropped. Of the first
            // video's mp4 widths 640, 3840, 2560 and null, the download should be 2560, the
            // smallest that is at least 1920 wide. The preview should be 640. The title should
            // come from the page URL slug without its trailing number.
            List<Workshop.Item> pexels = Workshop.ParsePexels(JsonDocument.Parse("{\"videos\":[{\"id\":1,\"url\":\"https://www.pexels.com/video/neon-city-lights-123/\",\"image\":\"https://i/1.jpg\",\"duration\":12,\"user\":{\"name\":\"Ann\"},\n  \"video_files\":[{\"file_type\":\"video/mp4\",\"width\":640,\"link\":\"https://v/640\"},{\"file_type\":\"video/mp4\",\"width\":3840,\"link\":\"https://v/3840\"},\n                 {\"file_type\":\"video/mp4\",\"width\":2560,\"link\":\"https://v/2560\"},{\"file_type\":\"video/mp4\",\"width\":null,\"link\":\"https://v/x\"}]},\n {\"id\":2,\"url\":\"https://www.pexels.com/video/x-2/\",\"video_files\":[{\"file_type\":\"video/webm\",\"width\":1920,\"link\":\"w\"}]}]}").RootElement);
            Check(pexels.Count == 1 && pexels[0].Key == "pexels:1", "workshop: Pexels skips videos without an mp4");
            Check(pexels[0].Download == "https://v/2560" && pexels[0].Width == 2560, "workshop: picks the smallest file that covers 1080p");
            Check(pexels[0].Preview == "https://v/640" && pexels[0].Title == "Neon city lights" && pexels[0].Author == "Ann", "workshop: Pexels preview, title and credit");

            // The "large" entry has an empty URL and width 0 and must be skipped. Download is then
            // medium at 1920, preview is tiny at 960, and the thumbnail comes from medium.
            List<Workshop.Item> pixabay = Workshop.ParsePixabay(JsonDocument.Parse("{\"hits\":[{\"id\":7,\"pageURL\":\"https://pixabay.com/videos/id-7/\",\"tags\":\"anime, sky, clouds\",\"duration\":20,\"user\":\"Bo\",\n  \"videos\":{\"large\":{\"url\":\"\",\"width\":0},\"medium\":{\"url\":\"https://p/1920\",\"width\":1920,\"thumbnail\":\"https://p/m.jpg\"},\n            \"small\":{\"url\":\"https://p/1280\",\"width\":1280},\"tiny\":{\"url\":\"https://p/960\",\"width\":960,\"thumbnail\":\"https://p/t.jpg\"}}}]}").RootElement);
            Check(pixabay.Count == 1 && pixabay[0].Download == "https://p/1920" && pixabay[0].Preview == "https://p/960", "workshop: Pixabay ignores empty sizes");
            Check(pixabay[0].Thumb == "https://p/m.jpg" && pixabay[0].Title == "Anime, sky, clouds", "workshop: Pixabay thumbnail and title");

            // Three Pexels items against one Pixabay item: the interleaved order alternates until
            // Pixabay runs out, and the remaining Pexels items follow.
            List<List<Workshop.Item>> sources = [[pexels[0], pexels[0], pexels[0]], [pixabay[0]]];
            Check(Workshop.Interleave(sources).Select(i => i.Source).SequenceEqual(["Pexels", "Pixabay", "Pexels", "Pexels"]), "workshop: sources are mixed fairly");
            // "pexels:999" never came from a parse call here, so Download is expected to throw
            // rather than fetch anything. Any exception counts.
            Check(Throws(() => Workshop.Download("pexels:999", _ => { }).GetAwaiter().GetResult()), "workshop: only results it returned can be downloaded");

            // The entry with id "../evil" must be dropped. The title must come from the search
            // text passed as the second argument, with its first letter capitalized.
            List<Workshop.Item> wallhaven = Workshop.ParseWallhaven(JsonDocument.Parse("{\"data\":[{\"id\":\"n6l2qq\",\"url\":\"https://wallhaven.cc/w/n6l2qq\",\"path\":\"https://w.wallhaven.cc/full/n6/wallhaven-n6l2qq.jpg\",\"dimension_x\":2560,\n          \"thumbs\":{\"large\":\"https://th.wallhaven.cc/lg/n6/n6l2qq.jpg\"}},\n         {\"id\":\"../evil\",\"path\":\"https://x/y.jpg\"}]}").RootElement, "one piece");
            Check(wallhaven.Count == 1 && wallhaven[0].Kind == "image" && wallhaven[0].Title == "One piece" && wallhaven[0].Width == 2560, "workshop: Wallhaven anime results parse");
            // A URL ending in .exe must still be given .mp4, and a query string must not leak into
            // the extension.
            Check(Workshop.FileExt(wallhaven[0].Download) == ".jpg" && Workshop.FileExt("https://v/clip.mp4?x=1") == ".mp4" && Workshop.FileExt("https://v/a.exe") == ".mp4", "workshop: saved files only get media extensions");

            Check(SiteBrowser.IsMediaFile("Luffy Gear 5.MP4") && !SiteBrowser.IsMediaFile("setup.exe") && !SiteBrowser.IsMediaFile("pack.zip"), "browser: only videos and images are installed");
            // A host must equal the site or end in "." plus the site, so "evilmoewalls.com" must
            // not pass.
            Check(SiteBrowser.OnSite("www.moewalls.com", "moewalls.com") && !SiteBrowser.OnSite("evilmoewalls.com", "moewalls.com"), "browser: site check can't be fooled by look-alike domains");

            var rules = new Settings();
            // The four booleans are toggled one at a time in the checks below, and each flag's
            // effect is tested in isolation against the default rules.
            Check(App.PauseReasonFor(rules, 5, false, false, false, false) == null, "pause: plays normally");
            Check(App.PauseReasonFor(rules, 3, false, false, false, false) != null && App.PauseReasonFor(rules, 2, false, false, false, false) != null, "pause: games and full-screen apps pause it");
            Check(App.PauseReasonFor(rules, 1, false, false, false, false) != null, "pause: locked screen / screensaver pauses it");
            Check(App.PauseReasonFor(rules, 5, true, false, false, false) != null && App.PauseReasonFor(new Settings { PauseOnBattery = false }, 5, true, false, false, false) == null, "pause: battery rule follows its switch");
            Check(App.PauseReasonFor(rules, 5, false, true, false, false) == null && App.PauseReasonFor(new Settings { PauseMaximized = true }, 5, false, true, false, false) != null, "pause: maximized rule is opt-in");
            // The manual-pause flag must yield exactly "paused by you", not just any reason.
            Check(App.PauseReasonFor(rules, 5, false, false, true, false) == "paused by you", "pause: manual pause wins");
            Check(App.PauseReasonFor(rules, 5, false, false, false, true) != null, "pause: being away pauses it so the screen can turn off");

            // Expected values: min(300, 600) - 5 = 295. A zero timeout counts as off, so (0, 600)
            // gives 595 and (60, 0) gives 55. Both off gives 0.
            Check(IdleTimeouts.PauseAfter(300, 600) == 295 && IdleTimeouts.PauseAfter(0, 600) == 595 && IdleTimeouts.PauseAfter(0, 0) == 0 && IdleTimeouts.PauseAfter(60, 0) == 55, "pause: away = 5 s before the earliest screensaver / screen-off timeout");
            // 8 - 5 = 3 falls below the 10-second floor, so 10 is expected.
            Check(IdleTimeouts.PauseAfter(8, 0) == 10, "pause: never sooner than 10 s");
            Check(IdleTimeouts.Action(59u, 60, 300, false, false) == null && IdleTimeouts.Action(60u, 60, 300, false, false) == "screensaver", "idle: screensaver starts exactly at its timeout");
            Check(IdleTimeouts.Action(300u, 0, 300, false, false) == "screen-off" && IdleTimeouts.Action(299u, 0, 300, false, false) == null, "idle: screen turns off at the power-plan timeout when there's no screensaver");
            // At 900 seconds idle, either trailing flag alone must prevent any action.
            Check(IdleTimeouts.Action(900u, 60, 300, true, false) == null && IdleTimeouts.Action(900u, 60, 300, false, true) == null, "idle: acts once, and not while the screensaver runs");
            Check(IdleTimeouts.Action(10000u, 0, 0, false, false) == null, "idle: nothing happens when both timeouts are off");

            // Shared accumulator passed by ref. The checks below rely on its value carried over
            // from the previous call, so their order matters.
            int wheel = 0;
            Check(Bar.WheelSteps(ref wheel, -120).SequenceEqual([false]) && wheel == 0, "volume wheel: one notch down = one step down");
            // 40 + 40 + 40 reaches the 120-unit notch on the third call, which returns one upward
            // step. The first two return nothing.
            Check(Bar.WheelSteps(ref wheel, 40).Count == 0 && Bar.WheelSteps(ref wheel, 40).Count == 0 && Bar.WheelSteps(ref wheel, 40).SequenceEqual([true]), "volume wheel: small smooth-scroll deltas add up to one step");
            // Reset so the next sequence starts from a known zero remainder.
            wheel = 0;
            Check(Bar.WheelSteps(ref wheel, 8).Count == 0 && wheel == 8, "volume wheel: a tiny nudge changes nothing");
            // The leftover +8 must not be added to -120, which would give a partial remainder.
            // Exactly one down step must fire, leaving the accumulator at 0.
            Check(Bar.WheelSteps(ref wheel, -120).SequenceEqual([false]) && wheel == 0, "volume wheel: changing direction doesn't fire leftovers the wrong way");
            // 360 is three 120-unit notches, so three upward steps are expected from one call.
            Check(Bar.WheelSteps(ref wheel, 360).SequenceEqual([true, true, true]), "volume wheel: a fast spin gives one step per notch");

            // Reads live system settings, so the check only demands non-negative values rather
            // than specific numbers.
            Check(IdleTimeouts.ScreenOffSeconds(false) >= 0 && !(IdleTimeouts.ScreensaverSeconds() < 0), "pause: Windows' timeouts can be read");
            Check(WallpaperHost.Html(new Settings(), "C:\\w\\a.mp4", true).Contains("window.setPaused"), "pause: wallpaper page can be paused");
            Check(WallpaperHost.Html(Style("none", "rain", "normal", "off"), "C:\\w\\a.mp4", true).Contains("if(window.paused)"), "pause: particle overlays idle while paused");

            string[] playlist = ["C:\\w\\a.mp4", "C:\\w\\b.jpg", "C:\\w\\c.webm"];
            // Random is seeded so the non-shuffle checks are repeatable. The step from the last
            // file must wrap back to the first.
            Check(App.NextInPlaylist(playlist, "C:\\w\\b.jpg", false, new Random(1)) == "C:\\w\\c.webm" && App.NextInPlaylist(playlist, "C:\\w\\c.webm", false, new Random(1)) == "C:\\w\\a.mp4", "playlist: in order, wrapping around");
            Check(App.NextInPlaylist(playlist, "C:\\other.mp4", false, new Random(1)) == "C:\\w\\a.mp4", "playlist: starts at the first file");
            // The current path is given in different letter case from the list entry, so shuffle
            // must still treat it as the same file, across 50 seeds.
            Check(Enumerable.Range(0, 50).All(i => App.NextInPlaylist(playlist, "C:\\w\\A.MP4", true, new Random(i)) != "C:\\w\\a.mp4"), "playlist: shuffle never repeats the current one");
            // An empty list must yield null, and a single-file list must return that file even in
            // shuffle mode.
            Check(App.NextInPlaylist(Array.Empty<string>(), "x", true, new Random()) == null && App.NextInPlaylist(["C:\\w\\a.mp4"], "C:\\w\\a.mp4", true, new Random()) == "C:\\w\\a.mp4", "playlist: empty and single-file folders");

            // Windows' screensaver switches must be recognized in either letter case and with a
            // ":" suffix.
            Check(Screensaver.IsScreensaverArgs(["/s"]) && Screensaver.IsScreensaverArgs(["/c:1234"]) && Screensaver.IsScreensaverArgs(["/P"]), "screensaver: Windows' arguments are recognized");
            Check(!Screensaver.IsScreensaverArgs(["--selftest"]) && !Screensaver.IsScreensaverArgs(["--quit"]) && !Screensaver.IsScreensaverArgs(Array.Empty<string>()), "screensaver: app arguments are not mistaken for it");

            Check(WallpaperHost.Locale().Length >= 2 && WallpaperHost.Html(new Settings { ClockStyle = "neon" }, "", false).Contains("toLocaleDateString('" + WallpaperHost.Locale() + "'"), "clock: date follows Windows' regional format");
            Check(Regex.IsMatch(Installer.Version, "^\\d+\\.\\d+\\.\\d+$"), "installer: clean version number");

            // A nonzero TestSplit makes Display.All report the primary screen as that many fake
            // screens. The finally block sets it back to 0 so the real-monitor check below sees
            // actual hardware.
            Display.TestSplit = 2;
            try
            {
                List<Display> screens = Display.All();
                // The two fake screens must touch edge to edge, and their widths must add up to
                // the primary screen's width.
                Check(screens.Count == 2 && screens[0].Primary && !screens[1].Primary
                      && screens[0].Bounds.Right == screens[1].Bounds.Left
                      && screens.Sum(d => d.Bounds.Width) == WF.Screen.PrimaryScreen!.Bounds.Width,
                      "multi-monitor: test split makes 2 side-by-side screens");

                // A real, shown form is needed so Display.Of has a window handle with an actual
                // on-screen position. It is disposed at the end of the try block.
                using var probe = new WF.Form
                {
                    StartPosition = WF.FormStartPosition.Manual,
                    Bounds = new Rectangle(screens[1].Bounds.X + 40, screens[1].Bounds.Y + 40, 300, 200),
                    ShowInTaskbar = false
                };
                probe.Show();
                Check(Display.Of(probe.Handle).Name == "TEST2", "multi-monitor: a window on the 2nd screen belongs to that screen's bar");
                // Moving the same handle tests that the screen lookup follows the window's current
                // position, not its position when first shown.
                probe.Location = new Point(screens[0].Bounds.X + 40, screens[0].Bounds.Y + 40);
                Check(Display.Of(probe.Handle).Name == "TEST1", "multi-monitor: moving it to the 1st screen moves it to that bar");
            }
            finally
            {
                Display.TestSplit = 0;
            }
            Check(Display.All().Count == WF.Screen.AllScreens.Length, "multi-monitor: real monitors when not testing");

            // An id containing "..\\" must be rejected with an exception, not written.
            Check(Throws(() => Tweaks.SetTrayIcon("..\\Run", true)), "tray: rejects ids that escape the registry key");
            Check(Throws(() => Tweaks.SetTaskbarItem("bogus", 1)), "taskbar items: only known switches are written");
        }

        /// <summary>
        /// Any false condition throws an exception whose message is "FAIL " plus the expectation,
        /// which ends Run.
        /// </summary>
        static void Check(bool ok, string name)
        {
            if (!ok) throw new Exception("FAIL " + name);
        }

        /// <summary>
        /// Returns true if the action throws any exception at all, and false if it completes.
        /// </summary>
        static bool Throws(Action action)
        {
            try
            {
                action();
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Builds Settings where only the three wallpaper options and the clock style differ from
        /// defaults. The clock defaults to "off", so most wallpaper checks carry no clock markup.
        /// </summary>
        internal static Settings Style(string motion, string overlay, string speed, string clock = "off") =>
            new Settings { WallpaperMotion = motion, WallpaperOverlay = overlay, WallpaperSpeed = speed, ClockStyle = clock };
    }
}
