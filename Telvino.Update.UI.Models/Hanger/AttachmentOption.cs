/*
 * Pairs a name with a Revit element and an offset in feet, all freely settable.
 */
using Autodesk.Revit.DB;

namespace Telvino.Update.UI.Models.Hanger
{
    public class AttachmentOption
    {
        public string Name { get; set; }
        public Autodesk.Revit.DB.Element ReferenceElement { get; set; }
        public double OffsetInFeet { get; set; }
    }
}
