// Stands in for Microsoft.Web.WebView2.Core (the WebView2 package's core types and its browser
// runtime) off Windows, with only the types and members FoxTerm's terminalview.cs uses. It runs no
// script: the page's part of the terminal protocol is taken by StandInPage (Page.cs).
using System.Drawing;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions
    {
        public bool IsCustomCrashReportingEnabled { get; set; }
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// All three arguments are ignored in this stub, while the real CreateAsync uses the given
        /// folders and options to start the browser runtime.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }

        /// <summary>
        /// ReasonPhrase and Headers are dropped in this stub, while the real response carries them
        /// back with the content.
        /// </summary>
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode,
            string ReasonPhrase, string Headers)
        {
            return new CoreWebView2WebResourceResponse { Content = Content, StatusCode = StatusCode };
        }
    }

    /// <summary>
    /// In this stub these settings are only stored and nothing reads them, while in the real
    /// control they change what the browser allows.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    }

    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public enum CoreWebView2WebResourceContext { All }

    public class CoreWebView2ContextMenuRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
        public Point Location { get; internal set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs { }

    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; internal set; }
    }

    public class CoreWebView2WebResourceResponse
    {
        internal Stream Content;
        internal int StatusCode;
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2
    {
        private readonly List<Regex> filters = new List<Regex>();
        private readonly System.Windows.Forms.Control control;
        private readonly StandInPage page;
        private string source;

        internal CoreWebView2(System.Windows.Forms.Control control)
        {
            this.control = control;
            page = new StandInPage(this, control);
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs> ContextMenuRequested;
        // The stand-in asks for no permission, opens no window, downloads nothing and has no
        // renderer process to fail: these events are never raised.
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested { add { } remove { } }
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested { add { } remove { } }
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting { add { } remove { } }
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed { add { } remove { } }
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;

        /// <summary>
        /// The resource context is ignored here, so every filter covers all kinds of request. As in
        /// the real filter, * matches any run of characters.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext)
        {
            filters.Add(new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*") + "$"));
        }

        /// <summary>
        /// Raises NavigationStarting, then asks for the page through WebResourceRequested (when a
        /// filter covers it); a page served with 200 is "loaded" and posts ready.
        /// </summary>
        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel || !filters.Any(filter => filter.IsMatch(uri))) { return; }
            var request = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = uri } };
            WebResourceRequested?.Invoke(this, request);
            CoreWebView2WebResourceResponse response = request.Response;
            if (response == null || response.Content == null) { return; }
            using (response.Content)
            {
                if (response.StatusCode != 200 || response.Content.ReadByte() < 0) { return; }
            }
            source = uri;
            page.Load();
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            if (source == null) { return; }
            using (JsonDocument message = JsonDocument.Parse(webMessageAsJson))
            { page.Receive(message.RootElement); }
        }

        /// <summary>
        /// A message from the page, delivered later on the UI thread as the browser does.
        /// </summary>
        internal void Post(object message)
        {
            var args = new CoreWebView2WebMessageReceivedEventArgs { Source = source, WebMessageAsJson = JsonSerializer.Serialize(message) };
            if (!control.IsHandleCreated) { WebMessageReceived?.Invoke(this, args); }
            else { control.BeginInvoke(new Action(() => WebMessageReceived?.Invoke(this, args))); }
        }

        internal void RequestContextMenu(Point location)
        {
            ContextMenuRequested?.Invoke(this, new CoreWebView2ContextMenuRequestedEventArgs { Location = location });
        }
    }
}
