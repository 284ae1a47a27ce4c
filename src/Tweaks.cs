/*
 * The Windows settings the program switches for the user: start with Windows, desktop icons, dark
 * mode, the taskbar's own buttons and which tray icons show. Each is the per-user registry value
 * Windows keeps for it, and Windows is told of the change where it needs telling. Also writes
 * shell links (.lnk) without COM.
 */
using System.Text;
using Microsoft.Win32;

namespace DesktopStyler;

static class Tweaks
{
    const string Cv = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\";
    const string Run = Cv + "Run", Advanced = Cv + @"Explorer\Advanced", Personalize = Cv + @"Themes\Personalize";
    const string NotifyIcons = @"Control Panel\NotifyIconSettings";
    const string AppName = "Astra Desk";

    public record Switch(string Id, string Label, int Value);
    public record TrayIcon(string Id, string Name, bool On);

    static readonly (string Id, string Label, string Key)[] Switches =
    [
        ("ShowTaskViewButton", "Task view", Advanced), ("TaskbarDa", "Widgets", Advanced), ("TaskbarMn", "Chat", Advanced),
        ("SearchboxTaskbarMode", "Search", Cv + "Search"), ("TaskbarAl", "Centered icons", Advanced),
    ];

    /// <summary>Creates the Start-menu shortcut to this program when it is missing.</summary>
    public static void EnsureStartMenuShortcut()
    {
        if (!File.Exists(Installer.StartMenuLink)) CreateShortcut(Installer.StartMenuLink, Environment.ProcessPath!);
    }

    public static bool StartsWithWindows => Registry.GetValue(Run, AppName, null) != null;

    public static void SetStartWithWindows(bool on)
    {
        if (on) Registry.SetValue(Run, AppName, $"\"{Environment.ProcessPath}\" --tray");
        else
        {
            using var key = Registry.CurrentUser.OpenSubKey(Run.Substring(Run.IndexOf('\\') + 1), true);
            key?.DeleteValue(AppName, false);
        }
    }

    public static bool DesktopIconsVisible => !Equals(Registry.GetValue(Advanced, "HideIcons", 0), 1);

    /// <summary>Stores the choice and, when it changes, toggles the live desktop's icons.</summary>
    public static void SetDesktopIcons(bool show)
    {
        if (show == DesktopIconsVisible) return;
        Registry.SetValue(Advanced, "HideIcons", show ? 0 : 1, RegistryValueKind.DWord);
        // The icons live in SHELLDLL_DefView, under Progman or, once the wallpaper was animated, a WorkerW.
        var view = Native.FindWindowEx(Native.FindWindow("Progman", null), 0, "SHELLDLL_DefView", null);
        if (view == 0) Native.EnumWindows((w, _) => (view = Native.FindWindowEx(w, 0, "SHELLDLL_DefView", null)) == 0, 0);
        if (view != 0) Native.SendMessage(view, 0x111 /*WM_COMMAND*/, 0x7402 /*toggle desktop icons*/, 0);
    }

    public static bool IsDark => Equals(Registry.GetValue(Personalize, "AppsUseLightTheme", 1), 0);

    public static void DarkMode(bool dark)
    {
        Registry.SetValue(Personalize, "AppsUseLightTheme", dark ? 0 : 1, RegistryValueKind.DWord);
        Registry.SetValue(Personalize, "SystemUsesLightTheme", dark ? 0 : 1, RegistryValueKind.DWord);
        Broadcast("ImmersiveColorSet");
    }

    /// <summary>The taskbar's own on/off buttons, with Windows' default (on) when unset.</summary>
    public static List<Switch> ReadTaskbarItems() =>
        Switches.Select(s => new Switch(s.Id, s.Label, Math.Clamp(Registry.GetValue(s.Key, s.Id, 1) as int? ?? 1, 0, 1))).ToList();

    public static void SetTaskbarItem(string? id, int value)
    {
        var s = Switches.FirstOrDefault(s => s.Id == id);
        if (s.Id == null) throw new ArgumentException("Unknown taskbar item " + id);
        Registry.SetValue(s.Key, s.Id, Math.Clamp(value, 0, 1), RegistryValueKind.DWord);
        Broadcast("TraySettings");
    }

    /// <summary>Windows' per-icon notification-area entries; On means always shown on the taskbar.</summary>
    public static List<TrayIcon> TrayIcons()
    {
        using var root = Registry.CurrentUser.OpenSubKey(NotifyIcons);
        return root == null ? [] : root.GetSubKeyNames().Select(id =>
        {
            using var key = root.OpenSubKey(id);
            // The path is Windows', so '\' separates folders even where Path doesn't think so.
            var path = (key?.GetValue("ExecutablePath") as string)?.Replace('\\', '/');
            return new TrayIcon(id, string.IsNullOrEmpty(path) ? id : Path.GetFileNameWithoutExtension(path), Equals(key?.GetValue("IsPromoted"), 1));
        }).ToList();
    }

    public static void SetTrayIcon(string? id, bool on)
    {
        if (id is null or "" or "." or ".." || id.IndexOfAny(['\\', '/']) >= 0) throw new ArgumentException("Bad tray icon id " + id);
        using var key = Registry.CurrentUser.OpenSubKey(NotifyIcons + "\\" + id, true)
            ?? throw new ArgumentException("Unknown tray icon " + id);
        key.SetValue("IsPromoted", on ? 1 : 0, RegistryValueKind.DWord);
    }

    /// <summary>Windows' own still wallpaper, or "" for a plain colour.</summary>
    public static string StillWallpaper() =>
        Registry.GetValue(@"HKEY_CURRENT_USER\Control Panel\Desktop", "Wallpaper", "") as string ?? "";

    /// <summary>Writes a shell link (MS-SHLLINK) to target: header, LinkInfo with the local path, working folder.</summary>
    public static void CreateShortcut(string link, string target)
    {
        // Each path is followed by the empty common path suffix.
        var ansi = Encoding.Default.GetBytes(target + "\0\0");
        var wide = Encoding.Unicode.GetBytes(target + "\0\0");
        var dir = Path.GetDirectoryName(target)!;
        Directory.CreateDirectory(Path.GetDirectoryName(link)!);
        using var w = new BinaryWriter(File.Create(link));
        // ShellLinkHeader: HasLinkInfo | HasWorkingDir | IsUnicode, FILE_ATTRIBUTE_NORMAL, SW_SHOWNORMAL.
        w.Write(0x4C); w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
        w.Write(0x92); w.Write(0x80); w.Write(new byte[32]); w.Write(1); w.Write(new byte[12]);
        // LinkInfo header (0x24 bytes), then a VolumeID (fixed drive, no serial, empty label) and the paths.
        int a = ansi.Length, u = wide.Length, path = 0x24 + 17;
        foreach (var v in new[] { path + a + u, 0x24, 1 /*VolumeIDAndLocalBasePath*/, 0x24, path, 0, path + a - 1, path + a, path + a + u - 2, 17, 3, 0, 16 })
            w.Write(v);
        w.Write((byte)0); w.Write(ansi); w.Write(wide);
        w.Write((short)dir.Length); w.Write(Encoding.Unicode.GetBytes(dir));
        w.Write(0);
    }

    static void Broadcast(string area) => Native.SendMessageTimeout(0xFFFF, 0x1A /*WM_SETTINGCHANGE*/, 0, area, 2 /*SMTO_ABORTIFHUNG*/, 1000, out _);
}
