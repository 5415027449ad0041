// STAND-IN, not the Edge WebView2 runtime: the real control hosts a browser engine that loads only on
// Windows. This keeps the members MainForm uses. Navigate fetches the page with HttpClient and shows its
// text; no script runs, so the console plays the page's side of the message channel: each message the
// app posts is written to standard output, and each line read from standard input is raised as
// WebMessageReceived on the UI thread (e.g. {"type":"unread","count":2}).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
    }

    public class CoreWebView2EnvironmentOptions
    {
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        public string UserDataFolder { get; private set; }

        /// <summary>
        /// Unlike the real CreateAsync, which throws WebView2RuntimeNotFoundException when no
        /// runtime is installed, this stub always succeeds and ignores the browser folder and
        /// options.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
            => Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// These flags change nothing in this stub. They start false here, while the real settings
        /// default to true.
        /// </summary>
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
    }

    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera, Geolocation, Notifications, OtherSensors, ClipboardRead, MultipleAutomaticDownloads, FileReadWrite, Autoplay }

    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public CoreWebView2PermissionKind PermissionKind { get; set; }
        public CoreWebView2PermissionState State { get; set; }
        public bool SavesInProfile { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool Cancel { get; set; }
    }

    public enum CoreWebView2WebErrorStatus { Unknown, OperationCanceled }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; set; }
    }

    public class CoreWebView2
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private readonly Action<string> _show;
        private readonly List<string> _scripts = new List<string>();

        internal CoreWebView2(Action<string> show) { _show = show; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        // Raised by the page in the real control; no page runs here.
#pragma warning disable CS0067
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
#pragma warning restore CS0067
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        /// <summary>
        /// The script is only stored and never runs, unlike the real control, which runs it in each
        /// new document. The returned id is the running count.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            _scripts.Add(javaScript);
            return Task.FromResult(_scripts.Count.ToString());
        }

        public async void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            // As in the real control, a navigation cancelled when starting still completes, unsuccessfully.
            if (starting.Cancel)
            {
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { WebErrorStatus = CoreWebView2WebErrorStatus.OperationCanceled });
                return;
            }
            var success = false;
            try
            {
                using (var response = await Http.GetAsync(uri))
                {
                    success = response.IsSuccessStatusCode;
                    if (success) _show(TextOf(await response.Content.ReadAsStringAsync()));
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
            }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success });
        }

        public void NavigateToString(string htmlContent) => _show(TextOf(htmlContent));

        public void PostWebMessageAsJson(string webMessageAsJson) => Console.WriteLine(webMessageAsJson);

        internal void Receive(string webMessageAsJson)
            => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = webMessageAsJson });

        private static string TextOf(string html)
        {
            var text = Regex.Replace(html, @"<(script|style)[^>]*>.*?</\1>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<(br|/p|/div|/h\d|/li|/title)[^>]*>", "\n", RegexOptions.IgnoreCase);
            text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]+>", " "));
            return Regex.Replace(Regex.Replace(text, @"[ \t]+", " "), @"\s*\n\s*", "\n").Trim();
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        private readonly Label _page = new Label { Dock = DockStyle.Fill, Padding = new Padding(24), Font = new Font(FontFamily.GenericSansSerif, 11F) };

        public WebView2()
        {
            Controls.Add(_page);
        }

        public Color DefaultBackgroundColor
        {
            get => BackColor;
            set => BackColor = value;
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// The environment argument is ignored here, while the real control uses it to start its
        /// browser.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 != null) return Task.CompletedTask;
            // The real control hosts the browser in a window of its own, so initializing creates its handle.
            if (!IsHandleCreated) CreateHandle();
            CoreWebView2 = new CoreWebView2(text => _page.Text = text);
            var core = CoreWebView2;
            new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    var message = line.Trim();
                    if (message.Length > 0 && IsHandleCreated) BeginInvoke((Action)(() => core.Receive(message)));
                }
            }) { IsBackground = true }.Start();
            return Task.CompletedTask;
        }
    }
}
