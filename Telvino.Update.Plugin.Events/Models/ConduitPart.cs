using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using System.Collections.Generic;
using System.Linq;
using Telvino.Update.Plugin.Misc;

namespace Telvino.Update.Plugin.Events.Models
{
    /// <summary>
    /// One conduit to be cut into sections. Breaks fall at start, start + maximum, ... along the
    /// conduit; a break is kept only at the offset or more from both ends and with at least the
    /// minimum length before it and after it.
    /// </summary>
    public class ConduitPart
    {
        private readonly Conduit _conduit;
        private readonly List<double> _breaks;

        /// <summary>
        /// Copy array: sections of the given length, the first break at firstBreak (0 means the
        /// first break comes one length from the start).
        /// </summary>
        public ConduitPart(Conduit conduit, double distance, double firstBreak)
            : this(conduit, 0, distance, 0, firstBreak)
        {
        }

        /// <summary>
        /// Coupling array: sections at most maximum long and at least minimum long, no coupling
        /// closer than offset to either end, the first one at start.
        /// </summary>
        public ConduitPart(Conduit conduit, double minimum, double maximum, double offset, double start)
        {
            _conduit = conduit;
            _breaks = conduit.GetBreakDistances(minimum, maximum, offset, start);

            // The fittings are taken now, while the conduit still holds them, so they can be
            // joined to the sections once the conduit is gone.
            FamilyInstances = conduit.ConnectorManager.Connectors.Cast<Connector>()
                .SelectMany(connector => connector.AllRefs.Cast<Connector>())
                .Select(connector => connector.Owner)
                .OfType<FamilyInstance>()
                .GroupBy(fi => fi.Id)
                .Select(group => group.First())
                .ToArray();
        }

        public ElementId Id => _conduit.Id;

        /// <summary>
        /// The fittings joined to the conduit before it was cut.
        /// </summary>
        public FamilyInstance[] FamilyInstances { get; }

        public bool IsCuttable() => _breaks.Count > 0;

        /// <summary>
        /// Makes one conduit of the same type, level and diameter per section, in order from the
        /// start. The conduit itself is left for the caller to delete.
        /// </summary>
        public Conduit[] BuildConduitSections()
        {
            var document = _conduit.Document;
            var curve = _conduit.GetCurve();
            var start = curve.GetEndPoint(0);
            var direction = _conduit.Normal();
            var bounds = new List<double> { 0 };
            bounds.AddRange(_breaks);
            bounds.Add(curve.Length);

            var sections = new List<Conduit>();
            for (int i = 0; i < bounds.Count - 1; i++)
            {
                var section = Conduit.Create(document, _conduit.GetTypeId(), start + bounds[i] * direction, start + bounds[i + 1] * direction, _conduit.LevelId);
                section.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM).Set(_conduit.Diameter);
                sections.Add(section);
            }
            return sections.ToArray();
        }
    }
}
