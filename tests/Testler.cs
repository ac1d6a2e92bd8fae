/*
 * Jobs of the program as a user runs it, and the rules they rest on. They run under Xvfb with the
 * stand-ins of stubs/ (README).
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class Testler
{
    static void Bekle(Func<bool> kosul, int ms = 5000)
    {
        for (int t = Environment.TickCount; !kosul() && Environment.TickCount - t < ms; ) { Application.DoEvents(); Thread.Sleep(10); }
    }

    static Point Imlec()
    {
        var b = new Yerel.CURSORINFO { cbSize = Marshal.SizeOf(typeof(Yerel.CURSORINFO)) };
        Assert.True(Yerel.GetCursorInfo(ref b));
        return new Point(b.x, b.y);
    }

    [Fact]
    public void GirdiFareVeKlavyeyiUygular()
    {
        var f = new Form { StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(100, 100, 300, 200) };
        var kutu = new TextBox { Multiline = true, Dock = DockStyle.Fill };
        string basilan = "";
        kutu.MouseDown += delegate(object s, MouseEventArgs e) { basilan += e.Button; };
        f.Controls.Add(kutu);
        f.Show();
        Bekle(() => false, 300);
        var g = new Girdi { Ekran = Screen.PrimaryScreen.Bounds };
        Point once = Imlec();
        g.Konum(0, 0);
        Assert.Equal(once, Imlec());
        Assert.NotEqual(Point.Empty, once);
        g.Acik = true;
        g.Konum(65535, 0);
        Assert.Equal(new Point(g.Ekran.Right - 1, g.Ekran.Top), Imlec());
        Point orta = kutu.PointToScreen(new Point(150, 100));
        int x = (orta.X - g.Ekran.X) * 65535 / (g.Ekran.Width - 1) + 1, y = (orta.Y - g.Ekran.Y) * 65535 / (g.Ekran.Height - 1) + 1;
        g.Dugme(2, true, x, y);
        g.Dugme(2, false, x, y);
        g.Dugme(0, true, x, y);
        g.Dugme(0, false, x, y);
        Bekle(() => basilan == "RightLeft");
        Assert.Equal(orta, Imlec());
        g.Yazi('Z');
        g.Modlar(1);
        g.Tus(0x41, true, 0);
        g.Tus(0x41, false, 0);
        g.Modlar(0);
        g.Tus(0x42, true, 0);
        g.Tus(0x42, false, 0);
        Bekle(() => kutu.Text == "ZAb");
        Assert.Equal("RightLeft", basilan);
        Assert.Equal("ZAb", kutu.Text);
        f.Close();
    }

    [Fact]
    public void PencereSeritDuzenineGecer()
    {
        var p = new Pencere();
        MethodInfo uygula = typeof(Pencere).GetMethod("Uygula", BindingFlags.NonPublic | BindingFlags.Instance);
        float dpi;
        using (Graphics g = p.CreateGraphics()) dpi = g.DpiX / 96f;
        uygula.Invoke(p, new object[] { "pencere|serit" });
        Assert.Equal(new Size((int)(640 * dpi), (int)(56 * dpi)), p.ClientSize);
        Assert.Equal(FormBorderStyle.None, p.FormBorderStyle);
        uygula.Invoke(p, new object[] { "pencere|bilinmeyen" });
        Assert.Equal(new Size((int)(480 * dpi), (int)(580 * dpi)), p.ClientSize);
        p.Dispose();
    }

    [Fact]
    public void YakalaEkraniRgbaOlarakYuvalaraYazar()
    {
        var f = new Form { StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(200, 150, 300, 200), BackColor = Color.FromArgb(10, 20, 30), TopMost = true };
        f.Show();
        Bekle(() => false, 300);
        Rectangle ekran = Screen.PrimaryScreen.Bounds;
        var istenen = new System.Collections.Generic.List<Yakala.Kip>();
        var kareler = new System.Collections.Concurrent.ConcurrentQueue<int>();
        IntPtr[] adres = null;
        bool hataVar = false;
        Yakala y = null;
        y = new Yakala(delegate(Yakala.Kip k)
        {
            lock (istenen) istenen.Add(k);
            if (istenen.Count > 2) return null;
            adres = new IntPtr[3];
            for (int i = 0; i < 3; i++) adres[i] = Marshal.AllocHGlobal(k.G * k.Y * 4);
            return adres;
        }, kareler.Enqueue, delegate { hataVar = true; });
        y.Baslat(Screen.PrimaryScreen.DeviceName);
        Bekle(() => kareler.Count == 3);
        Thread.Sleep(500);
        Assert.Equal(3, kareler.Count);
        Assert.Equal(ekran.Size, new Size(istenen[0].G, istenen[0].Y));
        Point orta = f.PointToScreen(new Point(150, 100));
        int yuva;
        kareler.TryDequeue(out yuva);
        byte[] piksel = new byte[4];
        Marshal.Copy(adres[yuva] + ((orta.Y - ekran.Y) * ekran.Width + orta.X - ekran.X) * 4, piksel, 0, 4);
        Assert.Equal(new byte[] { 10, 20, 30, 255 }, piksel);
        y.Bosalt(yuva);
        Bekle(() => kareler.Count == 3);
        Assert.Equal(3, kareler.Count);
        y.Ayar(5, true);
        y.Bosalt(0);
        Bekle(() => istenen.Count == 2);
        Assert.Equal(new Size(ekran.Width / 2, ekran.Height / 2), new Size(istenen[1].G, istenen[1].Y));
        Assert.Equal(ekran, istenen[1].Alan);
        y.Ayar(5, false);
        y.Bosalt(0);
        Bekle(() => hataVar);
        Assert.Equal(3, istenen.Count);
        hataVar = false;
        y.Baslat("yok");
        Bekle(() => hataVar);
        Assert.True(hataVar);
        y.Durdur();
        f.Close();
    }

    [Fact]
    public void ProgramSayfayiSunarVeYakalamayiBaglar()
    {
        var bilgi = new ProcessStartInfo("mono", "\"" + typeof(Pencere).Assembly.Location + "\"")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
        };
        var cikti = new System.Collections.Concurrent.ConcurrentQueue<string>();
        using (Process p = Process.Start(bilgi))
        {
            p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) cikti.Enqueue(e.Data); };
            p.BeginOutputReadLine();
            Func<string, bool> goruldu = delegate(string satir) { return Array.Exists(cikti.ToArray(), delegate(string x) { return x.StartsWith(satir); }); };
            try
            {
                Bekle(() => goruldu("paylas.html baslik"), 30000);
                Assert.True(goruldu("paylas.html 200 OK"), string.Join("\n", cikti));
                Assert.True(goruldu("paylas.html baslik DALVERIA Uzaktan Destek"));
                Assert.True(goruldu("blank betik window.DALVERIA={sunucu:"));
                p.StandardInput.WriteLine("paylas.html yakala");
                p.StandardInput.Flush();
                Bekle(() => goruldu("paylas.html <- kare|2"), 10000);
                Assert.True(goruldu("paylas.html <- bellek {\"yuva\":2,"), string.Join("\n", cikti));
                Assert.True(goruldu("paylas.html <- kare|2"));
            }
            finally { p.Kill(); }
        }
    }
}
