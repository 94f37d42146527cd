using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI.Selection;

namespace Telvino.Update.UI.Handlers
{
    /// <summary>
    /// Lets the BOM export pick placed families (hangers and other fittings) and the conduit, cable
    /// tray and duct runs they sit on; everything else in the model is refused.
    /// </summary>
    public class BOMExportFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
        {
            return elem is FamilyInstance || elem is Conduit || elem is CableTray || elem is Duct;
        }

        public bool AllowReference(Reference reference, XYZ position)
        {
            return false;
        }
    }
}
