/*
 * STAND-IN for the WebView2 Windows Forms control (Microsoft.Web.WebView2.WinForms): an empty
 * control whose EnsureCoreWebView2Async creates the stand-in CoreWebView2 of Core.cs.
 */
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) { CreateControl(); CoreWebView2 = new CoreWebView2(this); }
            return Task.FromResult(0);
        }
    }
}
