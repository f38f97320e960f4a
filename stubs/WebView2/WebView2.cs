// Stand-in for Microsoft's WebView2 browser control, built instead of the Microsoft.Web.WebView2 package
// where Edge's WebView2 runtime cannot run (not on Windows). Only the members the launcher calls.
// The control is a read-only text view: Navigate resolves the URL through the folder mapping and shows
// the page file it opened (or that it is missing); PostWebMessageAsJson writes each message as one line
// to standard output and into the view; each line read from standard input is delivered on the UI
// thread as a web message from the page, with a CoreWebView2File for each path in its "files" array.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : TextBox
    {
        public WebView2() { Multiline = true; ReadOnly = true; ScrollBars = ScrollBars.Vertical; ForeColor = Color.White; }
        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }
        internal void Show(string line) => AppendText(line + Environment.NewLine);
    }
}

namespace Microsoft.Web.WebView2.Core
{
    using Microsoft.Web.WebView2.WinForms;

    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) { }
    }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null,
            CoreWebView2EnvironmentOptions options = null) => Task.FromResult(new CoreWebView2Environment());
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsNonClientRegionSupportEnabled { get; set; }
    }

    public class CoreWebView2File
    {
        internal CoreWebView2File(string path) => Path = path;
        public string Path { get; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        readonly string message;
        internal CoreWebView2WebMessageReceivedEventArgs(string message, List<object> objects) { this.message = message; AdditionalObjects = objects; }
        public string TryGetWebMessageAsString() => message;
        public IReadOnlyList<object> AdditionalObjects { get; }
    }

    public class CoreWebView2
    {
        readonly WebView2 view;
        readonly Dictionary<string, string> hosts = new(StringComparer.OrdinalIgnoreCase);
        Thread reader;
        internal CoreWebView2(WebView2 view) => this.view = view;

        public CoreWebView2Settings Settings { get; } = new();
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) =>
            hosts[hostName] = folderPath;

        public void Navigate(string uri)
        {
            var u = new Uri(uri);
            var file = hosts.TryGetValue(u.Host, out var dir) ? Path.Combine(dir, Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/')) : null;
            view.Show(file != null && File.Exists(file) ? "Page: " + file : "Page missing: " + uri);
            // The page talks once it is loaded: from now on standard input stands in for it.
            if (reader != null) return;
            reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) { var l = line; view.BeginInvoke(new Action(() => Deliver(l))); }
            }) { IsBackground = true };
            reader.Start();
        }

        void Deliver(string line)
        {
            var files = new List<object>();
            try
            {
                using var doc = JsonDocument.Parse(line);
                if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("files", out var f) && f.ValueKind == JsonValueKind.Array)
                    foreach (var p in f.EnumerateArray()) files.Add(new CoreWebView2File(p.GetString()));
            }
            catch (JsonException) { }
            view.Show("> " + line);
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(line, files));
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Console.Out.WriteLine(webMessageAsJson);
            Console.Out.Flush();
            view.Show(webMessageAsJson);
        }
    }
}
