using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;

namespace Telvino.Update.UI.ViewModels.Utility
{
    /// <summary>
    /// One line of the BOM table: elements of one name whose exported parameters are all equal,
    /// counted together.
    /// </summary>
    public class BOMExportFamilyItem
    {
        public BOMExportFamilyItem(string name, int count, bool isTelvinoHanger, List<Element> elements, Dictionary<string, string> parameters)
        {
            Name = name;
            Count = count;
            IsTelvinoHanger = isTelvinoHanger;
            Elements = elements;
            Parameters = parameters;
        }

        public string Name { get; }
        public int Count { get; set; }
        public bool IsTelvinoHanger { get; }
        public List<Element> Elements { get; }
        public Dictionary<string, string> Parameters { get; }

        /// <summary>
        /// Same name, same kind, and the same value under every parameter name.
        /// </summary>
        public bool IsMatching(BOMExportFamilyItem other)
        {
            return other != null &&
                   Name == other.Name &&
                   IsTelvinoHanger == other.IsTelvinoHanger &&
                   Parameters.Count == other.Parameters.Count &&
                   Parameters.All(p => other.Parameters.TryGetValue(p.Key, out string value) && value == p.Value);
        }
    }
}
