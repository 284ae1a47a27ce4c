/*
 * The few newer .NET APIs the code calls that net48 and Polyfill don't give. ProcessPath is the
 * program's own .exe (Polyfill's is the host process, which under Mono is the runtime itself).
 */
using System.Diagnostics;
using System.Reflection;

namespace DesktopStyler;

enum HighDpiMode { PerMonitorV2 }

static class Compat
{
    extension(Application)
    {
        // net48 takes its DPI awareness from the manifest, so there is nothing to set at run time.
        public static bool SetHighDpiMode(HighDpiMode mode) => true;
    }

    extension(Environment)
    {
        public static long TickCount64 => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }

    extension(FolderBrowserDialog dialog)
    {
        // net48's dialog always shows its description above the folders, not as the title.
        public bool UseDescriptionForTitle { get => false; set { } }
    }
}
