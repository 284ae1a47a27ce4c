/*
 * Installs and uninstalls per user, with no admin rights. Install stops other copies and copies
 * the executable under local app data. It then creates Start-menu and desktop shortcuts and
 * registers an Apps entry whose uninstall strings call back into the installed executable.
 * Uninstall restores the Windows-side changes and removes the shortcuts and the registry entry. It
 * then leaves deleting the install folder, and optionally the settings, to a delayed cmd process
 * started just before this one exits. Main consults OfferInstall on a bare first launch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DesktopStyler;

/// Install to a real path with Start-menu entry and an
/// entry in Windows' Apps list, or remove it all again with everything put back.
/// Runs without admin; the install lives in the user's own programs folder.
static class Installer
{
    public static readonly string InstallDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", "DesktopStyler");
    public static string InstalledExe => Path.Combine(InstallDir, "DesktopStyler.exe");
    // The per-user Start menu's Programs folder, spelled out since Mono has no SpecialFolder.Programs.
    internal static string StartMenuLink => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs", "Astra Desk.lnk");
    static string DesktopLink => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.DesktopDirectory), "Astra Desk.lnk");
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DesktopStyler";
    /// <summary>
    /// Drops any build suffix after '+', so "1.2.0+abc123" becomes "1.2.0".
    /// </summary>
    public static string Version => Application.ProductVersion.Split('+')[0];
    /// <summary>
    /// Any path containing \bin\ counts as a development build and never shows the install prompt.
    /// </summary>
    static bool IsDevBuild => Environment.ProcessPath!
        .Contains(@"\bin\", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True only when the executable sits directly in InstallDir, ignoring case; a subfolder
    /// doesn't count.
    /// </summary>
    public static bool IsInstalled =>
        string.Equals(Path.GetDirectoryName(Environment.ProcessPath), InstallDir,
            StringComparison.OrdinalIgnoreCase);

    /// Returns true if the app should exit instead of continuing (after install/uninstall).
    public static bool OfferInstall(string[] args)
    {
        // Any argument, including --tray, skips the prompt.
        if (IsDevBuild || IsInstalled || args.Length > 0) return false;
        var pick = MessageBox.Show(
            "Install Astra Desk on this PC?\n\n" +
            "Yes: install it (Start menu, desktop shortcut, uninstall from Settings > Apps).\n" +
            "No: just run it this time.",
            "Astra Desk " + Version, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        // Cancel exits without running, No runs this copy once, and Yes installs and exits,
        // because Install starts the installed copy.
        if (pick == DialogResult.Cancel) return true;
        if (pick == DialogResult.No) return false;
        Install(quiet: false);
        return true;
    }

    public static void Install(bool quiet)
    {
        // Other copies are stopped first so InstalledExe isn't locked when it is overwritten.
        StopRunningCopies();
        Directory.CreateDirectory(InstallDir);
        // When already running from the installed path the copy is skipped, since a file can't be
        // copied onto itself.
        if (!string.Equals(Environment.ProcessPath, InstalledExe, StringComparison.OrdinalIgnoreCase))
            File.Copy(Environment.ProcessPath!, InstalledExe, overwrite: true);
        Tweaks.CreateShortcut(StartMenuLink, InstalledExe);
        Tweaks.CreateShortcut(DesktopLink, InstalledExe);
        using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
        {
            key.SetValue("DisplayName", "Astra Desk");
            key.SetValue("DisplayVersion", Version);
            key.SetValue("Publisher", "Astra Desk");
            key.SetValue("DisplayIcon", InstalledExe);
            key.SetValue("InstallLocation", InstallDir);
            // The path is quoted so Windows can run it even if the folder contains spaces.
            key.SetValue("UninstallString", $"\"{InstalledExe}\" --uninstall");
            key.SetValue("QuietUninstallString", $"\"{InstalledExe}\" --uninstall --quiet");
            // The size counts only the executable, in KB: 5,242,880 bytes gives 5120.
            key.SetValue("EstimatedSize", (int)(new FileInfo(InstalledExe).Length / 1024), RegistryValueKind.DWord);
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
        // The launched copy finds IsInstalled true, so it skips the prompt and starts normally.
        if (!quiet)
            Process.Start(new ProcessStartInfo(InstalledExe) { UseShellExecute = true });
    }

    public static void Uninstall(bool quiet, bool purge)
    {
        // Anything other than an explicit Yes leaves everything in place.
        if (!quiet && MessageBox.Show(
            "Remove Astra Desk?\n\nYour Windows taskbar, wallpaper and desktop go back to normal. " +
            "Wallpapers you downloaded stay in Videos\\Wallpapers.",
            "Astra Desk", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        StopRunningCopies();
        Taskbar.Apply("Normal");
        Taskbar.Unhide();
        Tweaks.SetDesktopIcons(show: true);
        Tweaks.SetStartWithWindows(false);
        // With ScreensaverOn false, Apply removes SCRNSAVE.EXE only when it still points at this
        // program's .scr.
        Screensaver.Apply(new Settings { ScreensaverOn = false });
        foreach (var link in new[] { StartMenuLink, DesktopLink })
            try { File.Delete(link); } catch { }
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);
        // A quiet uninstall never asks, so purge keeps the value it was given.
        if (!quiet && !purge)
            purge = MessageBox.Show("Also delete your Astra Desk settings?", "Astra Desk",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        // The last message comes before the delayed removal starts, so cmd's wait begins as this
        // process ends.
        if (!quiet) MessageBox.Show("Astra Desk was removed.", "Astra Desk",
            MessageBoxButtons.OK, MessageBoxIcon.Information);
        // Can't delete our own exe while running: schedule it for after we exit.
        var doomed = new List<string>();
        if (Directory.Exists(InstallDir)) doomed.Add(InstallDir);
        if (purge && Directory.Exists(Settings.Dir)) doomed.Add(Settings.Dir);
        // cmd waits about 3 seconds so this process can exit, then removes each folder, for
        // example "timeout … & rmdir /s /q "A" & rmdir /s /q "B""; each & step runs even if an
        // earlier one fails.
        if (doomed.Count > 0)
            Process.Start(new ProcessStartInfo("cmd.exe",
                "/c timeout /t 3 /nobreak >nul & " + string.Join(" & ", doomed.Select(d => $"rmdir /s /q \"{d}\"")))
                { CreateNoWindow = true, UseShellExecute = false });
    }

    /// <summary>
    /// Signals the quit event that the first instance listens on, then waits up to 8 seconds for
    /// each other DesktopStyler process and kills any still running. This process is excluded by
    /// id, and errors such as a process already gone are ignored.
    /// </summary>
    static void StopRunningCopies()
    {
        using (var quit = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\DesktopStyler.Quit"))
            quit.Set();
        int me = Environment.ProcessId;
        foreach (var p in Process.GetProcessesByName("DesktopStyler").Where(p => p.Id != me))
            try { if (!p.WaitForExit(8000)) p.Kill(); } catch { }
    }
}
