/*
 * Applies the remote side's input to this desktop while Acik is set. Pointer coordinates arrive
 * as 0..65535 across Ekran, the area the frames show. Buttons and keys pressed here are tracked,
 * so Birak can release whatever the remote side left held down.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// Girdi: uzak tarafın fare ve klavyesi; denetim kapalıyken hiçbir şey yapmaz.
internal sealed class Girdi
{
    public Rectangle Ekran;
    public bool Acik;
    public int SonHareket;

    readonly HashSet<int> basiliDugmeler = new HashSet<int>();
    readonly HashSet<int> basiliTuslar = new HashSet<int>();
    int modlar;

    // Page button 0 left, 1 middle, 2 right: MOUSEEVENTF_*DOWN; the matching UP flag is twice it.
    static readonly uint[] dugmeBayragi = { 0x0002, 0x0020, 0x0008 };
    // Shift(1), Ctrl(2), Alt(4), Win(8) as VK_SHIFT, VK_CONTROL, VK_MENU, VK_LWIN.
    static readonly int[] modTuslari = { 0x10, 0x11, 0x12, 0x5B };

    public void EkranSec(string ad)
    {
        Screen s = Array.Find(Screen.AllScreens, delegate(Screen x) { return x.DeviceName == ad; });
        if (s != null) Ekran = s.Bounds;
    }

    public void Konum(int x, int y)
    {
        if (!Acik) return;
        SonHareket = Environment.TickCount;
        // The inverse of ImlecBildir's konum| scaling: 65535 is the last pixel.
        Yerel.SetCursorPos(Ekran.X + (int)((long)x * Math.Max(0, Ekran.Width - 1) / 65535),
                           Ekran.Y + (int)((long)y * Math.Max(0, Ekran.Height - 1) / 65535));
    }

    public void Dugme(int dugme, bool bas, int x, int y)
    {
        if (!Acik || dugme < 0 || dugme >= dugmeBayragi.Length) return;
        Konum(x, y);
        Fare(bas ? dugmeBayragi[dugme] : dugmeBayragi[dugme] * 2, 0);
        if (bas) basiliDugmeler.Add(dugme); else basiliDugmeler.Remove(dugme);
    }

    public void Teker(int dx, int dy)
    {
        if (!Acik) return;
        if (dy != 0) Fare(0x0800, dy);
        if (dx != 0) Fare(0x01000, dx);
    }

    public void Tus(int kod, bool bas, int genis)
    {
        if (!Acik) return;
        Klavye((ushort)kod, (char)0, (bas ? 0u : 2u) | (genis != 0 ? 1u : 0u));
        if (bas) basiliTuslar.Add(kod); else basiliTuslar.Remove(kod);
    }

    public void Yazi(char c)
    {
        if (!Acik) return;
        // KEYEVENTF_UNICODE, pressed and released.
        Klavye(0, c, 4);
        Klavye(0, c, 4 | 2);
    }

    public void Modlar(int yeni)
    {
        if (!Acik) return;
        for (int i = 0; i < modTuslari.Length; i++)
        {
            int bit = 1 << i;
            if ((modlar & bit) != (yeni & bit)) Tus(modTuslari[i], (yeni & bit) != 0, i == 3 ? 1 : 0);
        }
        modlar = yeni;
    }

    public void Birak()
    {
        if (!Acik) return;
        foreach (int d in new List<int>(basiliDugmeler)) Fare(dugmeBayragi[d] * 2, 0);
        foreach (int t in new List<int>(basiliTuslar)) Klavye((ushort)t, (char)0, 2);
        basiliDugmeler.Clear();
        basiliTuslar.Clear();
        modlar = 0;
    }

    void Fare(uint bayrak, int veri)
    {
        Yerel.INPUT g = new Yerel.INPUT { type = 0 };
        g.mi.dwFlags = bayrak;
        g.mi.mouseData = veri;
        Gonder(g);
    }

    void Klavye(ushort kod, char harf, uint bayrak)
    {
        Yerel.INPUT g = new Yerel.INPUT { type = 1 };
        g.ki.wVk = kod;
        g.ki.wScan = harf;
        g.ki.dwFlags = bayrak;
        Gonder(g);
    }

    void Gonder(Yerel.INPUT g)
    {
        SonHareket = Environment.TickCount;
        Yerel.SendInput(1, new[] { g }, Marshal.SizeOf(typeof(Yerel.INPUT)));
    }
}
