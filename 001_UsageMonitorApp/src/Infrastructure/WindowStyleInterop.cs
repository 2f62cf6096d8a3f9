using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace UsageMonitor.App.Infrastructure;

/// <summary>
/// Win32 helpers for shaping a popup into a transient flyout: excluding it from Alt+Tab
/// and from the taskbar as a top-level app button.
/// </summary>
internal static class WindowStyleInterop
{
    private const int GwlExStyle = -20;
    private const int WsExToolWindow = 0x0000_0080;
    private const int WsExAppWindow = 0x0004_0000;

    [DllImport("user32.dll", SetLastError = true, EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint windowHandle, int index);

    [DllImport("user32.dll", SetLastError = true, EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint windowHandle, int index, nint value);

    /// <summary>
    /// Hides the window from Alt+Tab without affecting its visual state: adds
    /// <c>WS_EX_TOOLWINDOW</c> (the classic Alt+Tab exclusion) and clears
    /// <c>WS_EX_APPWINDOW</c> (which otherwise forces a taskbar button).
    /// Does nothing while the window has no native HWND yet.
    /// </summary>
    public static void HideFromAltTab(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        // No HWND exists before the window is shown or after it closes; callers must retry once
        // the source is created.
        if (handle == nint.Zero)
        {
            return;
        }

        // Extended styles fit in 32 bits, so truncating the pointer-sized result to int loses no
        // flag bits.
        var exStyle = GetWindowLong(handle, GwlExStyle);
        var updated = (exStyle | WsExToolWindow) & ~WsExAppWindow;
        // Skips the native write when both flags already have the wanted state, so repeated calls
        // leave the style untouched.
        if (updated != exStyle)
        {
            SetWindowLong(handle, GwlExStyle, updated);
        }
    }

    private static int GetWindowLong(nint windowHandle, int index)
    {
        return GetWindowLongPtr(windowHandle, index).ToInt32();
    }

    private static void SetWindowLong(nint windowHandle, int index, int value)
    {
        SetWindowLongPtr(windowHandle, index, new nint(value));
    }
}
