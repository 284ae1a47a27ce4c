using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Xunit;

namespace DesktopStyler.Tests;

/// <summary>The program started as the README starts it, each job done through its own switches or the settings page's messages.</summary>
public class ProgramTests
{
    [Fact]
    public void SelfTest_passes()
    {
        using var box = new Sandbox();
        // The self-test reports both through its exit code and by writing PASS to selftest.txt in
        // the data folder.
        Assert.Equal(0, box.Run("--selftest"));
        Assert.Equal("PASS", File.ReadAllText(Path.Combine(box.Data, "selftest.txt")));
    }

    [Fact]
    public void Install_writes_the_copy_and_shortcuts_and_uninstall_removes_them()
    {
        using var box = new Sandbox();
        // .NET maps LocalApplicationData to ~/.local/share on Linux, so this is the per-user
        // Programs folder under the sandbox's home.
        var dir = Path.Combine(box.Home, ".local", "share", "Programs", "DesktopStyler");
        var exe = Path.Combine(dir, "DesktopStyler.exe");
        var links = new[] { Path.Combine(box.Home, ".config", "Microsoft", "Windows", "Start Menu", "Programs", "Astra Desk.lnk"),
                            Path.Combine(box.Home, "Desktop", "Astra Desk.lnk") };
        Assert.Equal(0, box.Run("--install --quiet"));
        Assert.True(File.Exists(exe));
        foreach (var link in links)
            Assert.Contains(exe, System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(link)));

        Assert.Equal(0, box.Run("--uninstall --quiet"));
        Assert.All(links, l => Assert.False(File.Exists(l)));
        // cmd.exe removes the folder a few seconds after the program has exited.
        Sandbox.WaitUntil(() => !Directory.Exists(dir), 15, "the install folder to go");
    }
}

/// <summary>The running program, driven through the WebView2 stand-in's inbox as the settings page drives it.</summary>
public class SettingsPageTests
{
    /// <summary>
    /// Settings are written before the start so the program reads them at launch; the caller owns
    /// and disposes the returned sandbox.
    /// </summary>
    static Sandbox Launch(object? settings = null, params (string, string)[] env)
    {
        var box = new Sandbox();
        if (settings != null) box.WriteSettings(settings);
        box.Start("--test-screens 2", env);
        // The inbox is read from the moment the settings window has its web view, which is before
        // it writes out the page; then what the page sends once it has loaded.
        Sandbox.WaitUntil(() => File.Exists(Path.Combine(box.Data, "ui", "ui.html")), 30, "the settings window");
        // Launch returns only after a state has been read back, so each test begins with a program
        // that already answers messages.
        box.Send("{\"cmd\":\"perf\"}");
        box.State();
        return box;
    }

    /// <summary>
    /// Each file holds its own name as text, so a copy can be told apart by its content, as the
    /// lock screen test does with a.png.
    /// </summary>
    static string Walls(Sandbox box)
    {
        var dir = Path.Combine(box.Home, "walls");
        Directory.CreateDirectory(dir);
        foreach (var name in new[] { "a.png", "b.mp4" }) File.WriteAllText(Path.Combine(dir, name), name);
        return dir;
    }

    [Fact]
    public void Taskbar_mode_is_saved_and_the_state_comes_back()
    {
        using var box = Launch();
        box.Send("{\"cmd\":\"taskbar\",\"mode\":\"Custom\"}");
        var state = box.State();
        Assert.Equal("Custom", state.GetProperty("taskbar").GetString());
        Assert.Equal("Custom", box.Settings().GetProperty("TaskbarMode").GetString());
        Assert.Equal(2, state.GetProperty("screens").GetInt32());
        Assert.Equal(6, state.GetProperty("shortcuts").EnumerateArray().Count(k => k.GetProperty("on").GetBoolean()));
        box.Send("{\"cmd\":\"taskbar\",\"mode\":\"Sideways\"}");
        // A bad mode does not stop the program; it comes back as the state's error text.
        Assert.Equal("Unknown mode Sideways", box.State().GetProperty("error").GetString());
    }

