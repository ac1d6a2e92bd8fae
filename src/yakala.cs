/*
 * Captures one screen on a background thread into three buffers that the page reads. A slot is
 * written only while the page does not hold it; the page hands it back with Bosalt. Before the
 * first frame, and whenever the frame size changes, new buffers are asked for through
 * bellekHazirla. Pixels are stored as RGBA, the order a canvas ImageData uses.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Windows.Forms;

// Yakala: ekran görüntüsünü paylaşılan yuvalara yazar; sayfa yuvayı geri verene dek dokunmaz.
internal sealed class Yakala
{
    /// <summary>
    /// Alan is the captured screen area; G and Y are the frame's width and height in pixels, half
    /// of Alan's when small frames are asked for.
    /// </summary>
    public sealed class Kip
    {
        public Rectangle Alan;
        public int G, Y;

        public bool Ayni(Kip k) { return k != null && k.Alan == Alan && k.G == G && k.Y == Y; }
    }

    readonly Func<Kip, IntPtr[]> bellekHazirla;
    readonly Action<int> kareBildir;
    readonly Action hata;
    readonly object kilit = new object();
    /// <summary>
    /// true while the page holds the slot.
    /// </summary>
    readonly bool[] dolu = new bool[3];
    string ekran;
    int kareHizi = 10;
    bool kucuk;
    /// <summary>
    /// Grows on each Baslat and Durdur; a thread whose number is no longer current ends. Durdur
    /// doesn't wait for it, since the thread may be waiting on the UI thread in bellekHazirla.
    /// </summary>
    int kusak;

    public Yakala(Func<Kip, IntPtr[]> bellekHazirla, Action<int> kareBildir, Action hata)
    {
        this.bellekHazirla = bellekHazirla;
        this.kareBildir = kareBildir;
        this.hata = hata;
    }

    public void Baslat(string ad)
    {
        int benim;
        lock (kilit)
        {
            ekran = ad;
            benim = ++kusak;
            Array.Clear(dolu, 0, dolu.Length);
            Monitor.PulseAll(kilit);
        }
        new Thread(delegate() { Calis(benim); }) { IsBackground = true, Name = "Yakala" }.Start();
    }

    public void Durdur()
    {
        lock (kilit) { kusak++; Monitor.PulseAll(kilit); }
    }

    public void Degistir(string ad)
    {
        lock (kilit) { ekran = ad; }
    }

    public void Ayar(int kareHizi, bool kucuk)
    {
        lock (kilit) { this.kareHizi = Math.Max(1, kareHizi); this.kucuk = kucuk; }
    }

    public void Bosalt(int yuva)
    {
        lock (kilit) { dolu[yuva] = false; Monitor.PulseAll(kilit); }
    }

    void Calis(int benim)
    {
        Kip kip = null;
        IntPtr[] adresler = null;
        // Reused while the size stays; kare is tam itself unless frames are scaled.
        Bitmap tam = null, kare = null;
        try
        {
            while (true)
            {
                int bekle = Environment.TickCount;
                Kip yeni;
                int yuva;
                lock (kilit)
                {
                    if (benim != kusak) return;
                    Screen s = Array.Find(Screen.AllScreens, delegate(Screen x) { return x.DeviceName == ekran; });
                    if (s == null) { hata(); return; }
                    yeni = new Kip { Alan = s.Bounds };
                    yeni.G = kucuk ? Math.Max(1, yeni.Alan.Width / 2) : yeni.Alan.Width;
                    yeni.Y = kucuk ? Math.Max(1, yeni.Alan.Height / 2) : yeni.Alan.Height;
                }
                if (!yeni.Ayni(kip))
                {
                    // New buffers replace every slot, so none is held by the page any more.
                    adresler = bellekHazirla(yeni);
                    if (adresler == null) { if (Gecerli(benim)) hata(); return; }
                    kip = yeni;
                    lock (kilit) Array.Clear(dolu, 0, dolu.Length);
                    Birak(tam, kare);
                    tam = new Bitmap(kip.Alan.Width, kip.Alan.Height, PixelFormat.Format32bppArgb);
                    kare = kip.G == kip.Alan.Width && kip.Y == kip.Alan.Height ? tam : new Bitmap(kip.G, kip.Y, PixelFormat.Format32bppArgb);
                }
                lock (kilit)
                {
                    // Waits for a free slot; Bosalt, Baslat and Durdur wake it.
                    while ((yuva = Array.IndexOf(dolu, false)) < 0 && benim == kusak) Monitor.Wait(kilit);
                    if (benim != kusak) return;
                }
                Kopyala(kip, tam, kare, adresler[yuva]);
                int aralik;
                lock (kilit)
                {
                    if (benim != kusak) return;
                    dolu[yuva] = true;
                    aralik = 1000 / kareHizi;
                }
                kareBildir(yuva);
                int kalan = aralik - (Environment.TickCount - bekle);
                if (kalan > 0) Thread.Sleep(kalan);
            }
        }
        catch (Exception)
        {
            if (Gecerli(benim)) hata();
        }
        finally { Birak(tam, kare); }
    }

    static void Birak(Bitmap tam, Bitmap kare)
    {
        if (kare != tam) kare.Dispose();
        if (tam != null) tam.Dispose();
    }

    bool Gecerli(int benim)
    {
        lock (kilit) return benim == kusak;
    }

    // Ekran BGRA olarak okunur, yuvaya RGBA olarak yazılır.
    static unsafe void Kopyala(Kip k, Bitmap tam, Bitmap kare, IntPtr hedef)
    {
        using (Graphics g = Graphics.FromImage(tam))
            g.CopyFromScreen(k.Alan.Location, Point.Empty, k.Alan.Size);
        if (kare != tam)
            using (Graphics g = Graphics.FromImage(kare))
                g.DrawImage(tam, new Rectangle(0, 0, k.G, k.Y));
        BitmapData v = kare.LockBits(new Rectangle(0, 0, k.G, k.Y), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            byte* hd = (byte*)hedef;
            for (int y = 0; y < k.Y; y++)
            {
                byte* ks = (byte*)v.Scan0 + (long)y * v.Stride;
                byte* hs = hd + (long)y * k.G * 4;
                for (int x = 0; x < k.G * 4; x += 4)
                {
                    hs[x] = ks[x + 2];
                    hs[x + 1] = ks[x + 1];
                    hs[x + 2] = ks[x];
                    hs[x + 3] = 255;
                }
            }
        }
        finally { kare.UnlockBits(v); }
    }
}
