// Stand-in for the NuGet package Microsoft.Web.WebView2 where the Edge WebView2 runtime cannot run
// (its loader is a Windows DLL). It renders nothing: it shows the address it was sent to as text
// and reports every navigation as completed. Only the members that MainForm calls are here, in the
// package's own namespaces and signatures.
using System;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class CoreWebView2CreationProperties
    {
        public string UserDataFolder { get; set; }
    }

    public class WebView2 : Label
    {
        Uri source;

        public WebView2() { TextAlign = System.Drawing.ContentAlignment.MiddleCenter; }

        public CoreWebView2CreationProperties CreationProperties { get; set; }

        public event EventHandler<Core.CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        // Like the real control, the navigation completes later on the UI thread, not inside the setter.
        public Uri Source
        {
            get { return source; }
            set { source = value; Text = value.ToString(); BeginInvoke((Action)(() => NavigationCompleted?.Invoke(this, new Core.CoreWebView2NavigationCompletedEventArgs()))); }
        }
    }
}