    [Fact]
    public void Windows_switches_change_their_registry_values()
    {
        using var box = Launch();
        box.Send("{\"cmd\":\"icons\",\"on\":false}");
        Assert.False(box.State().GetProperty("desktopIcons").GetBoolean());
        box.Send("{\"cmd\":\"dark\",\"on\":true}");
        Assert.True(box.State().GetProperty("dark").GetBoolean());
        box.Send("{\"cmd\":\"native\",\"id\":\"TaskbarDa\",\"value\":0}");
        Assert.Equal(0, box.State().GetProperty("takeover").EnumerateArray()
            .Single(t => t.GetProperty("id").GetString() == "TaskbarDa").GetProperty("value").GetInt32());
        box.Send("{\"cmd\":\"startup\",\"on\":true}");
        Assert.True(box.State().GetProperty("startsWithWindows").GetBoolean());
        box.Send("{\"cmd\":\"startup\",\"on\":false}");
        Assert.False(box.State().GetProperty("startsWithWindows").GetBoolean());
        // After JSON unescaping the id is ..\Run, which is not accepted as a tray icon id.
        box.Send("{\"cmd\":\"tray\",\"id\":\"..\\\\Run\",\"on\":true}");
        Assert.StartsWith("Bad tray icon id", box.State().GetProperty("error").GetString());
    }

    [Fact]
    public void Lock_screen_takes_a_png_wallpaper_but_not_an_uncaptured_video()
    {
        using var box = new Sandbox();
        // The wallpaper files live in a second sandbox's home because they must exist before
        // Launch writes settings that name them.
        var dir = Walls(box);
        using var app = Launch(new { Wallpaper = Path.Combine(dir, "a.png"), PlaylistFolder = dir });
        app.Send("{\"cmd\":\"lockNow\"}");
        Assert.Contains("Lock screen updated", app.Next(m => m.TryGetProperty("toast", out _)).GetProperty("toast").GetString());
        // The lock screen stub copies into LocalApplicationData/LockScreen, which is
        // ~/.local/share here; the text a.png proves the copy came from a.png.
        Assert.Equal("a.png", File.ReadAllText(Path.Combine(app.Home, ".local", "share", "LockScreen", "lockscreen.png")));

        app.Send("{\"cmd\":\"next\"}");   // b.mp4, which turns the wallpaper on
        // With the wallpaper off, the current video has not been captured to an image, so setting
        // the lock screen must fail with an error toast.
        app.Send("{\"cmd\":\"wall\",\"on\":false}");
        app.Send("{\"cmd\":\"lockNow\"}");
        var toast = app.Next(m => m.TryGetProperty("toast", out _));
        Assert.True(toast.GetProperty("error").GetBoolean());
        Assert.Contains("Turn the wallpaper on first", toast.GetProperty("toast").GetString());
    }

    [Fact]
    public void Playlist_motion_overlay_and_clock_write_the_wallpaper_page()
    {
        using var box = new Sandbox();
        using var app = Launch(new { PlaylistFolder = Walls(box) });
        // Read afresh on each call, since the page changes after each command.
        string Page() => File.ReadAllText(Path.Combine(app.Data, "wallpaper.html"));
        app.Send("{\"cmd\":\"next\"}");
        var state = app.State();
        Assert.Equal("a.png", state.GetProperty("wallpaperName").GetString());
        Assert.Equal("drift", state.GetProperty("motion").GetString());   // a still image gets motion
        Assert.Contains("<img id=m src=\"https://media.local/a.png\">", Page());
        // The still image's drift motion runs 30s at the starting speed; fast halves it to 15s.
        Assert.Contains("animation:fx 30s", Page());

        app.Send("{\"cmd\":\"wallFx\",\"overlay\":\"snow\",\"speed\":\"fast\"}");
        app.Send("{\"cmd\":\"clock\",\"style\":\"neon\",\"position\":\"top-left\",\"h24\":true}");
        // Reading the state waits until both commands are handled before the page is inspected.
        app.State();
        Assert.Contains("animation:fx 15s", Page());
        Assert.Contains("['snow']", Page());
        Assert.Contains("class=\"neon top-left\"", Page());
        Assert.Contains("const H24=true", Page());

        app.Send("{\"cmd\":\"next\"}");
        Assert.Equal("b.mp4", app.State().GetProperty("wallpaperName").GetString());
        Assert.Contains("<video id=m src=\"https://media.local/b.mp4\"", Page());
        app.Send("{\"cmd\":\"wallFx\",\"motion\":\"spin\"}");
        Assert.Equal("Unknown option spin", app.State().GetProperty("error").GetString());
    }

