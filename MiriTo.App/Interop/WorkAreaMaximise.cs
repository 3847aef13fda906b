/*
 * Attach hooks a window's message procedure once its handle exists, and Hook then answers only
 * WM_GETMINMAXINFO. It finds the monitor nearest the window and rewrites the maximised size and
 * position in the structure Windows passed, so a frameless window stops at the work area's edges.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace MiriTo.App.Interop;

/// <summary>
/// A window without Windows' own frame (WindowStyle None) maximises over the whole monitor,
/// taskbar included. This answers WM_GETMINMAXINFO with the monitor's work area instead.
/// </summary>
public static class WorkAreaMaximise
{
    private const int WM_GETMINMAXINFO = 0x0024;
    private const uint MONITOR_DEFAULTTONEAREST = 2;

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X; public int Y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int Left; public int Top; public int Right; public int Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MINMAXINFO
    {
        public POINT Reserved;
        public POINT MaxSize;
        public POINT MaxPosition;
        public POINT MinTrackSize;
        public POINT MaxTrackSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MONITORINFO
    {
        public int Size;
        public RECT Monitor;
        public RECT Work;
        public uint Flags;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);

    public static void Attach(Window window)
    {
        // The window's handle exists only from SourceInitialized on.
        window.SourceInitialized += (_, _) =>
            HwndSource.FromHwnd(new WindowInteropHelper(window).Handle)?.AddHook(Hook);
    }

    private static IntPtr Hook(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Other messages leave handled false, so WPF processes them as usual.
        if (message != WM_GETMINMAXINFO)
            return IntPtr.Zero;

        var monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
        // GetMonitorInfo reads Size to know which structure it is filling, so it must be set
        // first.
        var info = new MONITORINFO { Size = Marshal.SizeOf<MONITORINFO>() };
        // Without a monitor or its info, Windows' own limits stand and the message stays
        // unhandled.
        if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref info))
            return IntPtr.Zero;

        var limits = Marshal.PtrToStructure<MINMAXINFO>(lParam);
        // Positions are relative to the monitor, sizes are the work area's.
        limits.MaxPosition.X = info.Work.Left - info.Monitor.Left;
        limits.MaxPosition.Y = info.Work.Top - info.Monitor.Top;
        // With a 40-pixel taskbar on the left of a 1920×1080 monitor at (0,0), the work area's
        // Left is 40, so MaxPosition.X is 40 and MaxSize.X is 1880.
        limits.MaxSize.X = info.Work.Right - info.Work.Left;
        limits.MaxSize.Y = info.Work.Bottom - info.Work.Top;
        // Windows reads the limits back from lParam after the hook returns, so the changed copy
        // must be written there.
        Marshal.StructureToPtr(limits, lParam, false);
        handled = true;
        return IntPtr.Zero;
    }
}
