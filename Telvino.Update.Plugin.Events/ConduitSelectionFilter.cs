/*
 * Restricts interactive picking to conduit elements, and accepts a picked reference only when it
 * refers to a whole element instance.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI.Selection;

namespace Telvino.Update.Plugin.Events
{
    internal class ConduitSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
        {
            return elem is Conduit;
        }

        public bool AllowReference(Reference reference, XYZ position)
        {
            return reference.ElementReferenceType == ElementReferenceType.REFERENCE_TYPE_INSTANCE;
        }

    }
}
