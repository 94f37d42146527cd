namespace Autodesk.Revit.UI.Macros
{
  internal class MacrosHelper
  {
    /// <summary>
    /// Constructs a UIDocument type
    /// </summary>
    /// <returns>UIDocument</returns>
    public static unsafe UIDocument GetDocument(global::MFCDoc* pMFCDoc)
    {
      // Wraps the native document pointer; the caller must pass a live pointer because no check is
      // made here.
      return new UIDocument(pMFCDoc);
    }
  }

}
