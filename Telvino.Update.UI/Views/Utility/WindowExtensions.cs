using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Telvino.Update.UI.Views.Utility;

/// <summary>
/// Window chrome helpers. WPF has no property for the caption buttons, so the native window style
/// is changed; the window's handle must exist, i.e. from SourceInitialized on.
/// </summary>
public static class WindowExtensions
{
    private const int GWL_STYLE = -16;
    private const int WS_MAXIMIZEBOX = 0x10000;
    private const int WS_MINIMIZEBOX = 0x20000;

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hwnd, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hwnd, int index, int value);

    public static void HideMinimizeAndMaximizeButtons(this Window window)
    {
        IntPtr hwnd = new WindowInteropHelper(window).Handle;
        int style = GetWindowLong(hwnd, GWL_STYLE);
        SetWindowLong(hwnd, GWL_STYLE, style & ~WS_MAXIMIZEBOX & ~WS_MINIMIZEBOX);
    }
}
