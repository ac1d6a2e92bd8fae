/*
 * Hosts one remote session in its own window with a WebView2 built on the passed-in environment.
 * On Load, Hazirla initializes the control, wires message, fullscreen and title events, applies
 * Arayuz.Ayarla and only then navigates. The page sends kapat to close the window and bitti to
 * mark the session finished. A user close before that is delayed: the form hides, posts kapan to
 * the page and closes 300 ms later.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

// İzleme penceresi, denetim ve takibe ayrılır.
internal sealed class Izleme : Form
{
    private readonly WebView2 gorunum;
    private readonly CoreWebView2Environment ortam;
    private readonly bool yonetici;
    private string hedef;
    /// <summary>
    /// Set once a close is under way, so Kapat lets the next Close through and Hazirla's error path
    /// stays silent.
    /// </summary>
    private bool kapaniyor;
    /// <summary>
    /// Bounds and maximized state from before fullscreen, restored when the page leaves fullscreen.
    /// </summary>
    private Rectangle eskiYer;
    private bool eskiBuyuk;

    /// <summary>
    /// Set by the bitti message and cleared by Git; while true, closing skips the farewell.
    /// </summary>
    public bool Bitti;

    public Izleme(Form sahip, CoreWebView2Environment ortam, bool yonetici, string hedef)
    {
        this.ortam = ortam;
        this.yonetici = yonetici;
        this.hedef = hedef;
        this.Text = "Bağlantı | DALVERIA Uzaktan Destek";
        this.Icon = sahip.Icon;
        this.AutoScaleMode = AutoScaleMode.None;
        this.BackColor = Color.FromArgb(7, 7, 10);
        this.StartPosition = FormStartPosition.Manual;
        Rectangle alan = Screen.FromControl(sahip).WorkingArea;
        // A 1920 by 1040 work area gives 1651 by 915, placed 134 from the left and 62 from the
        // top.
        int gen = alan.Width * 86 / 100, yuk = alan.Height * 88 / 100;
        this.Bounds = new Rectangle(alan.Left + (alan.Width - gen) / 2, alan.Top + (alan.Height - yuk) / 2, gen, yuk);
        // Capping at the work area keeps the minimum size within small screens.
        this.MinimumSize = new Size(Math.Min(720, alan.Width), Math.Min(480, alan.Height));
        // The centered bounds set above become the restore bounds.
        this.WindowState = FormWindowState.Maximized;

        gorunum = new WebView2();
        gorunum.Dock = DockStyle.Fill;
        gorunum.DefaultBackgroundColor = this.BackColor;
        this.Controls.Add(gorunum);

        this.Load += async delegate { await Hazirla(); };
        this.FormClosing += Kapat;
    }

    private async Task Hazirla()
    {
        try
        {
            await gorunum.EnsureCoreWebView2Async(ortam);
            var w = gorunum.CoreWebView2;
            w.WebMessageReceived += MesajAl;
            w.ContainsFullScreenElementChanged += delegate { TamEkran(w.ContainsFullScreenElement); };
            w.DocumentTitleChanged += delegate { this.Text = w.DocumentTitle; };
            // Runs before Navigate so the filters and startup script cover the first document;
            // true allows clipboard read.
            await Arayuz.Ayarla(w, ortam, yonetici, true);
            w.Navigate(hedef);
            gorunum.Focus();
        }
        catch (Exception ex)
        {
            // A failure after a close has begun, or after disposal, is dropped without a message.
            if (kapaniyor || this.IsDisposed) { return; }
            MessageBox.Show(this, "Bağlantı penceresi açılamadı: " + ex.Message, this.Text);
            kapaniyor = true;
            this.Close();
        }
    }

    public void Git(string yeni)
    {
        Bitti = false;
        hedef = yeni;
        // Before initialization only hedef changes, and Hazirla later navigates to it.
        if (gorunum.CoreWebView2 != null) { gorunum.CoreWebView2.Navigate(yeni); }
        Yerel.OneGetir(this.Handle);
    }

    private void MesajAl(object s, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // The sender's address comes from the browser, so only messages from pages under Kok are
        // acted on.
        if (!e.Source.StartsWith(Arayuz.Kok)) { return; }   // taklit edilemez kaynak
        string msj = e.TryGetWebMessageAsString();
        if (msj == "kapat") { kapaniyor = true; this.Close(); }
        if (msj == "bitti") { Bitti = true; }
    }

    private void TamEkran(bool ac)
    {
        if (ac)
        {
            // When maximized, Bounds holds the maximized size, so RestoreBounds is saved instead.
            eskiBuyuk = this.WindowState == FormWindowState.Maximized;
            eskiYer = eskiBuyuk ? this.RestoreBounds : this.Bounds;
            this.WindowState = FormWindowState.Normal;
            this.FormBorderStyle = FormBorderStyle.None;
            this.Bounds = Screen.FromControl(this).Bounds;
        }
        else
        {
            this.FormBorderStyle = FormBorderStyle.Sizable;
            this.Bounds = eskiYer;
            if (eskiBuyuk) { this.WindowState = FormWindowState.Maximized; }
        }
    }

    public void Vedalas()
    {
        // Skipped when the page has already reported bitti.
        if (gorunum.CoreWebView2 != null && !Bitti) { gorunum.CoreWebView2.PostWebMessageAsString("kapan"); }
    }

    private void Kapat(object s, FormClosingEventArgs e)
    {
        // Lets the close proceed untouched when it is already under way, the session has finished,
        // the browser never started, or the close came from something other than the user.
        if (kapaniyor || Bitti || gorunum.CoreWebView2 == null || e.CloseReason != CloseReason.UserClosing) { return; }
        e.Cancel = true;
        kapaniyor = true;
        this.Hide();
        Vedalas();
        // A Windows Forms timer, so the tick runs on the UI thread; its Close re-enters Kapat,
        // which now returns early because kapaniyor is set.
        var t = new Timer();
        t.Interval = 300;
        t.Tick += delegate { t.Stop(); this.Close(); };
        t.Start();
    }

}
