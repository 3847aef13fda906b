using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace MiriTo.App.Interop;

/// <summary>The few user32 calls the console makes outside WPF.</summary>
public static class NativeInterop
{
    /// <summary>The main window's title, which is how the running console's window is found.</summary>
    private const string MainWindowTitle = "MiriTo Backup";

    private const int SW_SHOW = 5;
    private const int SW_RESTORE = 9;

    private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int maxCount);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr hwnd, StringBuilder name, int maxCount);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hwnd, int command);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hwnd);

    /// <summary>
    /// Brings the console that is already running to the front, showing its window again when it
    /// was hidden to the tray. Does nothing when that console runs in another session.
    /// </summary>
    public static void ActivateExistingInstance()
    {
        using var self = Process.GetCurrentProcess();
        var others = Process.GetProcessesByName(self.ProcessName)
            .Where(p => p.Id != self.Id && p.SessionId == self.SessionId)
            .Select(p => (uint)p.Id)
            .ToHashSet();
        if (others.Count == 0)
            return;

        var found = IntPtr.Zero;
        var title = new StringBuilder(256);
        // Hidden windows are enumerated too, which is what finds a console closed to the tray.
        EnumWindows((hwnd, _) =>
        {
            GetWindowThreadProcessId(hwnd, out var pid);
            if (!others.Contains(pid))
                return true;
            title.Clear();
            GetWindowText(hwnd, title, title.Capacity);
            if (title.ToString() != MainWindowTitle)
                return true;
            // A message box of the same title is not the window; WPF's windows have this class.
            title.Clear();
            GetClassName(hwnd, title, title.Capacity);
            if (!title.ToString().StartsWith("HwndWrapper", StringComparison.Ordinal))
                return true;
            found = hwnd;
            return false;
        }, IntPtr.Zero);

        if (found == IntPtr.Zero)
            return;
        ShowWindow(found, IsIconic(found) ? SW_RESTORE : SW_SHOW);
        SetForegroundWindow(found);
    }
}
