/*
 * Serves the bundled web interface from embedded resources under the virtual host in Kok and locks
 * down the WebView2 that shows it. Ayarla turns off browser chrome and developer features, sends
 * requests under Kok to Dosya, cancels navigation outside Kok, and swallows new-window and
 * download requests. It then registers a startup script exposing settings and the cleaned user and
 * machine names as window.DALVERIA. Ayarla must run before the first Navigate so all of this
 * applies to the first document.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

// Arayüz: yerleşik sayfayı yükler, tarayıcı yürüyüşlerini kapatır ve köprü betiğini yerleştirir.
internal static class Arayuz
{
    public const string Kok = "https://dalveria.uygulama/";

    /// <summary>
    /// Keeps only letters, digits, spaces, hyphens, dots and underscores, so a quote in a name
    /// cannot end the single-quoted script string; for example ab'c becomes abc.
    /// </summary>
    private static string Sade(string s)
    {
        return new string(Array.FindAll(s.ToCharArray(), c => char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '.' || c == '_'));
    }

    // Betik, sayfanın kendi betiklerinden önce yüklenir
    public static async Task Ayarla(CoreWebView2 w, CoreWebView2Environment ortam, bool yonetici, bool panoOkur)
    {
        var ayarlar = w.Settings;
        ayarlar.AreDefaultContextMenusEnabled = false;
        ayarlar.IsStatusBarEnabled = false;
        ayarlar.IsZoomControlEnabled = false;
        ayarlar.AreBrowserAcceleratorKeysEnabled = false;
        ayarlar.AreHostObjectsAllowed = false;
        ayarlar.IsNonClientRegionSupportEnabled = true;
        ayarlar.AreDevToolsEnabled = false;

        // Without this filter WebResourceRequested never fires for these addresses, and Dosya
        // would never be called.
        w.AddWebResourceRequestedFilter(Kok + "*", CoreWebView2WebResourceContext.All);
        w.WebResourceRequested += delegate(object s, CoreWebView2WebResourceRequestedEventArgs e)
        {
            e.Response = Dosya(ortam, e.Request.Uri);
        };

        // Yerleşik sayfa dışına çıkılmaz, yeni pencere açılmaz
        w.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e)
        {
            if (!e.Uri.StartsWith(Kok)) { e.Cancel = true; }
        };
        w.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };

        // Pano: yalnız bu yerleşik sayfaya
        w.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs e)
        {
            // Only clipboard read, only from pages under Kok, and only when panoOkur is set; every
            // other permission is denied.
            bool pano = panoOkur &&
                e.Uri.StartsWith(Kok) &&
                e.PermissionKind == CoreWebView2PermissionKind.ClipboardRead;
            e.State = pano ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
        };
        w.DownloadStarting += delegate(object s, CoreWebView2DownloadStartingEventArgs e) { e.Handled = true; };

        // Ayar values go in verbatim inside single quotes, while the names pass through Sade; Ek's
        // text follows the last property, so any fields it adds must start with a comma.
        await w.AddScriptToExecuteOnDocumentCreatedAsync(
            "window.DALVERIA={" +
            "sunucu:'" + Ayar.Sunucu + "'," +
            "surum:'" + Ayar.Surum + "'," +
            "ekip:'" + Ayar.Ekip + "'," +
            "yonetici:" + (yonetici ? "true" : "false") + "," +
            "ekranlar:" + Screen.AllScreens.Length + "," +
            "bilgisayar:'" + Sade(Environment.UserName) + " (" + Sade(Environment.MachineName) + ")'" +
            Ayar.Ek() +
            "}");
    }

    private static CoreWebView2WebResourceResponse Dosya(CoreWebView2Environment ortam, string adres)
    {
        string ad = new Uri(adres).AbsolutePath.TrimStart('/');
        byte[] ic = Kaynak.Oku("web/" + ad);
        // A missing resource gets a 404 with no headers.
        if (ic == null) { return ortam.CreateWebResourceResponse(null, 404, "Not Found", ""); }
        // Any extension not listed is labelled image/png.
        string cins = ad.EndsWith(".html") ? "text/html; charset=utf-8" :
                      ad.EndsWith(".js") ? "text/javascript; charset=utf-8" :
                      ad.EndsWith(".css") ? "text/css; charset=utf-8" :
                      ad.EndsWith(".woff2") ? "font/woff2" :
                      ad.EndsWith(".webp") ? "image/webp" : "image/png";
        string politika = "default-src 'self'; connect-src " + Ayar.Sunucu.Replace("http", "ws") +
            "; img-src 'self' data: blob:; base-uri 'none'; form-action 'none'";
        return ortam.CreateWebResourceResponse(new MemoryStream(ic), 200, "OK", "Content-Type: " + cins + "\r\nX-Content-Type-Options: nosniff\r\nContent-Security-Policy: " + politika);
    }
}
