// Stand-in for Microsoft.Web.WebView2 (Windows only). No browser runs here: the control shows the
// page's mapped file, a box where the JSON a page would post is typed and sent with Enter (raising
// WebMessageReceived), and a log of every message posted to the page, also written to standard
// output as "webview: <json>". It does not render the page.
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind
    {
        Deny,
        Allow,
        DenyCors
    }

    public class CoreWebView2EnvironmentOptions
    {
        public string? AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Ignores every argument and returns at once, unlike WebView2, which uses the given
        /// browser folder, user data folder and options for the browser it starts.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(
            string? browserExecutableFolder = null,
            string? userDataFolder = null,
            CoreWebView2EnvironmentOptions? options = null) =>
            Task.FromResult(new CoreWebView2Environment());
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public CoreWebView2WebMessageReceivedEventArgs(string webMessageAsJson) => WebMessageAsJson = webMessageAsJson;

        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2
    {
        private readonly Dictionary<string, string> _folders = new(StringComparer.OrdinalIgnoreCase);

        internal event Action<string>? Navigated;
        internal event Action<string>? Posted;

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        /// <summary>
        /// The access kind is ignored here, so every mapped host counts as allowed, while WebView2
        /// applies it to the page's requests.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) =>
            _folders[hostName] = folderPath;

        /// <summary>Where a mapped virtual host URL points on disk, or the URL itself.</summary>
        internal string Resolve(string uri)
        {
            var parsed = new Uri(uri);
            return _folders.TryGetValue(parsed.Host, out var folder)
                ? Path.Combine(folder, parsed.AbsolutePath.TrimStart('/'))
                : uri;
        }

        /// <summary>
        /// Only raises Navigated and loads nothing, while WebView2 loads and renders the page.
        /// </summary>
        public void Navigate(string uri) => Navigated?.Invoke(uri);

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Console.WriteLine("webview: " + webMessageAsJson);
            Posted?.Invoke(webMessageAsJson);
        }

        internal void RaiseWebMessage(string json) =>
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json));
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly Label _page = new() { Dock = DockStyle.Top, Height = 24 };
        private readonly TextBox _input = new() { Dock = DockStyle.Top };
        private readonly TextBox _log = new()
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical
        };

        public WebView2()
        {
            Controls.Add(_log);
            Controls.Add(_input);
            Controls.Add(_page);
            _page.Text = "WebView2 (stand-in): no page yet";
            _input.KeyDown += (_, e) =>
            {
                if (e.KeyCode != Keys.Enter || CoreWebView2 is null || _input.Text.Trim().Length == 0)
                {
                    return;
                }
                e.SuppressKeyPress = true;
                var json = _input.Text.Trim();
                _input.Clear();
                AppendLog("page -> " + json);
                CoreWebView2.RaiseWebMessage(json);
            };
        }

        public CoreWebView2? CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            if (CoreWebView2 is null)
            {
                CoreWebView2 = new CoreWebView2();
                CoreWebView2.Navigated += uri => OnUi(() => _page.Text = "Page: " + CoreWebView2.Resolve(uri));
                CoreWebView2.Posted += json => OnUi(() => AppendLog("page <- " + json));
            }
            return Task.CompletedTask;
        }

        private void AppendLog(string line) => _log.AppendText(line + Environment.NewLine);

        private void OnUi(Action action)
        {
            if (InvokeRequired)
            {
                BeginInvoke(action);
            }
            else
            {
                action();
            }
        }
    }
}
