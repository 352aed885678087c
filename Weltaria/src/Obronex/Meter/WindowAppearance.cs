/*
 * Sets DWM attributes on a WPF window's handle, so it must be called after the handle exists, as
 * LiveGlass does in SourceInitialized.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Obronex.Meter;

internal static class WindowAppearance
{
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr handle, int attribute, ref int value, int size);
    /// <summary>
    /// Sets the same dark-mode and backdrop attributes as Apply, plus attribute 33. Only the final
    /// call's HRESULT decides the result, with non-negative meaning success, and LiveGlass stores
    /// it in Native.
    /// </summary>
    internal static bool ApplyBackdrop(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        int dark = 1, rounded = 2, backdrop = 3;
        DwmSetWindowAttribute(hwnd, 20, ref dark, sizeof(int));
        DwmSetWindowAttribute(hwnd, 33, ref rounded, sizeof(int));
        return DwmSetWindowAttribute(hwnd, 38, ref backdrop, sizeof(int)) >= 0;
    }

    /// <summary>
    /// Unlike ApplyBackdrop, it ignores every call's result.
    /// </summary>
    public static void Apply(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        int enabled = 1;
        DwmSetWindowAttribute(hwnd, 20, ref enabled, sizeof(int)); // immersive dark title bar
        int backdrop = 3;
        DwmSetWindowAttribute(hwnd, 38, ref backdrop, sizeof(int)); // system backdrop
        int caption = 0x00292119; // COLORREF is 0x00BBGGRR.
        DwmSetWindowAttribute(hwnd, 35, ref caption, sizeof(int)); // caption colour
    }
}
