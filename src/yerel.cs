/*
 * Windows API declarations (user32, kernel32) for bringing a window forward, keeping the machine
 * awake, reading the cursor and sending input. Only what the other files call is declared.
 */
using System;
using System.Runtime.InteropServices;

// Yerel: Windows çağrıları; öne getirme, uyanık tutma, imleç ve girdi.
internal static class Yerel
{
    [StructLayout(LayoutKind.Sequential)]
    public struct CURSORINFO
    {
        public int cbSize;
        public int flags;
        public IntPtr hCursor;
        public int x;
        public int y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEINPUT
    {
        public int dx, dy;
        public int mouseData;
        public uint dwFlags, time;
        public IntPtr dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct KEYBDINPUT
    {
        public ushort wVk, wScan;
        public uint dwFlags, time;
        public IntPtr dwExtraInfo;
    }

    /// <summary>
    /// type 0 is mouse input and 1 keyboard; the two share the union's memory, as in winuser.h.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct INPUT
    {
        [FieldOffset(0)] public uint type;
        [FieldOffset(8)] public MOUSEINPUT mi;
        [FieldOffset(8)] public KEYBDINPUT ki;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern IntPtr FindWindow(string sinif, string baslik);

    [DllImport("user32.dll")]
    static extern bool IsIconic(IntPtr h);

    [DllImport("user32.dll")]
    static extern bool ShowWindow(IntPtr h, int komut);

    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(IntPtr h);

    [DllImport("user32.dll")]
    public static extern bool GetCursorInfo(ref CURSORINFO bilgi);

    [DllImport("user32.dll")]
    public static extern IntPtr LoadCursor(IntPtr ornek, IntPtr ad);

    [DllImport("user32.dll")]
    public static extern bool SetCursorPos(int x, int y);

    [DllImport("user32.dll")]
    public static extern uint SendInput(uint adet, INPUT[] girdiler, int boyut);

    [DllImport("kernel32.dll")]
    public static extern uint SetThreadExecutionState(uint durum);

    // Simge durumundaki pencere önce eski boyutuna döner (SW_RESTORE)
    public static void OneGetir(IntPtr h)
    {
        if (h == IntPtr.Zero) return;
        if (IsIconic(h)) ShowWindow(h, 9);
        SetForegroundWindow(h);
    }
}
