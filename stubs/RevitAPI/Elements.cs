// Stand-in for the Revit API (the host program): element ids, elements, types and instances.
namespace Autodesk.Revit.DB
{
    public class Element
    {
    }
}
