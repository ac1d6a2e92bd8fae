/*
 * Runs a single-instance Windows Forms window that hosts a WebView2 page and passes messages
 * between that page and local services. The page asks for screen capture, for input and clipboard
 * actions, and for window layout changes. Capture frames reach the page through three shared
 * buffers, and only slot numbers are posted for each frame. A 15 ms timer mirrors the cursor shape
 * and position to the page while control is on. On the first user close the window hides and tells
 * the page to shut down, then closes for real 300 ms later.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Timer = System.Windows.Forms.Timer;

/// <summary>
/// Entry point that sets up assembly loading and single-instance ownership before any WebView2 type
/// is touched.
/// </summary>
static class Program
{
    /// <summary>
    /// The resolve handler is registered first, so referenced libraries can be loaded from
    /// resources. With "--yeniden", a restarted copy waits up to 8000 ms for the old process to
    /// release the mutex; otherwise the check fails at once and the running window is brought
    /// forward.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        AppDomain.CurrentDomain.AssemblyResolve += delegate(object s, ResolveEventArgs e)
        {
            // Resources are looked up by the simple assembly name plus ".dll"; a null result lets
            // normal resolution fail.
            byte[] dll = Kaynak.Oku(new System.Reflection.AssemblyName(e.Name).Name + ".dll");
            return dll == null ? null : System.Reflection.Assembly.Load(dll);
        };

        using (Mutex mu = new Mutex(false, Ayar.Kilit))
        {
            bool sahip;
            try { sahip = mu.WaitOne(Array.IndexOf(args, "--yeniden") >= 0 ? 8000 : 0); }
            catch (AbandonedMutexException) { sahip = true; }
            if (!sahip)
            {
                Yerel.OneGetir(Yerel.FindWindow(null, "DALVERIA Uzaktan Destek"));
                return;
            }
            try { Baslat(); }
            finally { mu.ReleaseMutex(); }
        }
    }

    /// <summary>
    /// Kept out of Main so that the types Pencere references are resolved only after the
    /// AssemblyResolve handler above is installed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Baslat()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Pencere());
    }
}

static class Kaynak
{
    /// <summary>
    /// Returns null when the resource is absent. Read may return fewer bytes than asked, so it
    /// loops until the buffer is full or the stream ends.
    /// </summary>
    public static byte[] Oku(string ad)
    {
        using (Stream kaynak = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(ad))
        {
            if (kaynak == null) return null;
            byte[] veri = new byte[kaynak.Length];
            int okunan = 0, n;
            while (okunan < veri.Length &&
                   (n = kaynak.Read(veri, okunan, veri.Length - okunan)) > 0)
                okunan += n;
            return veri;
        }
    }
}

sealed class Pencere : Form
{
    readonly WebView2 gorunum;
    readonly Girdi girdi;
    /// <summary>
    /// Shared buffers currently posted to the page; they are disposed together whenever capture
    /// asks for new ones.
    /// </summary>
    readonly System.Collections.Generic.List<CoreWebView2SharedBuffer> bellek;
    Yakala yakala;
    Izleme izleme;
    /// <summary>
    /// Grows with each screen switch and is reduced modulo the screen count on use.
    /// </summary>
    int ekranSirasi;
    readonly Timer imlecSayaci;
    readonly bool yonetici;
    CoreWebView2Environment ortam;
    /// <summary>
    /// Held open for the process lifetime so the loader file can't be replaced while in use.
    /// </summary>
    FileStream yukleyiciKilidi;
    /// <summary>
    /// duzen starts empty so the first Duzen("normal") call is not skipped. sonImlec is cleared on
    /// each control toggle so the next tick resends the shape.
    /// </summary>
    string duzen = "", sonImlec = "";
    Point sonKonum;
    bool kapaniyor, yenidenAciliyor;

    public Pencere()
    {
        this.Text = "DALVERIA Uzaktan Destek";
        this.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        this.AutoScaleMode = AutoScaleMode.None;
        this.BackColor = Color.FromArgb(233, 238, 248);
        this.StartPosition = FormStartPosition.Manual;

        gorunum = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = this.BackColor };
        this.Controls.Add(gorunum);

        girdi = new Girdi();
        bellek = new System.Collections.Generic.List<CoreWebView2SharedBuffer>();
        // The failure callback may run off the UI thread, so the notice is marshalled through
        // Arayuzde.
        yakala = new Yakala(BellekHazirla, KareBildir,
            delegate { Arayuzde(delegate { Soyle("yakalama-yok"); }); });
        yonetici = new WindowsPrincipal(WindowsIdentity.GetCurrent())
            .IsInRole(WindowsBuiltInRole.Administrator);
        Duzen("normal");
        imlecSayaci = new Timer { Interval = 15 };
        imlecSayaci.Tick += delegate { ImlecBildir(); };
        this.Load += async delegate
        {
            await Hazirla();
        };
        FormClosing += Kapat;
    }

    async System.Threading.Tasks.Task Hazirla()
    {
        try
        {
            string yerel = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            string klasor = Path.Combine(yerel, "DALVERIA Uzaktan Destek");
            // Must run before CreateAsync, so the loader folder is set when the environment is
            // created.
            YukleyiciyiCikar(Path.Combine(klasor, "bin"));

            const string hiz = "--disable-background-timer-throttling " +
                "--disable-renderer-backgrounding " +
                "--disable-backgrounding-occluded-windows " +
                "--disable-features=CalculateNativeWinOcclusion,WebRtcHideLocalIpsWithMdns " +
                "--force-fieldtrials=WebRTC-ForceSendPlayoutDelay/min_ms:0,max_ms:0/";
            const string dil = "tr";
            // Elevated and normal runs use separate user data folders.
            ortam = await CoreWebView2Environment.CreateAsync(null,
                Path.Combine(klasor, Ayar.Kilit + (yonetici ? "-yonetici" : "")),
                new CoreWebView2EnvironmentOptions(hiz, dil));
            await gorunum.EnsureCoreWebView2Async(ortam);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            MessageBox.Show(this, "Bu bilgisayarda Microsoft Edge WebView2 bileşeni yok. Microsoft'un sitesinden \"WebView2 Runtime\" kurup programı yeniden açın.", this.Text);
            Close();
            return;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Program açılamadı: " + ex.Message, this.Text);
            Close();
            return;
        }
        // Reached only after the WebView2 control initialized successfully.
        CoreWebView2 çekirdek = gorunum.CoreWebView2;
        çekirdek.WebMessageReceived += MesajAl;
        await Arayuz.Ayarla(çekirdek, ortam, yonetici, false);
        çekirdek.Navigate(Arayuz.Kok + "paylas.html");
    }

    // Mevcut kopyanın özeti gömülü kopyayla uyuşmazsa dosya yeniden yazılır;
    // açık tutulan akış, dosyanın kullanımda değiştirilmesini engeller.
    void YukleyiciyiCikar(string klasor)
    {
        byte[] dll = Kaynak.Oku("WebView2Loader.dll");
        Directory.CreateDirectory(klasor);
        string yol = Path.Combine(klasor, "WebView2Loader.dll");
        for (int deneme = 0; ; deneme++)
        {
            // Attempt 0 writes only if the file is missing; attempts 1 and 2 always rewrite. The
            // hash is computed through the held stream, and a third mismatch throws.
            if (!File.Exists(yol) || deneme > 0) File.WriteAllBytes(yol, dll);
            yukleyiciKilidi = new FileStream(yol, FileMode.Open, FileAccess.Read, FileShare.Read);
            using (SHA256 sha = SHA256.Create())
            {
                string elde = Convert.ToBase64String(sha.ComputeHash(yukleyiciKilidi));
                string beklenen = Convert.ToBase64String(sha.ComputeHash(dll));
                if (elde == beklenen) break;
            }
            yukleyiciKilidi.Dispose();
            if (deneme > 1) throw new IOException("WebView2Loader.dll doğrulanamadı.");
        }
        CoreWebView2Environment.SetLoaderDllFolderPath(klasor);
    }

    void Duzen(string yeni)
    {
        if (yeni == duzen) return;
        duzen = yeni;
        bool serit = yeni != "normal";
        // At 144 DPI, dpi is 1.5: "serit" gives a 960×84 client area, "serit-genis" 960×162, and
        // normal 720×870.
        float dpi;
        using (Graphics g = this.CreateGraphics()) dpi = g.DpiX / 96f;
        // Strip layouts sit 6 px (scaled) below the top of the captured screen's working area, or
        // of the primary one when no capture area is known. The normal layout is centred.
        Rectangle alan = serit && girdi.Ekran.Width > 0
            ? Screen.FromRectangle(girdi.Ekran).WorkingArea
            : Screen.PrimaryScreen.WorkingArea;
        this.FormBorderStyle = serit ? FormBorderStyle.None : FormBorderStyle.FixedSingle;
        this.MaximizeBox = false;
        this.TopMost = serit;
        this.ClientSize = new Size(
            (int)((serit ? 640 : 480) * dpi),
            (int)((yeni == "serit" ? 56 : yeni == "serit-genis" ? 108 : 580) * dpi));
        this.Location = new Point(alan.Left + (alan.Width - this.Width) / 2,
            serit ? alan.Top + (int)(6 * dpi) : alan.Top + (alan.Height - this.Height) / 2);
        if (this.WindowState == FormWindowState.Minimized)
            this.WindowState = FormWindowState.Normal;
    }

    void Kapat(object s, FormClosingEventArgs e)
    {
        // Runs on every closing attempt, including cancelled ones.
        girdi.Birak();
        if (kapaniyor) yakala.Durdur();
        if (kapaniyor || gorunum.CoreWebView2 == null ||
            e.CloseReason != CloseReason.UserClosing) return;
        // While a viewer window is open, closing only minimizes, unless an elevated restart is
        // under way.
        if (izleme != null && !izleme.Bitti && !this.yenidenAciliyor) {
            e.Cancel = true;
            WindowState = FormWindowState.Minimized;
            return;
        }
        // First pass: hide, tell the page and viewer, and close again after 300 ms; the second
        // pass sees kapaniyor, stops capture and lets the close proceed.
        e.Cancel = true;
        kapaniyor = true;
        Hide();
        gorunum.CoreWebView2.PostWebMessageAsString("kapan");
        if (izleme != null) izleme.Vedalas();
        Timer t = new Timer { Interval = 300 };
        t.Tick += delegate { t.Stop(); Close(); };
        t.Start();
    }

    void Soyle(string m)
    {
        if (gorunum.CoreWebView2 != null) gorunum.CoreWebView2.PostWebMessageAsString(m);
    }

    // Kapanış anındaki yarış için özel durumlar yutulur
    void Arayuzde(MethodInvoker m)
    {
        try { if (this.IsHandleCreated && !this.IsDisposed) this.BeginInvoke(m); }
        catch (InvalidOperationException) { }
    }

    void KareBildir(int yuva)
    {
        // Called from the capture thread with the index of the slot just filled.
        Arayuzde(delegate { Soyle("kare|" + yuva); });
    }

    // Yerel eşlemeler arayüzde açılır; yakalama iş parçacığı Invoke dışında
    // hiçbir arayüz nesnesine dokunmaz. Kapanış anındaki race'te Invoke
    // hemen bir özel durumla yanıtlanır ve iş parçacığı düşmez.
    IntPtr[] BellekHazirla(Yakala.Kip k)
    {
        // Invoke blocks the capture thread until the buffers exist on the UI thread; null signals
        // failure.
        try { return (IntPtr[])Invoke((Func<IntPtr[]>)delegate { return BellekAc(k); }); }
        catch (InvalidOperationException) { return null; }
    }

    IntPtr[] BellekAc(Yakala.Kip k)
    {
        // Old buffers are disposed first, and girdi.Ekran is set to the capture area so input
        // coordinates match the frames.
        BellekKapat();
        girdi.Ekran = k.Alan;
        IntPtr[] adresler = new IntPtr[3];
        for (int i = 0; i < adresler.Length; i++)
        {
            // Each slot holds G×Y pixels at 4 bytes each; 1920×1080 needs 8,294,400 bytes. The
            // ulong math avoids int overflow.
            CoreWebView2SharedBuffer b = ortam.CreateSharedBuffer((ulong)k.G * 4 * (ulong)k.Y);
            bellek.Add(b);
            adresler[i] = b.Buffer;
            gorunum.CoreWebView2.PostSharedBufferToScript(b,
                CoreWebView2SharedBufferAccess.ReadOnly,
                "{\"yuva\":" + i + ",\"g\":" + k.G + ",\"y\":" + k.Y + "}");
        }
        return adresler;
    }

    void BellekKapat()
    {
        foreach (CoreWebView2SharedBuffer b in bellek) b.Dispose();
        bellek.Clear();
    }

    string EkranAdi()
    {
        Screen[] ekranlar = Screen.AllScreens;
        // The modulo wraps the counter and copes with screens being removed; with 3 screens, index
        // 4 picks screen 1.
        return ekranlar[ekranSirasi % ekranlar.Length].DeviceName;
    }

    void YakalamaBaslat()
    {
        // FindIndex returns -1 when no screen reports Primary; Max clamps that to 0.
        ekranSirasi = Math.Max(0, Array.FindIndex(Screen.AllScreens, delegate(Screen x) { return x.Primary; }));
        yakala.Baslat(EkranAdi());
    }

    void MesajAl(object s, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages from any other origin are dropped.
        if (!e.Source.StartsWith(Arayuz.Kok)) return;
        string ham = e.TryGetWebMessageAsString();
        if (string.IsNullOrEmpty(ham)) return;
        // Malformed messages throw on parsing or on missing fields; they are swallowed so one bad
        // message doesn't break the handler.
        try { Uygula(ham); } catch (Exception) { }
    }

    void Uygula(string ham)
    {
        // Clipboard text is handled before splitting because it may itself contain '|'. It is
        // applied only while control is on and the text is non-empty.
        if (ham.StartsWith("pano|"))
        {
            if (girdi.Acik && ham.Length > "pano|".Length)
                Clipboard.SetText(ham.Substring("pano|".Length));
            return;
        }
        string[] g = ham.Split('|');
        // Fields are '|'-separated and the first names the command; unknown commands are ignored.
        switch (g[0])
        {
            case "f":
                girdi.Konum(Convert.ToInt32(g[1]), Convert.ToInt32(g[2]));
                break;
            case "b":
                girdi.Dugme(Convert.ToInt32(g[1]), g[2] == "1", Convert.ToInt32(g[3]), Convert.ToInt32(g[4]));
                break;
            case "w":
                girdi.Teker(Convert.ToInt32(g[1]), Convert.ToInt32(g[2]));
                break;
            case "k":
                girdi.Tus(Convert.ToInt32(g[1]), g[2] == "1", Convert.ToInt32(g[3]));
                break;
            case "u":
                girdi.Yazi((char)Convert.ToInt32(g[1]));
                break;
            case "s":
                girdi.Modlar(Convert.ToInt32(g[1]));
                break;
            case "birak":
                girdi.Birak();
                break;
            case "ekran":
                girdi.EkranSec(g[1]);
                break;
            case "yuva":
                yakala.Bosalt(Convert.ToInt32(g[1]));
                break;
            case "yakala":
                YakalamaBaslat();
                break;
            case "yakala-dur":
                yakala.Durdur();
                break;
            case "yakala-ayar":
                yakala.Ayar(Convert.ToInt32(g[1]), g[2] == "1");
                break;
            case "sonraki-ekran":
                ekranSirasi++;
                yakala.Degistir(EkranAdi());
                break;
            case "kontrol":
                // Releases input first, ties the cursor timer to the control flag, and updates the
                // execution state on every toggle.
                girdi.Birak();
                girdi.Acik = g[1] == "1";
                sonImlec = "";
                imlecSayaci.Enabled = girdi.Acik;
                Yerel.SetThreadExecutionState(girdi.Acik ? 0x80000003u : 0x80000000u);
                break;
            case "pencere":
                // Any layout name other than the two strip names falls back to "normal".
                Duzen(g[1] == "serit" || g[1] == "serit-genis" ? g[1] : "normal");
                break;
            case "one-getir":
                Yerel.OneGetir(this.Handle);
                break;
            case "yonetici":
                YoneticiAc();
                break;
            case "baglan":
                IzlemeAc(g[1], g[2]);
                break;
        }
    }

    void IzlemeAc(string kimlik, string ad)
    {
        // Does nothing without a configured Ekip value. kimlik must be 36 characters of lowercase
        // hex or hyphens, and ad at most 600 URL-safe or percent-encoded characters.
        if (Ayar.Ekip.Length == 0 ||
            !System.Text.RegularExpressions.Regex.IsMatch(kimlik, @"\A[0-9a-f-]{36}\z") ||
            !System.Text.RegularExpressions.Regex.IsMatch(ad, @"\A[A-Za-z0-9%_.!~*'()-]{0,600}\z")) return;
        // The tick count in the query makes each address distinct.
        string adres = Arayuz.Kok + "destek.html?" + Environment.TickCount + "#" + kimlik + "/" + ad;
        if (izleme != null)
        {
            // An existing viewer is reused: a finished one navigates again, and a live one is
            // brought forward.
            if (izleme.Bitti) izleme.Git(adres);
            else Yerel.OneGetir(izleme.Handle);
            return;
        }
        izleme = new Izleme(this, ortam, yonetici, adres);
        // Clearing the field lets the next connect create a fresh viewer.
        izleme.FormClosed += delegate (object s, FormClosedEventArgs e) { izleme = null; };
        izleme.Show();
    }

    void YoneticiAc()
    {
        try
        {
            // The "runas" verb requests elevation. The new copy waits on the mutex, which this one
            // releases when it exits after the Close call below.
            Process.Start(new ProcessStartInfo
                { FileName = Application.ExecutablePath, Arguments = "--yeniden", UseShellExecute = true, Verb = "runas" });
            yenidenAciliyor = true;
            Close();
        }
        catch (System.ComponentModel.Win32Exception) { /* Kullanıcı onayı reddetmiştir; açık kalındı. */ }
    }

    void ImlecBildir()
    {
        Yerel.CURSORINFO bilgi = new Yerel.CURSORINFO();
        bilgi.cbSize = System.Runtime.InteropServices.Marshal.SizeOf(bilgi);
        if (!Yerel.GetCursorInfo(ref bilgi)) return;
        string ad = Imlec.Ad(bilgi.hCursor);
        // The shape is posted only when it changes.
        if (ad != sonImlec)
        {
            sonImlec = ad;
            gorunum.CoreWebView2.PostWebMessageAsString("imlec|" + ad);
        }
        Point konum = new Point(bilgi.x, bilgi.y);
        if (konum == sonKonum) return;
        sonKonum = konum;
        // Position is sent only if it moved, no remote input arrived in the last 120 ms, and it
        // lies on the captured screen. It is scaled to 0..65535: on a 1920-wide screen at X=0,
        // X=960 gives 960×65535/1919 = 32784. Max(1, …) prevents division by zero.
        if (System.Environment.TickCount - girdi.SonHareket > 120 && girdi.Ekran.Contains(konum))
            gorunum.CoreWebView2.PostWebMessageAsString("konum|" +
                ((long)(konum.X - girdi.Ekran.X) * 65535 / Math.Max(1, girdi.Ekran.Width - 1)) + "|" +
                ((long)(konum.Y - girdi.Ekran.Y) * 65535 / Math.Max(1, girdi.Ekran.Height - 1)));
    }
}

static class Imlec
{
    /// <summary>
    /// Built once; LoadCursor with a null instance returns the shared system handles that
    /// GetCursorInfo reports for standard cursors.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<IntPtr, string> adlar = Doldur();
    static System.Collections.Generic.Dictionary<IntPtr, string> Doldur()
    {
        var d = new System.Collections.Generic.Dictionary<IntPtr, string>();
        int[] id = { 32512, 32513, 32514, 32515, 32642, 32643, 32644, 32645, 32646, 32648, 32649, 32650, 32651 };
        string[] css = { "default","text","wait","crosshair","nwse-resize","nesw-resize","ew-resize",
            "ns-resize","move","not-allowed","pointer","progress","help" };
        for (int i = 0; i < id.Length; i++) d[Yerel.LoadCursor(IntPtr.Zero, (IntPtr)id[i])] = css[i];
        return d;
    }
    /// <summary>
    /// Cursors not in the table are reported as "default".
    /// </summary>
    public static string Ad(IntPtr h) { string ad; return adlar.TryGetValue(h, out ad) ? ad : "default"; }
}
