using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Autodesk.Revit.UI
{
  /// <summary>
  /// A managed Hwnd host to host the native PreviewHwndHostControl.
  /// </summary>
  ///
  internal partial class PreviewHwndHost : HwndHost
  {
    private unsafe ADocument* m_pADocument;
    private Autodesk.Revit.DB.ElementId m_viewId;    // id of the view already opened in UIDocument.
    private IntPtr m_hwndHost;                // A HWND to track the host window.

    /// <summary>
    /// Controls scrollbar visibility.
    /// </summary>
    private ScrollbarVisibility m_scrollbarVisibility;

    /// <summary>
    /// Overriding for HwndHost.DestroyWindowCore function.
    /// <param name="hwnd"> The HWND to be destroyed.</param>
    /// </summary>
    ///
    protected override void DestroyWindowCore(System.Runtime.InteropServices.HandleRef hwnd)
    {
      // Hands teardown of the hosted native window to destroyHwndWindow when WPF releases the
      // host.
      destroyHwndWindow();
    }

    /// <summary>
    /// Get an valid host window handler.
    /// <returns>Returns the pointer to host window handler.</returns>
    /// </summary>
    ///
    internal IntPtr getHwndHost()
    {
      // May be zero if no host window has been built yet; callers should not assume a live handle.
      return m_hwndHost;
    }

  }
}
