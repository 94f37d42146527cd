using System;
using System.Windows.Controls;

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// A Revit user control that encapsulates a managed Hwnd host. So
    /// user can add this control to a dialog control.
    /// </summary>
    ///
    public partial class PreviewControl : UserControl, IDisposable
    {
        private Autodesk.Revit.DB.ElementId m_viewId;    // id of the view already opened in UIDocument.

        /// <summary>
        /// The id of the view shown in this control.
        /// </summary>
        ///
        public DB.ElementId ViewId => m_viewId;

        /// <summary>
        /// Release unmanaged resources allocated by current Revit session.
        /// </summary>
        /// <param name="bDisposing">
        /// A value "true" indicates to release all resources both managed and unmanaged.
        /// </param>
        ///
        protected virtual void Dispose(bool bDisposing)
        {
            // Only a direct Dispose call releases the wrapped resources; a finalizer pass with
            // false does nothing here.
            if (bDisposing)
            {
                this.IDisposableDispose();
            }
        }

        /// <summary>
        /// Release resources.
        /// </summary>
        ///
        public void Dispose()
        {
            Dispose(true);
            // Suppressed after the explicit release so the finalizer does not run Dispose(false)
            // later.
            GC.SuppressFinalize(this);
        }
    }
}