    [Fact]
    public void Pause_pauses_the_wallpaper_until_pressed_again()
    {
        using var app = Launch();
        app.Send("{\"cmd\":\"pause\"}");
        var state = app.State();
        Assert.True(state.GetProperty("manualPause").GetBoolean());
        Assert.Equal("paused by you", state.GetProperty("pauseReason").GetString());
        Assert.Contains("wallpaper paused: paused by you", app.Log());
        app.Send("{\"cmd\":\"pause\"}");
        // A second pause toggles it off, and the reason becomes JSON null.
        Assert.Equal(JsonValueKind.Null, app.State().GetProperty("pauseReason").ValueKind);
    }

    [Fact]
    public void A_shortcut_key_runs_its_action()
    {
        using var app = Launch();
        // The key press goes to the X display, not the inbox; the program's shortcut for
        // ctrl+alt+b switches the taskbar to Custom, which is also saved.
        Process.Start("xdotool", "key ctrl+alt+b")!.WaitForExit();
        Assert.Equal("Custom", app.State().GetProperty("taskbar").GetString());
        Assert.Equal("Custom", app.Settings().GetProperty("TaskbarMode").GetString());
    }

    [DllImport("libX11.so.6")] static extern nint XOpenDisplay(string? name);
    [DllImport("libX11.so.6")] static extern nint XInternAtom(nint display, string name, bool onlyIfExists);
    [DllImport("libX11.so.6")] static extern int XChangeProperty(nint display, nint window, nint property, nint type, int format, int mode, nint[] data, int count);
    [DllImport("libX11.so.6")] static extern int XCloseDisplay(nint display);

    [Fact]
    public void A_maximized_window_of_another_program_pauses_the_wallpaper_while_its_switch_is_on()
    {
        using var app = Launch(new { PauseMaximized = true });
        var logo = Process.Start("xlogo");
        try
        {
            // --sync makes xdotool wait until a matching window exists, then print its id in
            // decimal, read here as one line.
            var find = Process.Start(new ProcessStartInfo("xdotool", "search --sync --class xlogo") { UseShellExecute = false, RedirectStandardOutput = true })!;
            var window = find.StandardOutput.ReadLine()!;
            var d = XOpenDisplay(null);
            // Writes the vertical and horizontal maximized atoms into the window's _NET_WM_STATE
            // as two 32-bit items, replacing what was there.
            XChangeProperty(d, (nint)long.Parse(window), XInternAtom(d, "_NET_WM_STATE", false), 4 /*XA_ATOM*/, 32, 0 /*PropModeReplace*/,
                [XInternAtom(d, "_NET_WM_STATE_MAXIMIZED_VERT", false), XInternAtom(d, "_NET_WM_STATE_MAXIMIZED_HORZ", false)], 2);
            XCloseDisplay(d);
            Process.Start("xdotool", "windowfocus " + window)!.WaitForExit();
            // Waits for a message whose pauseReason is a string, skipping states where it is null.
            Assert.Equal("a maximized window covers the desktop", app.Next(m => m.TryGetProperty("pauseReason", out var r)
                && r.ValueKind == JsonValueKind.String).GetProperty("pauseReason").GetString());
            // Turning the switch off lifts the pause while the window stays maximized.
            app.Send("{\"cmd\":\"perf\",\"maximized\":false}");
            Assert.Equal(JsonValueKind.Null, app.State().GetProperty("pauseReason").ValueKind);
        }
        finally { logo.Kill(); }
    }

