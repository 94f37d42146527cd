using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Telvino.Update.Activation;
using Telvino.Update.Plugin.Events;
using Telvino.Update.SharedResources;
using Telvino.Update.UI.Models;

namespace Telvino.Update.Plugin.Misc
{
    /// <summary>
    /// Extension methods the handlers and the coupling array share: element types of library
    /// families, walking connected runs, and conduit geometry.
    /// </summary>
    public static class RevitExtensions
    {
        /// <summary>
        /// Conduits shorter than this (feet) are not made, so no break lies closer to an end.
        /// </summary>
        private const double SHORT_CURVE_TOLERANCE = 1.0 / 256;

        /// <summary>
        /// Returns the type to place or swap to: the item's type of its family (the type named
        /// after the family, else the first, when the item names none). When the project lacks
        /// it, the family file is loaded first: the item's own file for a user family, else the
        /// downloaded copy in the family storage of the current region.
        /// </summary>
        public static ElementType GetElementType(this UIApplication app, FamilyItem familyItem)
        {
            var document = app.ActiveUIDocument.Document;
            var elementType = FindElementType(document, familyItem);
            if (elementType is not null || familyItem.RfaFilePath is null)
            {
                return elementType;
            }

            var path = File.Exists(familyItem.RfaFilePath)
                ? familyItem.RfaFilePath
                : Path.Combine(ResourcesManager.FamilyStorageFolderPath(Authorization.CurrentRegion), Path.GetFileName(familyItem.RfaFilePath));

            using (var t = new Transaction(document, "Load Family"))
            {
                t.Start();
                document.LoadFamily(path, new OverwriteFamilyLoadOptions(), out _);
                t.Commit();
            }
            return FindElementType(document, familyItem);
        }

        private static ElementType FindElementType(Document document, FamilyItem familyItem)
        {
            var symbols = new FilteredElementCollector(document).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .Where(s => s.FamilyName == familyItem.Name).ToList();
            return familyItem.DiameterType is null
                ? symbols.FirstOrDefault(s => s.Name == s.FamilyName) ?? symbols.FirstOrDefault()
                : symbols.FirstOrDefault(s => s.Name == familyItem.DiameterType);
        }

        /// <summary>
        /// Adds the element and, through its connectors, every conduit and conduit fitting joined
        /// to it, each once.
        /// </summary>
        public static void MoveNext(this Element element, ref ICollection<Element> elements)
        {
            if (elements.Any(e => e.Id == element.Id))
            {
                return;
            }
            elements.Add(element);

            foreach (var connector in GetConnectors(element))
            {
                foreach (Connector other in connector.AllRefs)
                {
                    var owner = other.Owner;
                    if (owner is Conduit || (owner is FamilyInstance && owner.Category?.BuiltInCategory == BuiltInCategory.OST_ConduitFitting))
                    {
                        owner.MoveNext(ref elements);
                    }
                }
            }
        }

        /// <summary>
        /// Adds the points along the conduit where it breaks into sections of at most maximum,
        /// the first at start (see ConduitPart).
        /// </summary>
        public static void MoveNext(this Conduit conduit, double minimum, double maximum, double offset, double start, ref ICollection<XYZ> coordinates)
        {
            var curve = conduit.GetCurve();
            var normal = conduit.Normal();
            foreach (var distance in conduit.GetBreakDistances(minimum, maximum, offset, start))
            {
                coordinates.Add(curve.GetEndPoint(0) + distance * normal);
            }
        }

        /// <summary>
        /// Distances from the conduit's start of its breaks: start, start + maximum, ..., each
        /// kept when it lies offset or more from both ends and leaves at least minimum (and more
        /// than the short curve tolerance) before it and after it.
        /// </summary>
        internal static List<double> GetBreakDistances(this Conduit conduit, double minimum, double maximum, double offset, double start)
        {
            var length = conduit.GetCurve().Length;
            var breaks = new List<double>();
            var previous = 0.0;
            for (var distance = start; distance < length && maximum > 0; distance += maximum)
            {
                var before = distance - previous;
                var after = length - distance;
                if (distance < offset || after < offset || before < minimum || after < minimum
                    || before <= SHORT_CURVE_TOLERANCE || after <= SHORT_CURVE_TOLERANCE)
                {
                    continue;
                }
                breaks.Add(distance);
                previous = distance;
            }
            return breaks;
        }

        public static Curve GetCurve(this Conduit conduit)
        {
            return ((LocationCurve)conduit.Location).Curve;
        }

        /// <summary>
        /// The unit direction from the conduit's start to its end.
        /// </summary>
        public static XYZ Normal(this Conduit conduit)
        {
            var curve = conduit.GetCurve();
            return (curve.GetEndPoint(1) - curve.GetEndPoint(0)).Normalize();
        }

        /// <summary>
        /// Swaps the conduit's start and end in the model and returns the same conduit.
        /// </summary>
        public static Conduit Reverse(this Conduit conduit)
        {
            var curve = conduit.GetCurve();
            ((LocationCurve)conduit.Location).Curve = Line.CreateBound(curve.GetEndPoint(1), curve.GetEndPoint(0));
            return conduit;
        }

        /// <summary>
        /// The end connector at the conduit's start (0) or end (1); null if there is none.
        /// </summary>
        public static Connector GetEndConnector(this Conduit conduit, int end)
        {
            var point = conduit.GetCurve().GetEndPoint(end);
            return conduit.ConnectorManager.Connectors.Cast<Connector>()
                .FirstOrDefault(c => c.ConnectorType == ConnectorType.End && c.Origin.IsAlmostEqualTo(point));
        }

        /// <summary>
        /// True when a connector of the fitting lies on a free end connector of the conduit; the
        /// two are given out to be connected.
        /// </summary>
        public static bool CanBeConnected(this FamilyInstance familyInstance, Conduit conduit, out Connector fittingConnector, out Connector conduitConnector)
        {
            foreach (var connector in GetConnectors(familyInstance))
            {
                for (int end = 0; end <= 1; end++)
                {
                    var endConnector = conduit.GetEndConnector(end);
                    if (endConnector is not null && !endConnector.IsConnected && connector.Origin.IsAlmostEqualTo(endConnector.Origin))
                    {
                        fittingConnector = connector;
                        conduitConnector = endConnector;
                        return true;
                    }
                }
            }
            fittingConnector = null;
            conduitConnector = null;
            return false;
        }

        private static IEnumerable<Connector> GetConnectors(Element element)
        {
            var connectorManager = element switch
            {
                MEPCurve curve => curve.ConnectorManager,
                FamilyInstance familyInstance => familyInstance.MEPModel?.ConnectorManager,
                _ => null
            };
            return connectorManager?.Connectors.Cast<Connector>() ?? Enumerable.Empty<Connector>();
        }
    }
}
