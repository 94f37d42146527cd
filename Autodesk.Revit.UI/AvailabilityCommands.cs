using System.Collections;
using System.Windows;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
  /// <summary>
  /// A class use for storing handlers that will set up RibbonItem's Enabled property.
  /// </summary>
  internal class AvailabilityCommands : APIObject
  {
    public AvailabilityCommands()
    {
    }

    /// <summary>
    /// By RibbonItemData's name to query the predefined handler instance.
    /// </summary>
    static private Hashtable sm_AvailabilityCommandHandlers = new Hashtable();

    /// <summary>
    /// Get the dictionary.
    /// </summary>
    internal static Hashtable AccessibilityHandlers
    {
      // One shared table for all instances; entries added through it are visible process-wide and
      // never removed here.
      get {return sm_AvailabilityCommandHandlers;}
    }
  }
}
