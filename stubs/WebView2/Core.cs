/*
 * STAND-IN for the WebView2 runtime (Microsoft.Web.WebView2.Core), which does not exist on Linux.
 * It runs no JavaScript and renders nothing. Navigate raises NavigationStarting and, for addresses
 * matching a filter, WebResourceRequested, then prints the response's status and the page's
 * <title>. What the host posts to a page is printed on standard output; a line on standard input,
 * "<page> <message>", is raised as WebMessageReceived on the view showing that page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2PermissionKind { UnknownPermission, ClipboardRead }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2SharedBufferAccess { ReadOnly, ReadWrite }

    public class WebView2RuntimeNotFoundException : Exception { }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments, string language) { }
    }

    public class CoreWebView2Environment
    {
        public static void SetLoaderDllFolderPath(string folderPath) { }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
        }

        public CoreWebView2SharedBuffer CreateSharedBuffer(ulong size) { return new CoreWebView2SharedBuffer(size); }
    }

    public sealed class CoreWebView2SharedBuffer : IDisposable
    {
        internal CoreWebView2SharedBuffer(ulong size) { Size = size; Buffer = Marshal.AllocHGlobal((IntPtr)(long)size); }
        public ulong Size { get; private set; }
        public IntPtr Buffer { get; private set; }
        public void Dispose()
        {
            if (Buffer != IntPtr.Zero) Marshal.FreeHGlobal(Buffer);
            Buffer = IntPtr.Zero;
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
        public bool IsNonClientRegionSupportEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
    }

    public class CoreWebView2WebResourceRequest { public string Uri { get; internal set; } }

    public class CoreWebView2WebResourceResponse
    {
        public Stream Content { get; set; }
        public int StatusCode { get; set; }
        public string ReasonPhrase { get; set; }
        public string Headers { get; set; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled { get; set; } }
    public class CoreWebView2DownloadStartingEventArgs : EventArgs { public bool Handled { get; set; } }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        readonly string mesaj;
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string mesaj) { Source = source; this.mesaj = mesaj; }
        public string Source { get; private set; }
        public string TryGetWebMessageAsString() { return mesaj; }
    }

    public class CoreWebView2
    {
        // Every live view, for the standard-input reader to find the one showing a page.
        static readonly List<CoreWebView2> gorunumler = new List<CoreWebView2>();
        static Thread okuyucu;
        readonly Control sahip;
        readonly List<Regex> suzgecler = new List<Regex>();

        internal CoreWebView2(Control sahip)
        {
            this.sahip = sahip;
            Settings = new CoreWebView2Settings();
            Source = "about:blank";
            DocumentTitle = "";
            lock (gorunumler)
            {
                gorunumler.Add(this);
                if (okuyucu == null) { okuyucu = new Thread(Oku) { IsBackground = true }; okuyucu.Start(); }
            }
            sahip.Disposed += delegate { lock (gorunumler) gorunumler.Remove(this); };
        }

        public CoreWebView2Settings Settings { get; private set; }
        public string Source { get; private set; }
        public string DocumentTitle { get; private set; }
        public bool ContainsFullScreenElement { get { return false; } }

        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<object> ContainsFullScreenElementChanged;
        public event EventHandler<object> DocumentTitleChanged;

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context)
        {
            suzgecler.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$"));
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            Yaz("betik " + javaScript);
            return Task.FromResult(Guid.NewGuid().ToString());
        }

        public void Navigate(string uri)
        {
            var basla = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            if (NavigationStarting != null) NavigationStarting(this, basla);
            if (basla.Cancel) { Console.WriteLine(Sayfa(uri) + " iptal"); return; }
            Source = uri;
            string baslik = "";
            if (WebResourceRequested != null && suzgecler.Exists(s => s.IsMatch(uri)))
            {
                var istek = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = uri } };
                WebResourceRequested(this, istek);
                CoreWebView2WebResourceResponse yanit = istek.Response;
                string govde = "";
                if (yanit != null && yanit.Content != null)
                    using (var okur = new StreamReader(yanit.Content, Encoding.UTF8)) govde = okur.ReadToEnd();
                Yaz(yanit == null ? "yanit-yok" : yanit.StatusCode + " " + yanit.ReasonPhrase + " " + govde.Length + " bayt | " + (yanit.Headers ?? "").Replace("\r\n", " | "));
                Match m = Regex.Match(govde, "<title>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                if (m.Success) baslik = m.Groups[1].Value.Trim();
            }
            DocumentTitle = baslik;
            Yaz("baslik " + baslik);
            if (DocumentTitleChanged != null) DocumentTitleChanged(this, null);
        }

        public void PostWebMessageAsString(string webMessageAsString) { Yaz("<- " + webMessageAsString); }

        public void PostSharedBufferToScript(CoreWebView2SharedBuffer sharedBuffer, CoreWebView2SharedBufferAccess access, string additionalDataAsJson)
        {
            Yaz("<- bellek " + additionalDataAsJson + " " + sharedBuffer.Size + " bayt");
        }

        void Yaz(string satir) { Console.WriteLine(Sayfa(Source) + " " + satir); }

        // The page's file name: the address' path after the host, without query and fragment.
        static string Sayfa(string adres)
        {
            Uri u;
            return Uri.TryCreate(adres, UriKind.Absolute, out u) && u.AbsolutePath.Length > 1 ? u.AbsolutePath.TrimStart('/') : adres;
        }

        static void Oku()
        {
            string satir;
            while ((satir = Console.In.ReadLine()) != null)
            {
                int bosluk = satir.IndexOf(' ');
                if (bosluk < 0) continue;
                string sayfa = satir.Substring(0, bosluk), mesaj = satir.Substring(bosluk + 1);
                CoreWebView2 hedef;
                lock (gorunumler) hedef = gorunumler.FindLast(g => Sayfa(g.Source) == sayfa);
                if (hedef == null) { Console.WriteLine(sayfa + " acik-degil"); continue; }
                try
                {
                    hedef.sahip.BeginInvoke((MethodInvoker)delegate
                    {
                        if (hedef.WebMessageReceived != null)
                            hedef.WebMessageReceived(hedef, new CoreWebView2WebMessageReceivedEventArgs(hedef.Source, mesaj));
                    });
                }
                catch (InvalidOperationException) { }
            }
        }
    }
}
