using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DesktopStyler.Tests;

/// <summary>
/// A home folder of its own for the program started the way the README starts it: Mono, the native
/// stand-in on the library path, stubs/bin on the PATH, and the WebView2 stand-in's inbox and outbox.
/// </summary>
sealed class Sandbox : IDisposable
{
    public static readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    public readonly string Home = Path.Combine(Path.GetTempPath(), "astra-" + Guid.NewGuid().ToString("N"));
    public string Data => Path.Combine(Home, ".local", "share", "DesktopStyler");
    string Inbox => Path.Combine(Home, "inbox.jsonl");
    string Outbox => Path.Combine(Home, "outbox.jsonl");
    readonly List<Process> started = [];
    int read;

    public Sandbox() => Directory.CreateDirectory(Home);

    public Process Start(string args, params (string Name, string Value)[] env)
    {
        var psi = new ProcessStartInfo("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "DesktopStyler.exe")}\" {args}") { UseShellExecute = false };
        psi.EnvironmentVariables["HOME"] = Home;
        psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
        psi.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
        psi.EnvironmentVariables["MONO_XSYNC"] = "1";
        psi.EnvironmentVariables["LD_LIBRARY_PATH"] = AppContext.BaseDirectory;
        psi.EnvironmentVariables["PATH"] = Path.Combine(Repo, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
        psi.EnvironmentVariables["WEBVIEW2_STANDIN_INBOX"] = Inbox;
        psi.EnvironmentVariables["WEBVIEW2_STANDIN_OUTBOX"] = Outbox;
        foreach (var (name, value) in env) psi.EnvironmentVariables[name] = value;
        File.AppendAllText(Inbox, "");
        var p = Process.Start(psi)!;
        started.Add(p);
        return p;
    }

    /// <summary>Runs the program to its end and gives its exit code.</summary>
    public int Run(string args, int seconds = 60)
    {
        var p = Start(args);
        Assert.True(p.WaitForExit(seconds * 1000), "the program did not exit: " + args);
        return p.ExitCode;
    }

    public void WriteSettings(object settings)
    {
        Directory.CreateDirectory(Data);
        File.WriteAllText(Path.Combine(Data, "settings.json"), JsonSerializer.Serialize(settings));
    }

    public JsonElement Settings() => JsonDocument.Parse(File.ReadAllText(Path.Combine(Data, "settings.json"))).RootElement;

    /// <summary>Plays the settings page: one message to the program, whose answers are the ones read next.</summary>
    public void Send(string json)
    {
        // A command can answer twice (a change event, then the command's own push): the earlier
        // command's answers are let through first and passed over.
        Thread.Sleep(300);
        if (File.Exists(Outbox)) read = File.ReadAllLines(Outbox).Length;
        File.AppendAllText(Inbox, json + "\n");
    }

    /// <summary>The next message the program posts to the page that matches, skipping the ones before it.</summary>
    public JsonElement Next(Func<JsonElement, bool> match, int seconds = 20)
    {
        for (var until = DateTime.Now.AddSeconds(seconds); DateTime.Now < until; Thread.Sleep(100))
        {
            var lines = File.Exists(Outbox) ? File.ReadAllLines(Outbox) : [];
            for (; read < lines.Length; read++)
            {
                var msg = JsonDocument.Parse(lines[read]).RootElement;
                if (match(msg)) { read++; return msg; }
            }
        }
        throw new TimeoutException("no such message from the program");
    }

    /// <summary>The next state push (the object MainForm.PushState sends).</summary>
    public JsonElement State() => Next(m => m.TryGetProperty("taskbar", out _));

    public string Log() => File.ReadAllText(Path.Combine(Data, "log.txt"));

    public static void WaitUntil(Func<bool> done, int seconds = 20, string what = "condition")
    {
        for (var until = DateTime.Now.AddSeconds(seconds); !done(); Thread.Sleep(200))
            if (DateTime.Now > until) throw new TimeoutException("timed out waiting for " + what);
    }

    public void Dispose()
    {
        foreach (var p in started) try { if (!p.HasExited) p.Kill(); } catch { }
        try { Directory.Delete(Home, true); } catch { }
    }
}

/// <summary>The wallpaper search's local replacement server (stubs/workshop_server.py) on a free port.</summary>
sealed class WorkshopServer : IDisposable
{
    public readonly string Url;
    readonly Process server;

    public WorkshopServer()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        Url = "http://127.0.0.1:" + port;
        server = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(Sandbox.Repo, "stubs", "workshop_server.py")}\" --port {port}")
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        server.StandardOutput.ReadLine();   // ready
    }

    public void Dispose() { try { server.Kill(); } catch { } }
}