    [Fact]
    public void Idle_time_starts_the_screensaver_and_input_ends_it()
    {
        using var box = new Sandbox();
        box.WriteSettings(new { ScreensaverOn = true });
        box.Start("--tray --test-idle 5");
        // Mono names every process it runs mono-sgen, so the saver is found by its command line.
        static int Savers(string signal = "0") => System.Diagnostics.Process.Start("pkill", $"-{signal} -f \"DesktopStyler[.](exe|scr) /s\"")
            is var p && p.WaitForExit(5000) && p.ExitCode == 0 ? 1 : 0;
        try
        {
            // log.txt is checked to exist before its text is read.
            Sandbox.WaitUntil(() => File.Exists(Path.Combine(box.Data, "log.txt")) && box.Log().Contains("starting the screensaver"), 30, "the screensaver");
            Sandbox.WaitUntil(() => Savers() == 1, 20, "the screensaver process");
            Sandbox.WaitUntil(() => File.Exists(Path.Combine(box.Data, "screensaver.html")), 10, "the screensaver page");
            Thread.Sleep(2500);   // past the saver's start-up grace period
            System.Diagnostics.Process.Start("xdotool", "mousemove_relative 5 5")!.WaitForExit();
            Sandbox.WaitUntil(() => Savers() == 0, 15, "input to end the screensaver");
        }
        finally
        {
            Savers("9");
        }
    }

    [Fact]
    public void Wallpaper_search_and_download_reach_the_page()
    {
        using var server = new WorkshopServer();
        using var app = Launch(null, ("DESKTOPSTYLER_WORKSHOP_URL", server.Url));
        app.Send("{\"cmd\":\"keys\",\"pexels\":\"k1\",\"pixabay\":\"k2\"}");
        Assert.True(app.State().GetProperty("pexelsKey").GetBoolean());
        app.Send("{\"cmd\":\"wsSearch\",\"q\":\"\",\"page\":1,\"source\":\"all\"}");
        var page = app.Next(m => m.TryGetProperty("wsPage", out _)).GetProperty("wsPage");
        var results = page.GetProperty("results").EnumerateArray().ToList();
        Assert.Equal(new[] { "Wallhaven", "Pexels", "Pixabay" }, results.Take(3).Select(r => r.GetProperty("source").GetString()));
        Assert.Empty(page.GetProperty("warnings").EnumerateArray());

        // results[1] is the Pexels item, per the order checked above; its download is saved as
        // .mp4.
        var key = results[1].GetProperty("key").GetString()!;
        app.Send($"{{\"cmd\":\"wsGet\",\"key\":\"{key}\"}}");
        app.Next(m => m.TryGetProperty("wsProgress", out _));
        Assert.True(app.Next(m => m.TryGetProperty("wsResult", out _), 60).GetProperty("wsResult").GetProperty("done").GetBoolean());
        // The file lands in ~/Videos/Wallpapers under the key with ':' replaced by '-', and
        // becomes the saved wallpaper.
        var file = Path.Combine(app.Home, "Videos", "Wallpapers", key.Replace(':', '-') + ".mp4");
        Assert.True(File.Exists(file));
        Assert.Equal(file, app.Settings().GetProperty("Wallpaper").GetString());
    }

    [Fact]
    public void Ui_test_run_reports_each_section_and_the_rejected_keys()
    {
        using var server = new WorkshopServer();
        using var box = new Sandbox();
        var dir = Path.Combine(box.Home, "uitest");
        // WaitForExit(120000) gives the run two minutes and is true only if the process exited.
        Assert.True(box.Start($"--uitest \"{dir}\"", ("DESKTOPSTYLER_WORKSHOP_URL", server.Url)).WaitForExit(120000));
        var report = File.ReadAllText(Path.Combine(dir, "report.txt"));
        Assert.DoesNotContain("CRASHED", report);
        // Both refused keys must be listed, separated by " | ", and at least one Wallhaven result
        // still counted, as a number starting 1-9.
        Assert.Matches("stock sources with invalid keys: Pexels: API key rejected.* \\| Pixabay: API key rejected.*; wallhaven results still shown: [1-9]", report);
        Assert.Equal(13, Directory.GetFiles(dir, "*.png").Length);
    }
}
