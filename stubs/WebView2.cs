// Stand-in for the Edge WebView2 runtime and its Windows Forms control (NuGet package
// Microsoft.Web.WebView2), which need Windows. It is compiled in place of the package on other
// systems, so that the program's code runs: it shows no pages and runs no script. It holds only
// the members the program calls, with the same signatures; page events are public delegate fields
// and their event-args have public setters, so that a test can raise them as a page would.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) {}
    }

    public class CoreWebView2Environment
    {
        // WEBVIEW2_RUNTIME_MISSING makes the runtime look absent, as on a PC without it.
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null)
        {
            if (Environment.GetEnvironmentVariable("WEBVIEW2_RUNTIME_MISSING") != null)
                throw new WebView2RuntimeNotFoundException("WebView2 Runtime not found.");
            return "0.0.0.0 stand-in";
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
    }

    public class CoreWebView2
    {
        public EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        // Every script given to the browser, in order; the stand-in runs none of them.
        public readonly List<string> Scripts = new List<string>();
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath,
            CoreWebView2HostResourceAccessKind accessKind)
        {
            if (!Directory.Exists(folderPath))
                throw new DirectoryNotFoundException("Folder not found: " + folderPath);
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            Scripts.Add(javaScript);
            return Task.FromResult(Scripts.Count.ToString());
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Scripts.Add(javaScript);
            return Task.FromResult("null");
        }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2DownloadOperation
    {
        public EventHandler<object> StateChanged;
        public string Uri { get; set; }
        public CoreWebView2DownloadState State { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public CoreWebView2DownloadOperation DownloadOperation { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; set; }
        public string WebMessage { get; set; }
        public string TryGetWebMessageAsString() { return WebMessage; }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        Uri source;

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }

        // Like a navigation in the browser: NavigationStarting first, and the address is taken
        // only when no handler cancelled it.
        public Uri Source
        {
            get { return source; }
            set
            {
                var args = new CoreWebView2NavigationStartingEventArgs { Uri = value.AbsoluteUri };
                if (CoreWebView2 != null && CoreWebView2.NavigationStarting != null)
                    CoreWebView2.NavigationStarting(CoreWebView2, args);
                if (args.Cancel) return;
                source = value;
                Invalidate();
            }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2();
            return Task.FromResult(0);
        }

        // Draws the address it is on, in place of the page.
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (source != null)
                TextRenderer.DrawText(e.Graphics, source.AbsoluteUri, Font, ClientRectangle,
                    Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
