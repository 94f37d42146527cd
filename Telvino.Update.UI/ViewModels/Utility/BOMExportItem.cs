using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace Telvino.Update.UI.ViewModels.Utility
{
    /// <summary>
    /// One row of the BOM export selection: the selected elements of one type. Enabled rows are
    /// expanded into the table.
    /// </summary>
    public class BOMExportItem
    {
        public BOMExportItem(string familyName, string typeName, int count, List<Element> elements, bool enabled)
        {
            FamilyName = familyName;
            TypeName = typeName;
            Count = count;
            Elements = elements;
            Enabled = enabled;
        }

        public string FamilyName { get; }
        public string TypeName { get; }
        public int Count { get; }
        public List<Element> Elements { get; }
        public bool Enabled { get; }

        /// <summary>
        /// "Family: Type", or the type name alone when the element has no family name.
        /// </summary>
        public string FullName => FamilyName == null ? TypeName : $"{FamilyName}: {TypeName}";
    }
}
