/*
 * Wraps Win32 and DWM calls through P/Invoke for the island's window: it reads power status into
 * BatteryInfo, edits a window's extended style bits, pins a window topmost, tells whether the
 * foreground window fills its monitor, and asks for a dark title bar. Each method that takes a
 * window gets its HWND through WindowInteropHelper. That handle is IntPtr.Zero until the window
 * has been created, so these calls only take effect once the window exists.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;

namespace Otocic;

/// <summary>
/// Pozivi Windowsa (Win32, DWM) koje otočić treba: baterija, stil prozora, z-redoslijed, cijeli ekran.
/// </summary>
public static class Native
{
    /// <summary>
    /// A failed power status call returns the default value: no battery, 0 percent, not charging.
    /// </summary>
    public readonly record struct BatteryInfo(bool HasBattery, int Percent, bool Charging);

    const int GWL_EXSTYLE = -20;
    const int WS_EX_TOOLWINDOW = 0x00000080;
    const int WS_EX_APPWINDOW = 0x00040000;
    const int WS_EX_NOACTIVATE = 0x08000000;

    static readonly IntPtr HWND_TOPMOST = new(-1);
    const uint SWP_NOSIZE = 0x0001;
    const uint SWP_NOMOVE = 0x0002;
    const uint SWP_NOACTIVATE = 0x0010;

    const uint MONITOR_DEFAULTTONEAREST = 2;
    const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

    /// <summary>
    /// Field order and sizes match the native struct, so sequential layout lets the call fill it
    /// directly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct SYSTEM_POWER_STATUS
    {
        public byte ACLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct RECT { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    [DllImport("kernel32.dll")]
    static extern bool GetSystemPowerStatus(out SYSTEM_POWER_STATUS status);

    [DllImport("user32.dll")]
    static extern int GetWindowLong(IntPtr hWnd, int index);

    [DllImport("user32.dll")]
    static extern int SetWindowLong(IntPtr hWnd, int index, int value);

    [DllImport("user32.dll")]
    static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll")]
    static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")]
    static extern IntPtr GetDesktopWindow();

    [DllImport("user32.dll")]
    static extern IntPtr GetShellWindow();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetClassName(IntPtr hWnd, StringBuilder name, int max);

    [DllImport("user32.dll")]
    static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

    [DllImport("user32.dll")]
    static extern IntPtr MonitorFromWindow(IntPtr hWnd, uint flags);

    [DllImport("user32.dll")]
    static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hWnd, int attribute, ref int value, int size);

    static IntPtr Handle(Window w) => new WindowInteropHelper(w).Handle;

    public static BatteryInfo Battery()
    {
        if (!GetSystemPowerStatus(out var s)) return default;
        // BatteryFlag 128 = no system battery, 255 = unknown status; 8 = charging.
        bool has = s.BatteryFlag != 128 && s.BatteryFlag != 255;
        // Values above 100 are not percentages and are reported as 0.
        int percent = s.BatteryLifePercent <= 100 ? s.BatteryLifePercent : 0;
        // Charging also requires a battery, so a flag of 255, which has every bit set including 8,
        // does not count as charging.
        return new BatteryInfo(has, percent, has && (s.BatteryFlag & 8) != 0);
    }

    /// <summary>No taskbar or Alt+Tab entry; with noActivate the window takes no activation.</summary>
    public static void MakeToolWindow(Window w, bool noActivate)
    {
        var h = Handle(w);
        // The OR adds the tool-window bit and the AND-NOT clears the app-window bit. Left set, the
        // app-window bit would keep the taskbar button.
        SetWindowLong(h, GWL_EXSTYLE, (GetWindowLong(h, GWL_EXSTYLE) | WS_EX_TOOLWINDOW) & ~WS_EX_APPWINDOW);
        SetNoActivate(w, noActivate);
    }

    public static void SetNoActivate(Window w, bool on)
    {
        var h = Handle(w);
        int style = GetWindowLong(h, GWL_EXSTYLE);
        SetWindowLong(h, GWL_EXSTYLE, on ? style | WS_EX_NOACTIVATE : style & ~WS_EX_NOACTIVATE);
    }

    /// <summary>
    /// With SWP_NOMOVE and SWP_NOSIZE the zero position and size arguments are ignored, and
    /// SWP_NOACTIVATE leaves focus where it is.
    /// </summary>
    public static void KeepOnTop(Window w) =>
        SetWindowPos(Handle(w), HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);

    /// <summary>The foreground window, other than the desktop and the shell, covers its whole monitor.</summary>
    public static bool FullscreenAppRunning()
    {
        var fg = GetForegroundWindow();
        if (fg == IntPtr.Zero || fg == GetDesktopWindow() || fg == GetShellWindow()) return false;
        // The wallpaper layer behind the desktop icons is part of the desktop too.
        var cls = new StringBuilder(32);
        // A capacity of 32 is enough for the class name being compared; longer names are cut off
        // and simply do not match.
        if (GetClassName(fg, cls, cls.Capacity) > 0 && cls.ToString() == "WorkerW") return false;
        if (!GetWindowRect(fg, out var r)) return false;

        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        // MonitorFromWindow picks the monitor holding most of the window, or the nearest one when
        // the window touches none.
        if (!GetMonitorInfo(MonitorFromWindow(fg, MONITOR_DEFAULTTONEAREST), ref info)) return false;
        var m = info.rcMonitor;
        // The check uses rcMonitor, not rcWork, so a maximized window that leaves the taskbar
        // visible does not count. Example: on monitor 0,0,1920,1080, a window at -8,-8,1928,1088
        // counts as covering.
        return r.Left <= m.Left && r.Top <= m.Top && r.Right >= m.Right && r.Bottom >= m.Bottom;
    }

    public static void DarkTitleBar(Window w)
    {
        // Passing 1 turns the dark-mode attribute on, and the size argument is that int's four
        // bytes.
        int on = 1;
        DwmSetWindowAttribute(Handle(w), DWMWA_USE_IMMERSIVE_DARK_MODE, ref on, sizeof(int));
    }
}
