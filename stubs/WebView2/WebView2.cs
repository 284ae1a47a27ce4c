// Stand-in for the Microsoft.Web.WebView2 package (Core and WinForms) on non-Windows builds. It renders nothing
// but keeps history and host mappings and raises navigation events as the runtime does. Test hooks: each line
// appended to the file WEBVIEW2_STANDIN_INBOX names is raised as WebMessageReceived; PostWebMessageAsJson appends
// one line to the file WEBVIEW2_STANDIN_OUTBOX names.
#nullable disable
#pragma warning disable CS0067 // download events: the stand-in never downloads
using System.Drawing.Imaging;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception { }

    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }
    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }
    public enum CoreWebView2DownloadInterruptReason { None }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// A fixed string here; the runtime's call reports the version actually installed.
        /// </summary>
        public static string GetAvailableBrowserVersionString() => "140.0.3485.54";

        /// <summary>
        /// browserExecutableFolder is ignored here, while the runtime uses it to find the browser.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public class CoreWebView2WebMessageReceivedEventArgs(string json) : EventArgs { public string WebMessageAsJson { get; } = json; }
    public class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs { public string Uri { get; } = uri; }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri { get; } public bool Handled { get; set; } }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public CoreWebView2DownloadOperation DownloadOperation { get; }
        public string ResultFilePath { get; set; }
        public bool Cancel { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2DownloadOperation
    {
        public event EventHandler<object> BytesReceivedChanged, StateChanged;
        public string Uri { get; }
        public ulong? TotalBytesToReceive { get; }
        public long BytesReceived { get; }
        public CoreWebView2DownloadState State { get; }
        public CoreWebView2DownloadInterruptReason InterruptReason { get; }
        public string ResultFilePath { get; }
    }

    public class CoreWebView2
    {
        static readonly string outbox = Environment.GetEnvironmentVariable("WEBVIEW2_STANDIN_OUTBOX");
        readonly Control view;
        readonly List<string> history = [];
        readonly Dictionary<string, string> hosts = [];
        int at = -1;

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;

        public CoreWebView2Settings Settings { get; } = new();
        public bool CanGoBack => at > 0;
        public bool CanGoForward => at < history.Count - 1;

        internal CoreWebView2(Control view)
        {
            this.view = view;
            var inbox = Environment.GetEnvironmentVariable("WEBVIEW2_STANDIN_INBOX");
            if (inbox == null) return;
            // Only lines appended from now on count, read on the UI thread as they arrive.
            long read = File.Exists(inbox) ? new FileInfo(inbox).Length : 0;
            var timer = new System.Windows.Forms.Timer { Interval = 100, Enabled = true };
            view.Disposed += (_, _) => timer.Dispose();
            timer.Tick += (_, _) =>
            {
                if (!File.Exists(inbox)) return;
                using var f = new FileStream(inbox, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var bytes = new byte[f.Length - read];
                f.Position = read;
                f.Read(bytes, 0, bytes.Length);
                int end = Array.LastIndexOf(bytes, (byte)'\n') + 1; // a line still being written waits
                read += end;
                foreach (var line in Encoding.UTF8.GetString(bytes, 0, end).Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
                    WebMessageReceived?.Invoke(this, new(line));
            };
        }

        public void Navigate(string uri)
        {
            history.RemoveRange(at + 1, history.Count - at - 1);
            history.Add(uri);
            Load(at + 1);
        }

        public void GoBack() => Load(at - 1);
        public void GoForward() => Load(at + 1);
        public void Reload() => Load(at);

        void Load(int i)
        {
            at = i;
            var uri = history[i];
            view.BeginInvoke(() =>
            {
                NavigationStarting?.Invoke(this, new(uri));
                NavigationCompleted?.Invoke(this, new());
            });
        }

        /// <summary>
        /// accessKind is ignored and nothing is served from the folder; the runtime serves the
        /// folder's files under the host name.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) => hosts[hostName] = folderPath;
        public void ClearVirtualHostNameToFolderMapping(string hostName) => hosts.Remove(hostName);
        /// <summary>
        /// Returns a new id without ever running the script, unlike the runtime, which runs it in
        /// each new document.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) => Task.FromResult(Guid.NewGuid().ToString("B"));
        /// <summary>
        /// Always answers "null" without running the script; the runtime returns the script's
        /// result as JSON.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null");

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            if (outbox != null) File.AppendAllText(outbox, webMessageAsJson + "\n");
        }

        /// <summary>
        /// Paints the control itself, which shows no page, where the runtime captures the rendered
        /// web content.
        /// </summary>
        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            using var b = new Bitmap(view.Width, view.Height);
            view.DrawToBitmap(b, new(Point.Empty, b.Size));
            b.Save(imageStream, imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? ImageFormat.Png : ImageFormat.Jpeg);
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }
        public CoreWebView2 CoreWebView2 { get; private set; }
        public bool CanGoBack => CoreWebView2?.CanGoBack ?? false;
        public bool CanGoForward => CoreWebView2?.CanGoForward ?? false;
        public void GoBack() => CoreWebView2?.GoBack();
        public void GoForward() => CoreWebView2?.GoForward();
        public void Reload() => CoreWebView2?.Reload();

        /// <summary>
        /// The environment argument is ignored; the runtime creates the browser in it.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            _ = Handle; // the runtime attaches to the control's window
            CoreWebView2 ??= new(this);
            return Task.CompletedTask;
        }
    }
}
