// Stands in for Microsoft.Web.WebView2.WinForms.WebView2 (the WebView2 package's Windows Forms
// control) off Windows, with only the members FoxTerm's terminalview.cs uses. It shows the page's
// output in a plain text view (Page.cs) instead of a browser.
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) { CoreWebView2 = new CoreWebView2(this); }
            return Task.CompletedTask;
        }
    }
}
