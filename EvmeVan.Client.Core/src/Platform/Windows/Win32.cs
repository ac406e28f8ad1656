using System.Runtime.InteropServices;

namespace EvmeVan.Client.Core.Platform.Windows;

/// <summary>
/// The few user32/uxtheme calls the client makes. Each call swallows its own failure: where the
/// native libraries don't exist (Mono on Linux) the call does nothing.
/// </summary>
public static class Win32
{
    private const int SW_RESTORE = 9;
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_SHOWWINDOW = 0x0040;
    private static readonly IntPtr HWND_TOPMOST = new(-1);

    /// <summary>Gives the control's scroll bars the dark Explorer theme once it has a window.</summary>
    public static void UseDarkScrollbars(Control control)
    {
        if (control.IsHandleCreated)
            ApplyDarkTheme(control);
        else
            control.HandleCreated += (_, _) => ApplyDarkTheme(control);
    }

    /// <summary>Restores the window if minimised and makes it the foreground window.</summary>
    public static void BringToForeground(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return;
        try
        {
            if (IsIconic(hwnd))
                ShowWindow(hwnd, SW_RESTORE);
            SetForegroundWindow(hwnd);
        }
        catch
        {
            // no user32
        }
    }

    /// <summary>Puts the window above all others and gives it the focus.</summary>
    public static void ForceOnTop(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return;
        try
        {
            SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_SHOWWINDOW);
            SetForegroundWindow(hwnd);
        }
        catch
        {
            // no user32
        }
    }

    /// <summary>PowerPoint's slide-show window (class "screenClass"), or IntPtr.Zero.</summary>
    public static IntPtr FindSlideShowWindow()
    {
        try
        {
            return FindWindow("screenClass", null);
        }
        catch
        {
            return IntPtr.Zero;
        }
    }

    private static void ApplyDarkTheme(Control control)
    {
        try
        {
            SetWindowTheme(control.Handle, "DarkMode_Explorer", null);
        }
        catch
        {
            // no uxtheme
        }
    }

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string? className, string? windowName);

    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(IntPtr hWnd, string? appName, string? idList);
}
