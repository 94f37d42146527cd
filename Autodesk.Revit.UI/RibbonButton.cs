using System.Windows;
using System.Windows.Controls;

namespace Autodesk.Revit.UI
{
  /// <summary>
  /// The RibbonButton is a base class and is implemented as a PushButton and a PulldownButton.
  /// </summary>
  public class RibbonButton : RibbonItem
  {
    /// <summary>
    /// Constructor for internal use only.
    /// </summary>
    protected RibbonButton(Autodesk.Windows.RibbonButton item, string parentId) : base(item, parentId) { }

  }
}
